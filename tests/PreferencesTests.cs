/*
 * Tests how preferences load: the legacy ShowSelf key, fallbacks for unreadable values, clamping
 * to a range, the fallback written back to the file, and saving after menu changes and on
 * deinitialize.
 */
using System.IO;
using BoneLib.BoneMenu;
using MelonLoader;
using Xunit;

namespace InvisibleTouch.Tests;

public class PreferencesTests : ModTest
{
    private void Reload(string file)
    {
        // The test text goes under the mod's section header and is loaded by a fresh mod instance.
        File.WriteAllText(MelonPreferences.FilePath, "[InvisibleTouch]\n" + file);
        MelonPreferences.Reset();
        Mod = Load();
    }

    [Fact]
    public void Load_FallsBackOnBadValues_AndWritesTheFallbackBack()
    {
        Reload("ShowSelf = false\nToggleButton = \"7\"\nItemHiding = \"Sideways\"\nCooldownSeconds = 90\nHapticStrength = 0.6\n");

        Assert.Equal(SelfViewMode.Hidden, InvisibilityManager.SelfView);
        Assert.Equal(ControllerBinding.LeftStickClick, InvisibilityManager.Binding);
        Assert.Equal(ItemHidingMode.HeldAndHolstered, InvisibilityManager.ItemHiding);
        Assert.Equal(60, InvisibilityManager.CooldownSeconds);
        // The legacy ShowSelf = false becomes Hidden, unknown names fall back to their defaults,
        // 90 is cut to the maximum of 60, and 0.6 becomes 0.5.
        Assert.Equal(0.5f, InvisibilityManager.HapticStrength);
        string saved = File.ReadAllText(MelonPreferences.FilePath);
        foreach (string line in new[] { "SelfView = \"Hidden\"", "ToggleButton = \"LeftStickClick\"", "ItemHiding = \"HeldAndHolstered\"", "CooldownSeconds = 60", "HapticStrength = 0.5" })
            Assert.Contains(line, saved);

        Reload("SelfView = \"HandsOnly\"\nCooldownSeconds =\n");
        // With an empty value, even the valid SelfView in this file is not kept: it comes back as
        // Full Body, and the cooldown is written as 5.
        Assert.Equal(SelfViewMode.FullBody, InvisibilityManager.SelfView);
        Assert.Contains("CooldownSeconds = 5", File.ReadAllText(MelonPreferences.FilePath));
    }

    [Fact]
    public void Load_KeepsAStoredSelfViewOverTheLegacyShowSelf_AndClampsLowValues()
    {
        Reload("ShowSelf = false\nSelfView = \"HandsOnly\"\nHapticPattern = \"DoublePulse\"\nCooldownSeconds = -3\nHapticStrength = 0.1\n");

        Assert.Equal(SelfViewMode.HandsOnly, InvisibilityManager.SelfView);
        Assert.Equal(HapticPattern.DoublePulse, InvisibilityManager.HapticPattern);
        Assert.Equal(0, InvisibilityManager.CooldownSeconds);
        // The stored SelfView wins over ShowSelf, -3 is raised to 0, and 0.1 is raised to 0.25.
        Assert.Equal(0.25f, InvisibilityManager.HapticStrength);
    }

    [Fact]
    public void MenuChangesAndDeinitialize_SaveTheFile()
    {
        Element<IntElement>("Cooldown").Increment();
        Assert.Contains("CooldownSeconds = 6", File.ReadAllText(MelonPreferences.FilePath));

        File.Delete(MelonPreferences.FilePath);
        Mod.OnDeinitializeMelon();
        // Deinitializing writes the file again after it was deleted, keeping the changed value.
        Assert.Contains("CooldownSeconds = 6", File.ReadAllText(MelonPreferences.FilePath));
    }
}
