using System;
using System.IO;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace InvisibleTouch.Tests;

/// <summary>
/// Each test starts from a known state: the stand-ins reset, time moved past any cooldown, the
/// local player spawned, BoneMenu open and the mod loaded as MelonLoader loads it.
/// </summary>
public abstract class ModTest : IDisposable
{
    /// <summary>
    /// The real console is kept so that Dispose can restore it.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    protected readonly RigManager Rig;
    protected readonly BaseController Left;
    protected readonly BaseController Right;
    protected MelonMod Mod;

    protected ModTest()
    {
        // Output is redirected before loading, so the load messages end up in Log.
        Console.SetOut(_log);
        MelonPreferences.Reset();
        if (File.Exists(MelonPreferences.FilePath))
            File.Delete(MelonPreferences.FilePath);
        BoneLib.Player.Reset();
        NetworkInfo.Reset();
        // The clock is moved on both before and after setting the state to visible. The call
        // itself is then not blocked by a cooldown, and a test's first toggle is not blocked by
        // one this call starts.
        Time.realtimeSinceStartup += 100f;
        InvisibilityManager.SetInvisible(false);
        Time.realtimeSinceStartup += 100f;

        Rig = RigManager.Spawn("Local");
        BoneLib.Player.RigManager = Rig;
        BoneLib.Player.LeftController = Left = new GameObject("Left Controller").AddComponent<BaseController>();
        BoneLib.Player.RightController = Right = new GameObject("Right Controller").AddComponent<BaseController>();
        Page.Root = new Page("Root");
        // The rig and controllers are set before loading, so the mod finds them at start-up.
        Mod = Load();
        // Releases the stick edge that an earlier test may have left pressed.
        Frame();
    }

    protected string Log => _log.ToString();

    protected static MelonMod Load()
    {
        // The mod class is found through the assembly's MelonInfo attribute, not by naming it, and
        // it is created and initialized as a fresh instance each time.
        MelonInfoAttribute info = typeof(InvisibilityManager).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.OnInitializeMelon();
        return mod;
    }

    protected void Frame(float seconds = 0.02f)
    {
        Time.realtimeSinceStartup += seconds;
        Mod.OnUpdate();
    }

    /// <summary>
    /// The first menu element whose label starts with the text, searched depth first.
    /// </summary>
    protected static T Element<T>(string label, Page? page = null) where T : class
    {
        foreach (object item in (page ?? Page.Root).Elements)
        {
            if (item is Element element && element.ElementName.StartsWith(label) && element is T match)
                return match;
            // The search descends into a sub-page as soon as it meets it, before going on to the
            // following elements; it returns null when nothing matches.
            if (item is Page child && Element<T>(label, child) is T found)
                return found;
        }
        return null!;
    }

    protected static NetworkPlayer Remote(byte smallId, bool? invisible, string itemHiding = "HeldAndHolstered", bool isOwner = false)
    {
        NetworkPlayer player = NetworkPlayer.Register(new PlayerID(smallId), RigManager.Spawn("Remote " + smallId), isOwner);
        // Passing null registers the player without publishing any metadata.
        if (invisible != null)
            Publish(player, invisible.Value, itemHiding);
        return player;
    }

    protected static void Publish(NetworkPlayer player, bool invisible, string itemHiding = "HeldAndHolstered")
    {
        player.PlayerID.Metadata.Metadata.TrySetMetadata("InvisibleTouch_ItemHiding", itemHiding);
        player.PlayerID.Metadata.Metadata.TrySetMetadata(InvisibilityManager.MetadataKey, invisible.ToString());
    }

    /// <summary>
    /// A networked prop with one grip and one renderer.
    /// </summary>
    protected static (NetworkEntity Entity, Renderer Renderer, Grip Grip) Prop(string name, Transform? parent = null)
    {
        MarrowEntity body = new GameObject(name).AddComponent<MarrowEntity>();
        // The stub's parent setter accepts null, so a prop with no parent stays at the top level.
        body.transform.parent = parent!;
        NetworkEntity entity = new NetworkEntity();
        new NetworkProp(entity, body);
        Grip grip = body.gameObject.AddComponent<Grip>();
        new GripExtender(entity, grip);
        // The NetworkProp and GripExtender link the entity to the body and the grip, so the mod
        // can get from a hand's grip to the networked item.
        return (entity, body.gameObject.AddComponent<Renderer>(), grip);
    }

    protected static Renderer[] Renderers(Component root)
    {
        return root.GetComponentsInChildren<Renderer>(true);
    }

    public void Dispose()
    {
        Mod.OnDeinitializeMelon();
        // Disconnecting only when a server exists lets tests that never joined, or already
        // disconnected, end cleanly.
        if (NetworkInfo.HasServer)
            NetworkInfo.Disconnect();
        Console.SetOut(_console);
    }
}
