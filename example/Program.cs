// The host's part, played with the stand-ins of stubs/: the game spawns the local player,
// MelonLoader loads the mod and runs frames, BoneMenu opens, LabFusion joins a server and the
// player presses Toggle Invisibility. It prints what the player would see.
using System;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

BoneLib.Player.RigManager = RigManager.Spawn("Player");
BoneLib.Player.LeftController = new GameObject("Left Controller").AddComponent<BaseController>();
BoneLib.Player.RightController = new GameObject("Right Controller").AddComponent<BaseController>();

MelonInfoAttribute info = Assembly.Load("InvisibleTouch").GetCustomAttribute<MelonInfoAttribute>()!;
MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();

void Frame()
{
    Time.realtimeSinceStartup += 1f / 90f;
    mod.OnUpdate();
}

Frame();
Page.Root = new Page("BoneMenu");
Frame();
PrintPage(Page.Root, "");

NetworkInfo.JoinServer();
Frame();
Page modPage = (Page)Page.Root.Elements[0];
modPage.Elements.OfType<FunctionElement>().First(element => element.ElementName == "Toggle Invisibility").Press();
Frame();

Console.WriteLine("Published metadata:");
foreach (string key in new[] { "InvisibleTouch_IsInvisible", "InvisibleTouch_ItemHiding" })
    Console.WriteLine($"  {key} = {LocalPlayer.Metadata!.Metadata.GetMetadata(key)}");
foreach (BaseController controller in new[] { BoneLib.Player.LeftController, BoneLib.Player.RightController })
    Console.WriteLine($"{controller.name}: " + string.Join(", ", controller.Pulses.Select(pulse => $"pulse at {pulse.Delay:0.00}s for {pulse.Duration:0.00}s, amplitude {pulse.Amplitude:0.00}")));

mod.OnDeinitializeMelon();

static void PrintPage(Page page, string indent)
{
    Console.WriteLine(indent + page.Name + "/");
    foreach (object item in page.Elements)
    {
        if (item is Page child)
            PrintPage(child, indent + "  ");
        else
            Console.WriteLine(indent + "  " + ((Element)item).ElementName);
    }
}
