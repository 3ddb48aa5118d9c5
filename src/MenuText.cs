/*
 * Holds the fixed BoneMenu labels and turns each setting enum into the text shown on its cycling
 * button. Each *Name method maps a member to a display string, and each *ElementName method puts
 * the setting's caption in front of it. Main uses both when building the menu and in
 * RefreshMenuText. An undefined value falls through to the enum's own ToString, so a cast value
 * such as 5 shows as "5".
 */
namespace InvisibleTouch
{
    internal static class MenuText
    {
        public const string ModPageName = "Invisible Touch";
        public const string SettingsPageName = "Settings";
        public const string InvisibleLabel = "Invisible";
        public const string ToggleLabel = "Toggle Invisibility";
        public const string CooldownLabel = "Cooldown (seconds)";
        public const string HapticsEnabledLabel = "Haptics";
        public const string HapticStrengthLabel = "Haptic Strength";
        /// <summary>
        /// Tooltip on the item-hiding button. The hiding it describes happens on other players'
        /// clients.
        /// </summary>
        public const string ItemsTooltip =
            "Other players must have this mod. Their clients hide carried item renderers while the " +
            "item remains physical. Holsters also includes body-slot weapons and loaded magazines.";
        /// <summary>
        /// Shared by the haptics switch and the haptic-hand button.
        /// </summary>
        public const string HapticsTooltip =
            "Auto vibrates the toggle stick for controller toggles and both controllers for BoneMenu toggles.";

        /// <summary>
        /// A new SelfViewMode member without a case here shows its raw identifier, so a name like
        /// FullBody would lose its space.
        /// </summary>
        public static string SelfViewName(SelfViewMode value)
        {
            switch (value)
            {
                case SelfViewMode.FullBody:
                    return "Full Body";
                case SelfViewMode.HandsOnly:
                    return "Hands Only";
                case SelfViewMode.Hidden:
                    return "Hidden";
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// Gives, for example, "Self View: Hands Only" for HandsOnly.
        /// </summary>
        public static string SelfViewElementName(SelfViewMode value)
        {
            return "Self View: " + SelfViewName(value);
        }

        public static string ItemHidingName(ItemHidingMode value)
        {
            switch (value)
            {
                case ItemHidingMode.Off:
                    return "Off";
                case ItemHidingMode.HeldOnly:
                    return "Held Only";
                case ItemHidingMode.HeldAndHolstered:
                    return "Held + Holsters";
                default:
                    return value.ToString();
            }
        }

        public static string ItemHidingElementName(ItemHidingMode value)
        {
            return "Items: " + ItemHidingName(value);
        }

        /// <summary>
        /// Labels name only the click, for example "Left Click", because the "Toggle Stick:"
        /// caption already names the stick.
        /// </summary>
        public static string BindingName(ControllerBinding value)
        {
            switch (value)
            {
                case ControllerBinding.LeftStickClick:
                    return "Left Click";
                case ControllerBinding.RightStickClick:
                    return "Right Click";
                case ControllerBinding.Disabled:
                    return "Disabled";
                default:
                    return value.ToString();
            }
        }

        public static string BindingElementName(ControllerBinding value)
        {
            return "Toggle Stick: " + BindingName(value);
        }

        /// <summary>
        /// Pattern labels spell the on/off counts as figures: OneOnTwoOff reads "1 ON / 2 OFF".
        /// </summary>
        public static string HapticPatternName(HapticPattern value)
        {
            switch (value)
            {
                case HapticPattern.OneOnTwoOff:
                    return "1 ON / 2 OFF";
                case HapticPattern.TwoOnOneOff:
                    return "2 ON / 1 OFF";
                case HapticPattern.SinglePulse:
                    return "Single Pulse";
                case HapticPattern.DoublePulse:
                    return "Double Pulse";
                default:
                    return value.ToString();
            }
        }

        public static string HapticPatternElementName(HapticPattern value)
        {
            return "Haptic Pattern: " + HapticPatternName(value);
        }

        public static string HapticTargetName(HapticTarget value)
        {
            switch (value)
            {
                case HapticTarget.Auto:
                    return "Auto";
                case HapticTarget.Left:
                    return "Left";
                case HapticTarget.Right:
                    return "Right";
                case HapticTarget.Both:
                    return "Both";
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// The caption is "Haptic Hand"; what Auto does is described in HapticsTooltip.
        /// </summary>
        public static string HapticTargetElementName(HapticTarget value)
        {
            return "Haptic Hand: " + HapticTargetName(value);
        }
    }
}
