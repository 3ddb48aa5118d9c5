/*
 * Tests the Fusion integration: the local invisibility and item settings are published as player
 * metadata when the player joins and when a scene loads, the module registers once, remote
 * players' renderers and head UI follow their published key, and shutdown restores everything.
 * Each test counts the local player's metadata changes in _localSets through a handler added in
 * its own constructor. That constructor body runs after ModTest has loaded the mod, so sets made
 * while loading are not counted.
 */
using System;
using System.IO;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace InvisibleTouch.Tests;

public class FusionTests : ModTest
{
    private int _localSets;

    public FusionTests()
    {
        PlayerID.OnMetadataChangedEvent += (player, key, value) => _localSets += player.IsMe ? 1 : 0;
    }

    [Fact]
    public void LocalState_IsPublishedOnJoinAndSceneLoad_AndWaitsOutsideAServer()
    {
        InvisibilityManager.Toggle();
        Assert.Contains("Invisibility ON (toggle) - not in a server, state will apply on join", Log);

        NetworkInfo.JoinServer();
        Assert.Equal("True", LocalPlayer.Metadata!.Metadata.GetMetadata(InvisibilityManager.MetadataKey));
        Assert.Equal("HeldAndHolstered", LocalPlayer.Metadata.Metadata.GetMetadata("InvisibleTouch_ItemHiding"));
        // Counting starts after loading, so all four sets come from joining the server.
        Assert.Equal(4, _localSets);
        // A scene load publishes again and adds two sets, even though nothing has changed.
        MultiplayerHooking.InitializeMainScene();
        Assert.Equal(6, _localSets);

        // Moving ten seconds on clears the default five-second cooldown, so the second toggle is
        // not refused.
        Time.realtimeSinceStartup += 10f;
        InvisibilityManager.Toggle();
        Assert.Equal("False", LocalPlayer.Metadata.Metadata.GetMetadata(InvisibilityManager.MetadataKey));
        MultiplayerHooking.InitializeMainScene();
        // The toggle and the scene load after it together take the count from six to eight.
        Assert.Equal(8, _localSets);
    }

    [Fact]
    public void Module_AttachesTheHooksOnce_AndDescribesItself()
    {
        Module module = Assert.IsType<InvisibilityModule>(Assert.Single(ModuleManager.Modules));
        Assert.Equal(("Invisible Touch", "EvdeBex", new Version(1, 0, 0), ConsoleColor.Cyan), (module.Name, module.Author, module.Version, module.Color));

        // A second registration must not attach the hooks again, so a join still gives exactly
        // four sets.
        ModuleManager.RegisterModule<InvisibilityModule>();
        NetworkInfo.JoinServer();
        Assert.Equal(4, _localSets);
    }

    [Fact]
    public void RemoteInvisiblePlayer_IsHidden_AndRestoredWhenVisibleOrTheKeyIsRemoved()
    {
        NetworkInfo.JoinServer();
        NetworkPlayer remote = Remote(7, null);
        RigManager rig = remote.RigRefs.RigManager;
        Renderer rigRenderer = rig.physicsRig.gameObject.AddComponent<Renderer>();
        // This renderer belongs to a prop entity of its own parented under the rig, so hiding the
        // player leaves it on.
        Renderer parentedProp = Prop("Parented", rig.physicsRig.transform).Renderer;

        Publish(remote, true);
        Assert.All(Renderers(rig.avatar), renderer => Assert.False(renderer.enabled));
        Assert.False(rigRenderer.enabled);
        Assert.True(parentedProp.enabled);
        Assert.False(remote.HeadUI.Visible);

        Publish(remote, false);
        Assert.All(Renderers(rig), renderer => Assert.True(renderer.enabled));
        Assert.True(remote.HeadUI.Visible);

        Publish(remote, true);
        // Removing the key counts as visible, so every renderer comes back on.
        remote.PlayerID.Metadata.Metadata.TryRemoveMetadata(InvisibilityManager.MetadataKey);
        Assert.All(Renderers(rig), renderer => Assert.True(renderer.enabled));
    }

