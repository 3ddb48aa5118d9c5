/*
 * Tests which networked items the mod hides for an invisible remote holder. It hides what the
 * holder grips, together with the item's parent and child props and the magazine in a held gun's
 * socket, and adds slotted weapons when the holder's setting includes holsters. It also checks
 * that each hide is undone when the item is dropped or taken by the local player, or when the
 * holder turns visible, leaves or disconnects.
 */
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using UnityEngine;
using Xunit;

namespace InvisibleTouch.Tests;

public class ItemTests : ModTest
{
    [Fact]
    public void CarriedItems_AreHiddenByTheHoldersItemsSetting()
    {
        NetworkInfo.JoinServer();
        // HeldOnly covers gripped items but not items in the holder's inventory slots.
        NetworkPlayer remote = Remote(6, true, "HeldOnly");
        var mount = Prop("Mount");
        var rifle = Prop("Rifle", mount.Renderer.transform);
        var gun = Prop("Gun");
        var scope = Prop("Scope", gun.Renderer.transform);
        var magazine = Prop("Magazine");
        Magazine magazineBody = magazine.Renderer.gameObject.AddComponent<Magazine>();
        new MagazineExtender(magazine.Entity, magazineBody);
        AmmoSocket socket = gun.Renderer.gameObject.AddComponent<AmmoSocket>();
        socket._magazinePlug = new GameObject("Plug").AddComponent<AmmoPlug>();
        socket._magazinePlug.magazine = magazineBody;
        new AmmoSocketExtender(gun.Entity, socket);
        var holstered = Prop("Holstered");
        WeaponSlot slot = holstered.Renderer.gameObject.AddComponent<WeaponSlot>();
        new WeaponSlotExtender(holstered.Entity, slot);
        InventorySlotReceiver receiver = new GameObject("Slot").AddComponent<InventorySlotReceiver>();
        receiver._slottedWeapon = slot;
        new InventorySlotReceiverExtender(remote.NetworkEntity, receiver);
        Renderer loose = Prop("Loose").Renderer;
        remote.RigRefs.RigManager.physicsRig.leftHand.AttachedReceiver = gun.Grip;
        // Gripping the rifle must also hide its parent prop, the mount. Gripping the gun hides its
        // scope child and the magazine that the gun's socket plug points to.
        remote.RigRefs.RigManager.physicsRig.rightHand.AttachedReceiver = rifle.Grip;

        Frame(0.5f);
        Assert.All(new[] { mount, gun, scope, magazine }, prop => Assert.False(prop.Renderer.enabled));
        // A holstered weapon stays visible under HeldOnly, and a prop no one touches is never
        // hidden.
        Assert.True(holstered.Renderer.enabled && loose.enabled);

        Publish(remote, true, "HeldAndHolstered");
        Frame(0.5f);
        Assert.False(holstered.Renderer.enabled);

        Rig.physicsRig.rightHand.AttachedReceiver = holstered.Grip;
        Frame(0.5f);
        // An item that the local player grips is shown, even though it sits in an invisible
        // holder's slot.
        Assert.True(holstered.Renderer.enabled);

        Publish(remote, true, "Off");
        Frame(0.5f);
        Assert.All(new[] { mount, gun, scope, magazine }, prop => Assert.True(prop.Renderer.enabled));
    }

    [Fact]
    public void ItemHides_AreRestoredWhenDroppedOrTheHolderTurnsVisibleLeavesOrDisconnects()
    {
        NetworkInfo.JoinServer();
        NetworkPlayer first = Remote(8, true);
        NetworkPlayer second = Remote(9, true);
        var bat = Prop("Bat");
        Hand firstHand = first.RigRefs.RigManager.physicsRig.leftHand;
        firstHand.AttachedReceiver = bat.Grip;
        Frame(0.5f);
        Assert.False(bat.Renderer.enabled);

        // Letting go restores the renderer at the next frame.
        firstHand.AttachedReceiver = null!;
        Frame(0.5f);
        Assert.True(bat.Renderer.enabled);

        second.RigRefs.RigManager.physicsRig.rightHand.AttachedReceiver = bat.Grip;
        Frame(0.5f);
        second.Leave();
        // Leaving restores at once, with no frame in between.
        Assert.True(bat.Renderer.enabled);

        firstHand.AttachedReceiver = bat.Grip;
        Frame(0.5f);
        Publish(first, false);
        Frame(0.5f);
        Assert.True(bat.Renderer.enabled);

        Publish(first, true);
        Frame(0.5f);
        Assert.False(bat.Renderer.enabled);
        NetworkInfo.Disconnect();
        // Disconnecting also restores the items straight away.
        Assert.True(bat.Renderer.enabled);
    }
}
