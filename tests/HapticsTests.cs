/*
 * Checks the vibration played when invisibility toggles: how many pulses each pattern gives when
 * turning on and off, which hand gets them, and how each pulse's duration, frequency and amplitude
 * come from the haptor settings and the strength slider. Before each toggle, Toggle empties both
 * pulse lists and moves ten seconds past the cooldown, so every assertion sees only that toggle's
 * pulses.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace InvisibleTouch.Tests;

public class HapticsTests : ModTest
{
    /// <summary>
    /// Each pulse is written as delay/duration/frequency/amplitude, so a whole sequence can be
    /// compared as one string.
    /// </summary>
    private static string Describe(IEnumerable<HapticPulse> pulses)
    {
        return string.Join(" ", pulses.Select(pulse => $"{pulse.Delay:0.00}/{pulse.Duration:0.00}/{pulse.Frequency:0}/{pulse.Amplitude:0.00}"));
    }

    private void Toggle(bool fromStick = false)
    {
        Left.Pulses.Clear();
        Right.Pulses.Clear();
        Time.realtimeSinceStartup += 10f;
        // The stick is held for one frame and released on the next, which makes one click.
        if (fromStick)
        {
            Left.ThumbStickHeld = true;
            Frame();
            Left.ThumbStickHeld = false;
            Frame();
        }
        else
        {
            Element<FunctionElement>("Toggle Invisibility").Press();
        }
    }

    [Fact]
    public void Toggles_PulseByPattern_OnTheChosenHands()
    {
        Toggle();
        Assert.Equal("0.15/0.08/120/0.80", Describe(Left.Pulses));
        Assert.Equal("0.15/0.08/120/0.80", Describe(Right.Pulses));
        Toggle(fromStick: true);
        // The default pattern gives one pulse when turning on and two when turning off. The stick
        // toggle pulses at once on the stick's hand only, while the menu toggle pulses both hands
        // after 0.15 s. The second pulse starts at 0.17, which is the 0.08 pulse plus a 0.09 gap.
        Assert.Equal("0.00/0.08/120/0.80 0.17/0.08/120/0.80", Describe(Left.Pulses));
        Assert.Empty(Right.Pulses);

        InvisibilityManager.HapticPattern = HapticPattern.TwoOnOneOff;
        InvisibilityManager.HapticTarget = HapticTarget.Right;
        Toggle(fromStick: true);
        Assert.Empty(Left.Pulses);
        Assert.Equal(2, Right.Pulses.Count);

        InvisibilityManager.HapticPattern = HapticPattern.SinglePulse;
        InvisibilityManager.HapticTarget = HapticTarget.Both;
        Toggle(fromStick: true);
        Assert.Single(Left.Pulses);
        Assert.Single(Right.Pulses);

        Element<BoolElement>("Haptics").Press();
        Toggle();
        Assert.Empty(Left.Pulses.Concat(Right.Pulses));
    }

    [Fact]
    public void Pulses_UsePositiveHaptorSettingsWithinBounds_AndScaleAmplitude()
    {
        Left.haptor = new Haptor { hap_tap_duration = 0.5f, hap_tap_frequency = -1f, hap_tap_amplitude = 0.6f };
        Right.haptor = new Haptor { hap_tap_duration = 0.01f, hap_tap_frequency = 500f, hap_tap_amplitude = 0.01f };
        InvisibilityManager.HapticPattern = HapticPattern.DoublePulse;
        // Two steps down take the strength from 1.0 to 0.5.
        Element<FloatElement>("Haptic Strength").Decrement();
        Element<FloatElement>("Haptic Strength").Decrement();

        Toggle();
        Assert.Empty(Left.Pulses);
        // A controller with a haptor gets the pulses there instead. On the left, 0.5 is cut to
        // 0.20, -1 falls back to 120, and 0.6 × 0.5 gives 0.30, with the second pulse at 0.15 +
        // 0.20 + 0.09 = 0.44. On the right, 0.01 is raised to 0.03, 500 is cut to 320, and the
        // amplitude is 0.1 × 0.5 = 0.05.
        Assert.Equal("0.15/0.20/120/0.30 0.44/0.20/120/0.30", Describe(Left.haptor.Pulses));
        Assert.Equal("0.15/0.03/320/0.05 0.27/0.03/320/0.05", Describe(Right.haptor.Pulses));
    }
}
