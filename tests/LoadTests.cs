/*
 * Checks that loading registers the Fusion module, logs its start and writes the preferences file.
 * It also checks that when Fusion's module manager is missing, loading logs an error and still
 * builds the menu.
 */
using System.IO;
using BoneLib.BoneMenu;
using LabFusion.SDK.Modules;
using MelonLoader;
using Xunit;

namespace InvisibleTouch.Tests;

public class LoadTests : ModTest
{
    [Fact]
    public void Load_RegistersTheModule_AndStillBuildsTheMenuWithoutFusion()
    {
        Assert.IsType<Main>(Mod);
        Assert.Contains(ModuleManager.Modules, module => module is InvisibilityModule);
        Assert.Contains("[Invisible Touch] Invisible Touch loaded.", Log);
        Assert.True(File.Exists(MelonPreferences.FilePath));

        ModuleManager.Installed = false;
        MelonPreferences.Reset();
        Page.Root = new Page("Root");
        Load();

        Assert.Contains("[Invisible Touch] [ERROR] Failed to register the Fusion module.", Log);
        // Splitting on the message and subtracting one counts how often it occurs: once for each
        // of the two loads.
        Assert.Equal(2, Log.Split("Invisible Touch loaded.").Length - 1);
        Assert.NotNull(Element<BoolElement>("Invisible"));
    }
}
