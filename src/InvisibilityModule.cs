/*
 * Registers with LabFusion as a module. Registration installs InvisibilityManager's Fusion hooks,
 * and unregistration shuts the manager down. Main registers this module while the mod initializes.
 */
using System;
using LabFusion.SDK.Modules;

namespace InvisibleTouch
{
    public sealed class InvisibilityModule : Module
    {
        public override string Name => "Invisible Touch";
        public override string Author => "EvdeBex";
        public override Version Version => new Version(1, 0, 0);
        public override ConsoleColor Color => ConsoleColor.Cyan;

        protected override void OnModuleRegistered()
        {
            InvisibilityManager.InitializeFusionHooks();
        }

        protected override void OnModuleUnregistered()
        {
            InvisibilityManager.Shutdown();
        }
    }
}
