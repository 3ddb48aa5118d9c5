/*
 * Tests the BoneMenu page the mod builds: it waits until the root page exists and then builds
 * once, with fixed labels, order and tooltips. Cycling buttons step through their values and wrap
 * around. Value elements change the manager's settings as soon as they are used, and a change is
 * published and saved.
 */
using System.Linq;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using Xunit;

namespace InvisibleTouch.Tests;

public class MenuTests : ModTest
{
    [Fact]
    public void Menu_IsRetriedEachFrameUntilBoneMenuIsReady_ThenBuiltOnce()
    {
        Page.Root = null!;
        MelonPreferences.Reset();
        Mod = Load();
        // The root page is null here, so this frame must not build the menu, only try again later.
        Frame();
        Page.Root = new Page("Root");
        Frame();
        // Two frames with a root present must still give exactly one mod page.
        Frame();

        Page modPage = Assert.IsType<Page>(Assert.Single(Page.Root.Elements));
        Assert.Equal("Invisible Touch", modPage.Name);
        Assert.Equal(new[] { "Invisible", "Toggle Invisibility", "Settings" },
            modPage.Elements.Select(item => item is Page page ? page.Name : ((Element)item).ElementName));
        Page settings = (Page)modPage.Elements[2];
        Assert.Equal(new[] { "Self View: Full Body", "Items: Held + Holsters", "Toggle Stick: Left Click", "Cooldown (seconds)", "Haptics", "Haptic Pattern: 1 ON / 2 OFF", "Haptic Hand: Auto", "Haptic Strength" },
            settings.Elements.Select(item => ((Element)item).ElementName));
        Assert.StartsWith("Other players must have this mod.", Element<Element>("Items").Tooltip);
        Assert.StartsWith("Auto vibrates the toggle stick", Element<Element>("Haptics").Tooltip);
        Assert.Equal(Element<Element>("Haptics").Tooltip, Element<Element>("Haptic Hand").Tooltip);
        // The label is matched by prefix, so "Self View" finds the element labelled "Self View:
        // Full Body".
        Assert.Null(Element<Element>("Self View").Tooltip);
    }

    [Fact]
    public void CyclingSettings_StepToTheNextValue_WrapAndRelabel()
    {
        NetworkInfo.JoinServer();
        (string Label, int Count, string Second)[] cycles =
        {
            ("Self View", 3, "Self View: Hands Only"),
            ("Items", 3, "Items: Off"),
            ("Toggle Stick", 3, "Toggle Stick: Right Click"),
            ("Haptic Pattern", 4, "Haptic Pattern: 2 ON / 1 OFF"),
            ("Haptic Hand", 4, "Haptic Hand: Left"),
        };
        foreach ((string label, int count, string second) in cycles)
        {
            FunctionElement element = Element<FunctionElement>(label);
            string first = element.ElementName;
            element.Press();
            Assert.Equal(second, element.ElementName);
            // One press has already been made, so count - 1 more presses bring the element back to
            // its first label.
            for (int i = 1; i < count; i++)
                element.Press();
            Assert.Equal(first, element.ElementName);
        }

        // After the loop, Items is back on Held + Holsters, so one press gives Off, which is
        // published to the local metadata and saved.
        Element<FunctionElement>("Items").Press();
        Assert.Equal("Off", LocalPlayer.Metadata!.Metadata.GetMetadata("InvisibleTouch_ItemHiding"));
        Assert.Contains("ItemHiding = \"Off\"", System.IO.File.ReadAllText(MelonPreferences.FilePath));
    }

    [Fact]
    public void ValueSettings_ApplyAtOnce()
    {
        Element<IntElement>("Cooldown").Increment();
        Element<BoolElement>("Haptics").Press();
        Element<FloatElement>("Haptic Strength").Increment();

        // The defaults are a 5 s cooldown, haptics on and strength 1.0, so one step each gives 6,
        // false and 1.25.
        Assert.Equal(6, InvisibilityManager.CooldownSeconds);
        Assert.False(InvisibilityManager.HapticsEnabled);
        Assert.Equal(1.25f, InvisibilityManager.HapticStrength);
    }
}
