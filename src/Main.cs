/*
 * Starts the mod under MelonLoader: reads saved preferences into the static InvisibilityManager
 * settings, builds a BoneMenu page with an invisibility switch and a settings subpage, and
 * registers the Fusion module. Each frame it retries building the menu until BoneMenu's root page
 * exists, then forwards the tick to InvisibilityManager. Settings callbacks write the new value to
 * InvisibilityManager, call its matching change hook where one exists, save all preferences and
 * relabel the menu. The preference entries mirror the manager's values rather than being read at
 * run time.
 */
using System;
using BoneLib.BoneMenu;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace InvisibleTouch
{
    public sealed class Main : MelonMod
    {
        private MelonPreferences_Category _prefsCategory;
        /// <summary>
        /// Boolean form of the self-view setting: it supplies SelfView's default when that entry is
        /// first created, and every save rewrites it as SelfView != Hidden.
        /// </summary>
        private MelonPreferences_Entry<bool> _prefShowSelf;
        private MelonPreferences_Entry<string> _prefSelfView;
        private MelonPreferences_Entry<string> _prefBinding;
        private MelonPreferences_Entry<string> _prefItemHiding;
        private MelonPreferences_Entry<int> _prefCooldownSeconds;
        private MelonPreferences_Entry<bool> _prefHapticsEnabled;
        private MelonPreferences_Entry<string> _prefHapticPattern;
        private MelonPreferences_Entry<string> _prefHapticTarget;
        private MelonPreferences_Entry<float> _prefHapticStrength;

        /// <summary>
        /// BoneMenu handles kept so RefreshMenuText can rename them after a setting changes; all
        /// stay null until TryCreateMenu gets past its Page.Root check.
        /// </summary>
        private Page _mainPage;
        private Page _settingsPage;
        private BoolElement _invisibleElement;
        private FunctionElement _toggleElement;
        private FunctionElement _selfViewElement;
        private FunctionElement _itemHidingElement;
        private FunctionElement _bindingElement;
        private IntElement _cooldownElement;
        private BoolElement _hapticsEnabledElement;
        private FunctionElement _hapticPatternElement;
        private FunctionElement _hapticTargetElement;
        private FloatElement _hapticStrengthElement;
        /// <summary>
        /// Set once the full menu tree exists; stops OnUpdate from retrying and stops TryCreateMenu
        /// from building a second copy.
        /// </summary>
        private bool _menuCreated;

        public override void OnInitializeMelon()
        {
            // The logger is handed to the manager before any other step here runs.
            InvisibilityManager.Log = LoggerInstance;
            // Preferences load before the menu so its start values and labels come from saved
            // settings, not from defaults.
            CreatePreferences();
            // BoneMenu may not be ready this early; OnUpdate keeps retrying.
            TryCreateMenu();
            // Keeps the Invisible checkbox in step when invisibility changes by another path, such
            // as the Toggle button; before the menu exists the null check skips the update.
            InvisibilityManager.OnLocalInvisibleChanged += value =>
            {
                if (_invisibleElement != null)
                {
                    _invisibleElement.Value = value;
                }
            };

            // A failed registration is logged and swallowed, so preferences and the menu still
            // load when LabFusion is absent.
            try
            {
                ModuleManager.RegisterModule<InvisibilityModule>();
            }
            catch (Exception exception)
            {
                LoggerInstance.Error($"Failed to register the Fusion module. Is LabFusion installed and loaded? {exception}");
            }

            LoggerInstance.Msg("Invisible Touch loaded. BoneMenu -> Invisible Touch");
        }

        public override void OnUpdate()
        {
            // After the menu is built, this costs only a flag test each frame.
            if (!_menuCreated)
            {
                TryCreateMenu();
            }

            InvisibilityManager.OnUpdate();
        }

        public override void OnDeinitializeMelon()
        {
            // Shutdown is also reached from InvisibilityModule's unregister hook, so both paths
            // lead to the same manager call.
            InvisibilityManager.Shutdown();
            MelonPreferences.Save();
        }

        /// <summary>
        /// Creates or loads each entry, validates it, and copies it into InvisibilityManager,
        /// writing corrected values back before one save. CreateEntry returns the stored value when
        /// the entry exists and uses the given default only for a new entry.
        /// </summary>
        private void CreatePreferences()
        {
            _prefsCategory = MelonPreferences.CreateCategory("InvisibleTouch");
            _prefShowSelf = _prefsCategory.CreateEntry("ShowSelf", true);
            // A new SelfView entry takes its default from ShowSelf: true gives FullBody, false
            // gives Hidden.
            SelfViewMode legacyMode = _prefShowSelf.Value
                ? SelfViewMode.FullBody
                : SelfViewMode.Hidden;
            _prefSelfView = _prefsCategory.CreateEntry("SelfView", legacyMode.ToString());
            _prefBinding = _prefsCategory.CreateEntry("ToggleButton", ControllerBinding.LeftStickClick.ToString());
            _prefItemHiding = _prefsCategory.CreateEntry("ItemHiding", ItemHidingMode.HeldAndHolstered.ToString());
            _prefCooldownSeconds = _prefsCategory.CreateEntry("CooldownSeconds", 5);
            _prefHapticsEnabled = _prefsCategory.CreateEntry("HapticsEnabled", true);
            _prefHapticPattern = _prefsCategory.CreateEntry("HapticPattern", HapticPattern.OneOnTwoOff.ToString());
            _prefHapticTarget = _prefsCategory.CreateEntry("HapticTarget", HapticTarget.Auto.ToString());
            _prefHapticStrength = _prefsCategory.CreateEntry("HapticStrength", 1f);

            SelfViewMode selfView;
            // TryParse also accepts numeric text such as "7", which parses to an undefined value,
            // so IsDefined is checked as well; bad text falls back to the ShowSelf-derived mode
            // and is overwritten.
            if (Enum.TryParse(_prefSelfView.Value, out selfView) && Enum.IsDefined(typeof(SelfViewMode), selfView))
            {
                InvisibilityManager.SelfView = selfView;
            }
            else
            {
                InvisibilityManager.SelfView = legacyMode;
                _prefSelfView.Value = InvisibilityManager.SelfView.ToString();
            }

            ControllerBinding binding;
            // Same check as ParseEnumPreference, written out; bad text resets to LeftStickClick.
            if (Enum.TryParse(_prefBinding.Value, out binding) && Enum.IsDefined(typeof(ControllerBinding), binding))
            {
                InvisibilityManager.Binding = binding;
            }
            else
            {
                InvisibilityManager.Binding = ControllerBinding.LeftStickClick;
                _prefBinding.Value = InvisibilityManager.Binding.ToString();
            }

            InvisibilityManager.ItemHiding = ParseEnumPreference(_prefItemHiding, ItemHidingMode.HeldAndHolstered);

            InvisibilityManager.CooldownSeconds = _prefCooldownSeconds.Value;
            // Reading the property back stores whatever value the manager holds after assignment.
            _prefCooldownSeconds.Value = InvisibilityManager.CooldownSeconds;
            InvisibilityManager.HapticsEnabled = _prefHapticsEnabled.Value;
            InvisibilityManager.HapticPattern = ParseEnumPreference(_prefHapticPattern, HapticPattern.OneOnTwoOff);
            InvisibilityManager.HapticTarget = ParseEnumPreference(_prefHapticTarget, HapticTarget.Auto);
            // Snaps strength to the menu slider's 0.25 grid: 1.1 × 4 = 4.4, which rounds to 4 and
            // gives 1.0; 0.6 × 4 = 2.4, which gives 0.5. Mathf.Round sends halves to the even
            // number, so 0.625 × 4 = 2.5 rounds to 2 and gives 0.5.
            InvisibilityManager.HapticStrength = Mathf.Round(_prefHapticStrength.Value * 4f) / 4f;
            _prefHapticStrength.Value = InvisibilityManager.HapticStrength;
            // One save persists every correction made above.
            MelonPreferences.Save();
        }

        /// <summary>
        /// Returns the stored enum when its text names a defined member; otherwise resets the entry
        /// to the fallback's name and returns the fallback. Example: "Both" gives
        /// HapticTarget.Both; "both" fails because this TryParse overload is case-sensitive; "9"
        /// parses but is undefined, so Auto is stored.
        /// </summary>
        private static T ParseEnumPreference<T>(MelonPreferences_Entry<string> preference, T fallback)
            where T : struct, Enum
        {
            if (Enum.TryParse(preference.Value, out T value) && Enum.IsDefined(typeof(T), value))
            {
                return value;
            }

            preference.Value = fallback.ToString();
            return fallback;
        }

        /// <summary>
        /// Copies every setting from InvisibilityManager into its entry and writes the file; each
        /// settings callback calls it after changing the manager.
        /// </summary>
        private void SavePreferences()
        {
            _prefSelfView.Value = InvisibilityManager.SelfView.ToString();
            // HandsOnly counts as shown, so only Hidden stores false.
            _prefShowSelf.Value = InvisibilityManager.SelfView != SelfViewMode.Hidden;
            _prefBinding.Value = InvisibilityManager.Binding.ToString();
            _prefItemHiding.Value = InvisibilityManager.ItemHiding.ToString();
            _prefCooldownSeconds.Value = InvisibilityManager.CooldownSeconds;
            _prefHapticsEnabled.Value = InvisibilityManager.HapticsEnabled;
            _prefHapticPattern.Value = InvisibilityManager.HapticPattern.ToString();
            _prefHapticTarget.Value = InvisibilityManager.HapticTarget.ToString();
            _prefHapticStrength.Value = InvisibilityManager.HapticStrength;
            MelonPreferences.Save();
        }

        /// <summary>
        /// Returns the member after value in GetValues order, which is numeric and matches
        /// declaration order for these enums. After the last member it wraps: SelfViewMode.Hidden
        /// gives FullBody. An undefined value makes IndexOf return -1, so the result is the first
        /// member.
        /// </summary>
        private static T NextEnum<T>(T value) where T : struct, Enum
        {
            T[] values = (T[])Enum.GetValues(typeof(T));
            int index = Array.IndexOf(values, value);
            return values[(index + 1) % values.Length];
        }

        private void TryCreateMenu()
        {
            // Page.Root is null until BoneMenu has set up; returning here lets OnUpdate try again
            // next frame.
            if (_menuCreated || Page.Root == null)
            {
                return;
            }

            _mainPage = Page.Root.CreatePage(MenuText.ModPageName, Color.cyan);
            _invisibleElement = _mainPage.CreateBool(
                MenuText.InvisibleLabel,
                Color.cyan,
                InvisibilityManager.IsInvisible,
                value => InvisibilityManager.SetInvisible(value, "BoneMenu", false));
            _toggleElement = _mainPage.CreateFunction(MenuText.ToggleLabel, Color.white, () => InvisibilityManager.Toggle());

            _settingsPage = _mainPage.CreatePage(MenuText.SettingsPageName, Color.white);
            // Each cycling button advances its setting with NextEnum, saves, and relabels itself,
            // because the button's name is its only display of the current value.
            _selfViewElement = _settingsPage.CreateFunction(
                MenuText.SelfViewElementName(InvisibilityManager.SelfView),
                Color.white,
                () =>
                {
                    InvisibilityManager.SelfView = NextEnum(InvisibilityManager.SelfView);
                    // The hook runs after the assignment so the manager acts on the new mode.
                    InvisibilityManager.OnSelfViewChanged();
                    SavePreferences();
                    RefreshMenuText();
                    LoggerInstance.Msg($"Self View set to {InvisibilityManager.SelfView}");
                });

            _itemHidingElement = _settingsPage.CreateFunction(
                MenuText.ItemHidingElementName(InvisibilityManager.ItemHiding),
                Color.white,
                () =>
                {
                    InvisibilityManager.ItemHiding = NextEnum(InvisibilityManager.ItemHiding);
                    InvisibilityManager.OnItemHidingChanged();
                    SavePreferences();
                    RefreshMenuText();
                    LoggerInstance.Msg($"Item hiding set to {InvisibilityManager.ItemHiding}");
                });

            _bindingElement = _settingsPage.CreateFunction(
                MenuText.BindingElementName(InvisibilityManager.Binding),
                Color.white,
                () =>
                {
                    // Unlike self view and item hiding, a binding change calls no manager hook.
                    InvisibilityManager.Binding = NextEnum(InvisibilityManager.Binding);
                    SavePreferences();
                    RefreshMenuText();
                    LoggerInstance.Msg($"Toggle stick set to {InvisibilityManager.Binding}");
                });

            // Integer slider with step 1 over 0–60 seconds. OnCooldownChanged runs after the new
            // value is set.
            _cooldownElement = _settingsPage.CreateInt(
                MenuText.CooldownLabel,
                Color.white,
                InvisibilityManager.CooldownSeconds,
                1,
                0,
                60,
                value =>
                {
                    InvisibilityManager.CooldownSeconds = value;
                    InvisibilityManager.OnCooldownChanged();
                    SavePreferences();
                    LoggerInstance.Msg($"Invisibility cooldown set to {InvisibilityManager.CooldownSeconds}s");
                });

            _hapticsEnabledElement = _settingsPage.CreateBool(
                MenuText.HapticsEnabledLabel,
                Color.white,
                InvisibilityManager.HapticsEnabled,
                value =>
                {
                    InvisibilityManager.HapticsEnabled = value;
                    SavePreferences();
                    LoggerInstance.Msg("Toggle haptics: " + (value ? "ON" : "OFF"));
                });

            _hapticPatternElement = _settingsPage.CreateFunction(
                MenuText.HapticPatternElementName(InvisibilityManager.HapticPattern),
                Color.white,
                () =>
                {
                    // Haptic pattern and target changes call no manager hook either.
                    InvisibilityManager.HapticPattern = NextEnum(InvisibilityManager.HapticPattern);
                    SavePreferences();
                    RefreshMenuText();
                    LoggerInstance.Msg($"Haptic pattern set to {InvisibilityManager.HapticPattern}");
                });

            _hapticTargetElement = _settingsPage.CreateFunction(
                MenuText.HapticTargetElementName(InvisibilityManager.HapticTarget),
                Color.white,
                () =>
                {
                    InvisibilityManager.HapticTarget = NextEnum(InvisibilityManager.HapticTarget);
                    SavePreferences();
                    RefreshMenuText();
                    LoggerInstance.Msg($"Haptic target set to {InvisibilityManager.HapticTarget}");
                });

            // Float slider from 0.25 to 2 in 0.25 steps, the same grid CreatePreferences rounds
            // the saved value onto. It does not relabel, since its label shows no value.
            _hapticStrengthElement = _settingsPage.CreateFloat(
                MenuText.HapticStrengthLabel,
                Color.white,
                InvisibilityManager.HapticStrength,
                0.25f,
                0.25f,
                2f,
                value =>
                {
                    InvisibilityManager.HapticStrength = value;
                    SavePreferences();
                });

            // The flag is set before the refresh; tooltips are applied only in RefreshMenuText, so
            // this first call is what attaches them.
            _menuCreated = true;
            RefreshMenuText();
        }

        /// <summary>
        /// Rewrites every page and element name from MenuText and the current settings, and
        /// reapplies tooltips. Each handle is null-checked, so a call before the menu exists does
        /// nothing.
        /// </summary>
        private void RefreshMenuText()
        {
            if (_mainPage != null)
            {
                _mainPage.Name = MenuText.ModPageName;
            }
            if (_settingsPage != null)
            {
                _settingsPage.Name = MenuText.SettingsPageName;
            }
            if (_invisibleElement != null)
            {
                _invisibleElement.ElementName = MenuText.InvisibleLabel;
            }
            if (_toggleElement != null)
            {
                _toggleElement.ElementName = MenuText.ToggleLabel;
            }
            if (_selfViewElement != null)
            {
                _selfViewElement.ElementName = MenuText.SelfViewElementName(InvisibilityManager.SelfView);
            }
            if (_itemHidingElement != null)
            {
                _itemHidingElement.ElementName = MenuText.ItemHidingElementName(InvisibilityManager.ItemHiding);
                _itemHidingElement.SetTooltip(MenuText.ItemsTooltip);
            }
            if (_bindingElement != null)
            {
                _bindingElement.ElementName = MenuText.BindingElementName(InvisibilityManager.Binding);
            }
            if (_cooldownElement != null)
            {
                _cooldownElement.ElementName = MenuText.CooldownLabel;
            }
            if (_hapticsEnabledElement != null)
            {
                _hapticsEnabledElement.ElementName = MenuText.HapticsEnabledLabel;
                _hapticsEnabledElement.SetTooltip(MenuText.HapticsTooltip);
            }
            if (_hapticPatternElement != null)
            {
                _hapticPatternElement.ElementName = MenuText.HapticPatternElementName(InvisibilityManager.HapticPattern);
            }
            if (_hapticTargetElement != null)
            {
                _hapticTargetElement.ElementName = MenuText.HapticTargetElementName(InvisibilityManager.HapticTarget);
                _hapticTargetElement.SetTooltip(MenuText.HapticsTooltip);
            }
            if (_hapticStrengthElement != null)
            {
                _hapticStrengthElement.ElementName = MenuText.HapticStrengthLabel;
            }
        }
    }
}
