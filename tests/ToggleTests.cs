/*
 * Tests how invisibility is switched: the menu checkbox, the menu button, a stick click, and
 * public calls. They check the published player metadata, the log line with its source tag, haptic
 * pulses, and that the checkbox follows changes made elsewhere. A shared cooldown blocks toggles
 * that come too soon, so tests move Time.realtimeSinceStartup forward between toggles.
 */
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace InvisibleTouch.Tests;

public class ToggleTests : ModTest
{
    [Fact]
    public void MenuToggle_FlipsPublishesAndLogs_AndTheCheckboxFollowsOtherChanges()
    {
        // Joins a server first so the published metadata value can be read back from the local
        // player.
        NetworkInfo.JoinServer();
        BoolElement checkbox = Element<BoolElement>("Invisible");
        checkbox.Press();

        Assert.True(InvisibilityManager.IsInvisible);
        Assert.Equal("True", LocalPlayer.Metadata!.Metadata.GetMetadata(InvisibilityManager.MetadataKey));
        Assert.Contains("Invisibility ON (BoneMenu)", Log);
        Assert.NotEmpty(Left.Pulses);

        Time.realtimeSinceStartup += 10f;
        Element<FunctionElement>("Toggle Invisibility").Press();
        Assert.False(InvisibilityManager.IsInvisible);
        Assert.Contains("Invisibility OFF (toggle)", Log);
        Assert.False(checkbox.Value);

        Time.realtimeSinceStartup += 10f;
        Left.ThumbStickHeld = true;
        // A stick click turns invisibility back on, and the checkbox shows that too, not only
        // changes made in the menu.
        Frame();
        Assert.True(checkbox.Value);
    }

    [Fact]
    public void StickClick_TogglesOncePerPress_OnTheBoundStickOnly()
    {
        Left.ThumbStickHeld = true;
        Frame();
        // Holding the stick through ten seconds of frames still gives just one toggle; a second
        // toggle needs a release first.
        Frame(10f);
        Assert.True(InvisibilityManager.IsInvisible);

        Left.ThumbStickHeld = false;
        Frame();
        Left.ThumbStickHeld = true;
        Frame();
        Assert.False(InvisibilityManager.IsInvisible);

        Left.ThumbStickHeld = false;
        Frame();
        InvisibilityManager.Binding = ControllerBinding.RightStickClick;
        Right.ThumbStickHeld = true;
        Frame(10f);
        Assert.True(InvisibilityManager.IsInvisible);

        Right.ThumbStickHeld = false;
        // With the binding disabled, holding both sticks changes nothing.
        InvisibilityManager.Binding = ControllerBinding.Disabled;
        Frame(10f);
        Left.ThumbStickHeld = Right.ThumbStickHeld = true;
        Frame(10f);
        Assert.True(InvisibilityManager.IsInvisible);
    }

    [Fact]
    public void Cooldown_BlocksEarlyToggles_ReanchorsOnChange_AndIgnoresTheCurrentState()
    {
        Element<FunctionElement>("Toggle Invisibility").Press();
        // Asking for the state it already has does not count as a blocked toggle: exactly one
        // "blocked" message appears.
        InvisibilityManager.SetInvisible(true);
        Time.realtimeSinceStartup += 1f;
        BoolElement checkbox = Element<BoolElement>("Invisible");
        checkbox.Press();

        Assert.True(InvisibilityManager.IsInvisible);
        Assert.True(checkbox.Value);
        // One second after the accepted toggle, 4.0s remain, so the cooldown window here is five
        // seconds.
        Assert.Contains("Invisibility toggle blocked by cooldown (4.0s left).", Log);
        Assert.Equal(2, Log.Split("blocked").Length);

        IntElement cooldown = Element<IntElement>("Cooldown");
        for (int i = 0; i < 4; i++)
            cooldown.Decrement();
        Time.realtimeSinceStartup += 0.5f;
        // After four decrements of the cooldown setting, 1.5s after the accepted toggle, the press
        // goes through.
        checkbox.Press();
        Assert.False(InvisibilityManager.IsInvisible);
    }

    [Fact]
    public void PublicCalls_ServeOtherCode()
    {
        bool? raised = null;
        InvisibilityManager.OnLocalInvisibleChanged += value => raised = value;
        // Turning ShowSelf off maps onto the Hidden self-view mode.
        InvisibilityManager.ShowSelf = false;
        Assert.Equal(SelfViewMode.Hidden, InvisibilityManager.SelfView);

        InvisibilityManager.Toggle();
        Assert.True(raised);
        Assert.False(Rig.avatar.wristLf.GetComponentInChildren<Renderer>(true).enabled);

        InvisibilityManager.ShowSelf = true;
        // Setting ShowSelf back and calling the change hook shows the whole body again while still
        // invisible.
        InvisibilityManager.OnShowSelfChanged();
        Assert.Equal(SelfViewMode.FullBody, InvisibilityManager.SelfView);
        Assert.All(Renderers(Rig), renderer => Assert.True(renderer.enabled));

        Time.realtimeSinceStartup += 10f;
        InvisibilityManager.SetInvisible(false, "script");
        Assert.False(raised);
        Assert.Contains("Invisibility OFF (script)", Log);
    }
}
