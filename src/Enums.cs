/*
 * Option sets behind the mod's settings. Main saves each choice as its member name and steps
 * through members in numeric order, so renaming a member resets saved choices to a default.
 */
namespace InvisibleTouch
{
    public enum ControllerBinding
    {
        LeftStickClick = 0,
        RightStickClick = 1,
        Disabled = 2,
    }

    public enum HapticPattern
    {
        OneOnTwoOff = 0,
        TwoOnOneOff = 1,
        SinglePulse = 2,
        DoublePulse = 3,
    }

    public enum HapticTarget
    {
        Auto = 0,
        Left = 1,
        Right = 2,
        Both = 3,
    }

    public enum ItemHidingMode
    {
        Off = 0,
        HeldOnly = 1,
        HeldAndHolstered = 2,
    }

    public enum SelfViewMode
    {
        FullBody = 0,
        HandsOnly = 1,
        Hidden = 2,
    }
}
