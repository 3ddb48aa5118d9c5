using InvisibleTouch;
using MelonLoader;

[assembly: MelonInfo(typeof(Main), MenuText.ModPageName, "1.0.0", "EvdeBex")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