    [Fact]
    public void RemoteHide_FollowsRegistrationNewRigsReconcileAndFusionsFlags()
    {
        NetworkInfo.JoinServer();
        NetworkPlayer self = NetworkPlayer.Register(new PlayerID(0, isMe: true), Rig, isOwner: true);
        // Publishing invisibility for the local player must not hide the local rig through the
        // path used for remote players; the assert after the frame checks this.
        Publish(self, true);
        PlayerID early = new PlayerID(4);
        early.Metadata.Metadata.TrySetMetadata(InvisibilityManager.MetadataKey, "True");
        // Metadata set before registration is applied as soon as the player registers.
        NetworkPlayer joined = NetworkPlayer.Register(early, RigManager.Spawn("Joined"));
        Assert.All(Renderers(joined.RigRefs.RigManager.avatar), renderer => Assert.False(renderer.enabled));
        Frame(0.5f);
        Assert.All(Renderers(Rig), renderer => Assert.True(renderer.enabled));

        RigManager newRig = RigManager.Spawn("New");
        joined.CreateRig(newRig);
        Renderer body = newRig.avatar.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Assert.False(body.enabled);
        // A renderer switched back on from outside is turned off again at the next half-second
        // frame.
        body.enabled = true;
        Frame(0.5f);
        Assert.False(body.enabled);

        // While Fusion's cull flag is set, turning visible restores the body but the head UI stays
        // hidden.
        joined.IsCulled = true;
        Publish(joined, false);
        Assert.True(body.enabled);
        Assert.False(joined.HeadUI.Visible);

        joined.IsCulled = false;
        Publish(joined, true);
        // Once Fusion force-hides the player, the next frame leaves the body renderer on and the
        // head UI off, even though the key still says invisible.
        joined.ForceHide = true;
        Frame(0.5f);
        Assert.True(body.enabled);
        Assert.False(joined.HeadUI.Visible);
    }

    [Fact]
    public void Shutdown_RestoresLocalRemoteAndItemRenderers_AndMayRunTwice()
    {
        NetworkInfo.JoinServer();
        NetworkPlayer remote = Remote(5, true);
        var held = Prop("Held");
        remote.RigRefs.RigManager.physicsRig.leftHand.AttachedReceiver = held.Grip;
        SkinnedMeshRenderer body = Rig.avatar.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Mesh original = body.sharedMesh;
        // With Hands Only and invisibility on, the next frame replaces the body's sharedMesh with
        // a cut copy.
        InvisibilityManager.SelfView = SelfViewMode.HandsOnly;
        InvisibilityManager.Toggle();
        Frame(0.5f);
        Mesh cut = body.sharedMesh;
        Assert.False(held.Renderer.enabled);
        // The file is deleted so the last assert can show that deinitializing writes it again.
        File.Delete(MelonPreferences.FilePath);

        void AssertRestored()
        {
            Assert.Same(original, body.sharedMesh);
            // Restoring destroys the cut mesh, and the stub's equality then makes it compare equal
            // to null.
            Assert.True(cut == null);
            Assert.All(Renderers(Rig), renderer => Assert.True(renderer.enabled));
            Assert.All(Renderers(remote.RigRefs.RigManager), renderer => Assert.True(renderer.enabled));
            Assert.True(held.Renderer.enabled && remote.HeadUI.Visible);
        }
        ModuleManager.UnregisterModules();
        AssertRestored();
        // The mod stays loaded after its module is gone, so a frame hides the items again and
        // builds a new cut mesh.
        Frame(0.5f);
        cut = body.sharedMesh;
        Assert.False(held.Renderer.enabled || cut == original);
        Mod.OnDeinitializeMelon();
        AssertRestored();
        // A second deinitialize must succeed, and the file deleted earlier exists again
        // afterwards.
        Mod.OnDeinitializeMelon();
        Assert.True(File.Exists(MelonPreferences.FilePath));
    }
}
