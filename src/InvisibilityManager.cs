/*
 * Hides players who have turned themselves invisible, on each client running this code, by
 * publishing two metadata keys for the local player and reading those keys back for every remote
 * player. Remote state comes in through metadata, registration and rig-creation events, is stored
 * in _remoteStates, and ApplyRemote turns it into disabled renderers whose list is kept so they
 * can be re-enabled later. OnUpdate has to be called every frame: it polls the controller binding
 * for toggles and, every half second, runs Reconcile, which re-reads metadata, hides freshly built
 * renderers, reapplies the local self view and works out again which carried props to hide. The
 * local player's own view is handled separately: either all rig renderers are hidden, or in Hands
 * Only mode the hand renderers stay and body meshes are swapped for filtered hand-only copies.
 * InitializeFusionHooks must run once to subscribe to events, and Shutdown re-enables everything
 * disabled and destroys the cached meshes.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Metadata;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace InvisibleTouch;

/// <summary>
/// Invisibility via synced player metadata. Every client that has this mod
/// reads each remote player's metadata and hides them on its own side.
///
/// Visual hide only (renderers off); remote colliders and physics are left
/// untouched.
///
/// Re-applied periodically (cheap) because Fusion recreates rigs, which would
/// otherwise wipe the hide. Held and holstered items of an invisible player are
/// hidden as well, depending on that player's item hiding setting.
/// </summary>
public static class InvisibilityManager
{
    /// <summary>
    /// The local value published under this key comes from bool.ToString, so it is "True" or
    /// "False"; a remote value that fails bool.TryParse is read as not invisible.
    /// </summary>
    public const string MetadataKey = "InvisibleTouch_IsInvisible";
    /// <summary>
    /// Published as the ItemHidingMode member name. A remote value must parse and also be a defined
    /// member; otherwise the stored or default mode stays in place.
    /// </summary>
    internal const string ItemHidingMetadataKey = "InvisibleTouch_ItemHiding";

    /// <summary>
    /// Raised with the new state after a toggle goes through, and with the unchanged state when the
    /// cooldown blocks a toggle, so subscribers can resync either way.
    /// </summary>
    public static event System.Action<bool>? OnLocalInvisibleChanged;

    /// <summary>
    /// True while this client is locally invisible. Does not reflect whether the
    /// state has been published yet.
    /// </summary>
    public static bool IsInvisible { get; private set; } = false;

    /// <summary>
    /// Read by ApplySelfVisibility and Reconcile. FullBody leaves the local body untouched even
    /// while invisible, while HandsOnly and Hidden disable local renderers.
    /// </summary>
    public static SelfViewMode SelfView { get; set; } = SelfViewMode.FullBody;

    /// <summary>
    /// A boolean view of SelfView in which HandsOnly reads as true. Assigning true always selects
    /// FullBody, so a HandsOnly choice does not survive a round trip through this property.
    /// </summary>
    public static bool ShowSelf
    {
        get => SelfView is not SelfViewMode.Hidden;
        set => SelfView = value ? SelfViewMode.FullBody : SelfViewMode.Hidden;
    }

    /// <summary>
    /// Read each frame by IsBindingPressed: LeftStickClick uses the left controller, Disabled reads
    /// nothing, and any other value uses the right controller.
    /// </summary>
    public static ControllerBinding Binding { get; set; } = ControllerBinding.LeftStickClick;

    /// <summary>
    /// Only published to other clients. This client hides a remote player's items according to the
    /// mode that player published, not according to this value.
    /// </summary>
    public static ItemHidingMode ItemHiding { get; set; } = ItemHidingMode.HeldAndHolstered;

    private static int _cooldownSeconds = 5;
    /// <summary>Locally enforced cooldown: after a toggle, the next toggle must
    /// wait this many seconds. Clamped to 0-60.</summary>
    public static int CooldownSeconds
    {
        get => _cooldownSeconds;
        // Setting the value does not move a cooldown that is already running; OnCooldownChanged
        // does that. For example, 90 is stored as 60 and -3 is stored as 0.
        set => _cooldownSeconds = Mathf.Clamp(value, 0, 60);
    }

    public static bool HapticsEnabled { get; set; } = true;

    public static HapticPattern HapticPattern { get; set; } = HapticPattern.OneOnTwoOff;

    public static HapticTarget HapticTarget { get; set; } = HapticTarget.Auto;

    private static float _hapticStrength = 1f;
    public static float HapticStrength
    {
        get => _hapticStrength;
        // Non-finite input falls back to 1 instead of being clamped. For example, NaN gives 1, 3
        // gives 2 and 0.1 gives 0.25. The result multiplies the pulse amplitude in
        // PlayHapticPulses.
        set => _hapticStrength = float.IsNaN(value) || float.IsInfinity(value)
            ? 1f
            : Mathf.Clamp(value, 0.25f, 2f);
    }

    /// <summary>
    /// The last known published state of one remote player. The defaults match a player who
    /// published nothing: visible, with held and holstered hiding.
    /// </summary>
    private sealed class RemoteState
    {
        public bool Invisible;
        public ItemHidingMode ItemHiding = ItemHidingMode.HeldAndHolstered;
    }

    /// <summary>
    /// Renderers this client disabled on one remote player's rig. The record is tied to the rig's
    /// instance id, so a recreated rig starts a new record.
    /// </summary>
    private sealed class RemoteVisualHide
    {
        public int RigId;
        public readonly List<Renderer> DisabledRenderers = new List<Renderer>();
    }

    /// <summary>
    /// Renderers disabled on one prop, together with the small id of the invisible player the prop
    /// was hidden for. The owner id lets owner changes and departures restore the right props.
    /// </summary>
    private sealed class RemoteItemHide
    {
        public byte SmallId;
        public readonly List<Renderer> DisabledRenderers = new List<Renderer>();
    }

    /// <summary>
    /// Tracks one local skinned renderer whose mesh was replaced by a hand-only copy. The original
    /// mesh is kept so RestoreHandMeshSwaps can assign it back.
    /// </summary>
    private sealed class HandMeshSwap
    {
        public SkinnedMeshRenderer? Renderer;
        public Mesh? OriginalMesh;
        public Mesh? HandMesh;
        public int RendererId;
    }

    /// <summary>
    /// Keyed by player small id. Filled from metadata events and reads, and used as a fallback when
    /// a player's metadata cannot be read.
    /// </summary>
    private static readonly Dictionary<byte, RemoteState> _remoteStates = new Dictionary<byte, RemoteState>();
    private static readonly Dictionary<byte, RemoteVisualHide> _remoteVisualHides = new Dictionary<byte, RemoteVisualHide>();
    /// <summary>
    /// Keyed by network entity id, so the same prop is never hidden twice under two records.
    /// </summary>
    private static readonly Dictionary<ushort, RemoteItemHide> _remoteItemHides = new Dictionary<ushort, RemoteItemHide>();
    /// <summary>
    /// Local renderers disabled for the self view. RestoreSelfRenderers re-enables them and empties
    /// the list.
    /// </summary>
    private static readonly List<Renderer> _hiddenSelfRenderers = new List<Renderer>();
    private static readonly List<HandMeshSwap> _handMeshSwaps = new List<HandMeshSwap>();
    /// <summary>
    /// Hand-only mesh copies keyed by the source mesh id plus the hand bone indices. They are
    /// shared by every renderer with the same mesh and bone layout, and only
    /// DestroyCachedHandMeshes destroys them.
    /// </summary>
    private static readonly Dictionary<string, Mesh> _handMeshCache = new Dictionary<string, Mesh>();
    /// <summary>
    /// Keys whose filtering already failed, so the half-second reconcile does not clone and throw
    /// away the same mesh again.
    /// </summary>
    private static readonly HashSet<string> _handMeshFailures = new HashSet<string>();
    private static bool _fusionHooksInitialized = false;
    /// <summary>
    /// The binding state from the previous frame, so that only the press edge triggers a toggle.
    /// </summary>
    private static bool _previousBindingPressed = false;
    /// <summary>
    /// Starting at 0 makes the first OnUpdate reconcile at once.
    /// </summary>
    private static float _nextReconcileTime = 0f;
    private const float ReconcileIntervalSeconds = 0.5f;
    private const float HapticPulseGapSeconds = 0.09f;
    /// <summary>
    /// Negative infinity marks "never toggled", and OnCooldownChanged reads that as no cooldown
    /// pending.
    /// </summary>
    private static float _lastToggleTime = float.NegativeInfinity;
    private static float _nextToggleAllowedTime = 0f;
    /// <summary>
    /// Each of these flags limits its failure path to a single log line, because those paths can
    /// run on every reconcile.
    /// </summary>
    private static bool _reconcileWarningLogged = false;
    private static bool _itemWarningLogged = false;
    private static bool _visualHideWarningLogged = false;
    private static bool _hapticsWarningLogged = false;
    private static bool _handMeshWarningLogged = false;
    /// <summary>
    /// The rig, avatar and kept-renderer signature last logged by LogHandsOnlyResult.
    /// </summary>
    private static string? _lastHandsOnlyLogSignature = null;

    internal static MelonLogger.Instance? Log { get; set; }

    /// <summary>
    /// Goes through SetInvisible, so the cooldown applies, and haptics use the non-controller delay
    /// and target hands.
    /// </summary>
    public static void Toggle()
    {
        SetInvisible(!IsInvisible, "toggle");
    }

    /// <summary>
    /// Toggles from the configured controller binding. Haptic pulses then go to
    /// the hand of the binding unless a fixed haptic target is set.
    /// </summary>
    private static void ToggleFromController()
    {
        SetInvisible(!IsInvisible, "controller", fromController: true);
    }

    public static void SetInvisible(bool value, string? source = null, bool fromController = false)
    {
        // A request for the state already in effect is ignored completely: no cooldown starts, no
        // event is raised and no haptics play.
        if (IsInvisible == value)
            return;

        // realtimeSinceStartup is not affected by the game's time scale, so the cooldown is
        // measured in real seconds.
        float now = Time.realtimeSinceStartup;
        if (now < _nextToggleAllowedTime)
        {
            OnLocalInvisibleChanged?.Invoke(IsInvisible);
            Log?.Msg($"Invisibility toggle blocked by cooldown ({_nextToggleAllowedTime - now:0.0}s left).");
            return;
        }

        // For example, a toggle at 100 s with a 5 s cooldown sets the next allowed time to 105. A
        // request at 103 is then blocked with "2.0s left".
        _lastToggleTime = now;
        _nextToggleAllowedTime = now + CooldownSeconds;

        // The state is set before publishing and before self visibility, because both read
        // IsInvisible. Publishing does nothing outside a server and is repeated on join.
        IsInvisible = value;
        PublishLocalState();
        ApplySelfVisibility();
        PlayToggleHaptics(value, fromController);
        OnLocalInvisibleChanged?.Invoke(value);
        Log?.Msg("Invisibility " + (value ? "ON" : "OFF") + (source != null ? " (" + source + ")" : string.Empty) + (NetworkInfo.HasServer ? string.Empty : " - not in a server, state will apply on join"));
    }

    /// <summary>
    /// Called when Self View changes. Re-applies the local self visibility from
    /// IsInvisible and the new mode.
    /// </summary>
    public static void OnSelfViewChanged()
    {
        ApplySelfVisibility();
    }

    public static void OnShowSelfChanged() => OnSelfViewChanged();

    public static void OnCooldownChanged()
    {
        // Re-anchor the next allowed toggle on the last toggle with the new cooldown.
        if (float.IsNegativeInfinity(_lastToggleTime))
        {
            _nextToggleAllowedTime = 0f;
            return;
        }
        // For example, with the last toggle at 100 s, changing the cooldown from 5 to 10 moves the
        // next allowed time from 105 to 110, and changing it to 0 allows a toggle at once.
        _nextToggleAllowedTime = _lastToggleTime + CooldownSeconds;
    }

    public static void OnItemHidingChanged()
    {
        // Only republishes the keys. Remote clients apply the new mode on their metadata event or
        // on their next reconcile.
        PublishLocalState();
    }

    private static void PublishLocalState()
    {
        // Called on hook setup, initial metadata, join, scene init, toggles and item mode changes,
        // so the published keys follow the local state.
        TryPublishMetadata(MetadataKey, IsInvisible.ToString());
        TryPublishMetadata(ItemHidingMetadataKey, ItemHiding.ToString());
    }

    private static void TryPublishMetadata(string key, string value)
    {
        try
        {
            // When there is no local metadata object, the null-conditional chain makes this do
            // nothing. Exceptions are logged instead of thrown, so a toggle still completes
            // locally.
            LocalPlayer.Metadata?.Metadata?.TrySetMetadata(key, value);
        }
        catch (Exception ex)
        {
            Log?.Warning($"Failed to publish invisibility metadata '{key}': {ex.Message}");
        }
    }

    /// <summary>
    /// Must run before remote hiding works. The flag makes repeated calls harmless; subscribing
    /// twice would run every handler twice.
    /// </summary>
    internal static void InitializeFusionHooks()
    {
        if (_fusionHooksInitialized) return;
        _fusionHooksInitialized = true;

        PlayerID.OnMetadataChangedEvent += OnRemoteMetadataChanged;
        PlayerID.OnMetadataRemovedEvent += OnRemoteMetadataRemoved;
        NetworkPlayer.OnNetworkPlayerRegistered += OnNetworkPlayerRegistered;
        NetworkPlayer.OnNetworkRigCreated += OnNetworkRigCreated;
        LocalPlayer.OnApplyInitialMetadata += PublishLocalState;
        MultiplayerHooking.OnPlayerLeft += OnPlayerLeft;
        MultiplayerHooking.OnJoinedServer += OnJoinedServer;
        MultiplayerHooking.OnDisconnected += OnDisconnected;
        MultiplayerHooking.OnMainSceneInitialized += OnMainSceneInitialized;

        // Publishes right away in case a session is already active when the hooks are installed.
        PublishLocalState();
    }

    private static void OnRemoteMetadataChanged(PlayerID? playerId, string key, string value)
    {
        // Events for the local player and for keys other than the two above are ignored.
        if (playerId == null || playerId.IsMe || !IsOurMetadataKey(key))
            return;

        // The state is created even before the player's NetworkPlayer exists, so it is ready when
        // the rig appears.
        RemoteState state = GetOrCreateRemoteState(playerId.SmallID);
        if (key == MetadataKey)
        {
            // Anything other than a value that parses as true, such as "yes" or an empty string,
            // is treated as visible.
            state.Invisible = bool.TryParse(value, out bool invisible) && invisible;
        }
        else if (key == ItemHidingMetadataKey &&
            Enum.TryParse<ItemHidingMode>(value, out ItemHidingMode itemHiding) &&
            Enum.IsDefined(typeof(ItemHidingMode), itemHiding))
        {
            state.ItemHiding = itemHiding;
        }

        // A player without a NetworkPlayer yet keeps only the stored state; OnNetworkRigCreated or
        // Reconcile applies it later.
        if (NetworkPlayerManager.TryGetPlayer(playerId.SmallID, out NetworkPlayer? networkPlayer))
            ApplyRemote(networkPlayer!, state);
    }

    private static void OnRemoteMetadataRemoved(PlayerID? playerId, string key, string value)
    {
        if (playerId == null || playerId.IsMe || !IsOurMetadataKey(key))
            return;

        RemoteState state = GetOrCreateRemoteState(playerId.SmallID);
        // A removed key resets that field to the RemoteState default: visible, or held and
        // holstered hiding.
        if (key == MetadataKey)
            state.Invisible = false;
        else if (key == ItemHidingMetadataKey)
            state.ItemHiding = ItemHidingMode.HeldAndHolstered;

        if (NetworkPlayerManager.TryGetPlayer(playerId.SmallID, out NetworkPlayer? networkPlayer))
            ApplyRemote(networkPlayer!, state);
    }

    private static bool IsOurMetadataKey(string key)
    {
        return key == MetadataKey || key == ItemHidingMetadataKey;
    }

    private static RemoteState GetOrCreateRemoteState(byte smallId)
    {
        if (!_remoteStates.TryGetValue(smallId, out RemoteState? state))
        {
            state = new RemoteState();
            _remoteStates[smallId] = state;
        }
        return state;
    }

    private static void OnNetworkPlayerRegistered(NetworkPlayer player)
    {
        // IsOwner is true for the local player's own entity, and only remote players are ever
        // hidden.
        if (player?.PlayerID == null || player.NetworkEntity == null || player.NetworkEntity.IsOwner)
            return;

        // When the player has published nothing, any state stored from earlier metadata events is
        // left as it is.
        if (TryReadDesired(player, out RemoteState state))
        {
            _remoteStates[player.PlayerID.SmallID] = state;
            ApplyRemote(player, state);
        }
    }

    private static void OnNetworkRigCreated(NetworkPlayer player, RigManager rigManager)
    {
        if (player?.PlayerID == null || player.NetworkEntity == null || player.NetworkEntity.IsOwner)
            return;

        // New rig = renderers are fresh; re-hide so someone who comes into range
        // already invisible to us is hidden immediately.
        if (TryReadDesired(player, out RemoteState state))
        {
            _remoteStates[player.PlayerID.SmallID] = state;
            ApplyRemote(player, state);
        }
        else if (_remoteStates.TryGetValue(player.PlayerID.SmallID, out RemoteState? existing))
        {
            // Without readable metadata, this falls back to the state received earlier through
            // events.
            ApplyRemote(player, existing);
        }
    }

    private static void OnJoinedServer()
    {
        // Republishes on join so other players see a state chosen while offline.
        PublishLocalState();
    }

    private static void OnMainSceneInitialized()
    {
        // Loading a scene builds a new local rig, so the self hide has to be applied again.
        // Nothing needs doing while visible.
        if (!IsInvisible)
            return;

        PublishLocalState();
        ApplySelfVisibility();
    }

    private static void OnPlayerLeft(PlayerID? playerId)
    {
        if (playerId == null)
            return;

        // The visual-hide record is dropped without touching its renderers, while this player's
        // hidden props are re-enabled.
        _remoteStates.Remove(playerId.SmallID);
        _remoteVisualHides.Remove(playerId.SmallID);
        RestoreRemoteItemHidesForPlayer(playerId.SmallID);
    }

    private static void OnDisconnected()
    {
        // The same split applies to a whole session: visual records are cleared, while prop
        // renderers are re-enabled.
        _remoteStates.Clear();
        _remoteVisualHides.Clear();
        RestoreAllRemoteItemHides();
    }

    // Reads the player's published state. Returns false when the player has not
    // published the invisibility key; an unreadable value counts as "not invisible".
    private static bool TryReadDesired(NetworkPlayer player, out RemoteState state)
    {
        // The state starts at its defaults, so a false return still hands the caller a default
        // state.
        state = new RemoteState();
        NetworkMetadata? metadata = player.PlayerID?.Metadata?.Metadata;
        string? raw = metadata?.GetMetadata(MetadataKey);
        if (raw == null)
            return false;   // nothing published -> nothing to apply

        // The parse result is ignored: a failed parse leaves invisible as false.
        bool.TryParse(raw, out bool invisible);
        state.Invisible = invisible;

        string? itemRaw = metadata?.GetMetadata(ItemHidingMetadataKey);
        // A missing item key gives null, TryParse then fails, and the default mode is kept.
        if (Enum.TryParse<ItemHidingMode>(itemRaw, out ItemHidingMode itemHiding) &&
            Enum.IsDefined(typeof(ItemHidingMode), itemHiding))
        {
            state.ItemHiding = itemHiding;
        }

        return true;
    }

    private static void ApplyRemote(NetworkPlayer player, RemoteState state)
    {
        if (player?.PlayerID == null || state == null)
            return;

        // Three cases. If the player is visible, any hide is undone. If the player is invisible
        // and not ForceHide, renderers are disabled. If ForceHide is set, this class keeps no hide
        // of its own and re-enables what it disabled.
        if (!state.Invisible)
        {
            RestoreRemoteVisualHide(player);
        }
        else if (!player.ForceHide)
        {
            ApplyRemoteVisualHide(player);
        }
        else
        {
            RestoreRemoteVisualHide(player);
        }
    }

    private static void ApplyRemoteVisualHide(NetworkPlayer player)
    {
        try
        {
            // Without a rig or physics rig there is nothing to hide yet. The next rig-created
            // event or reconcile tries again.
            if (player?.PlayerID == null || player.HasRig == false) return;
            RigManager? rig = player.RigRefs?.RigManager;
            if (rig == null || rig.physicsRig == null) return;

            byte smallId = player.PlayerID.SmallID;
            int rigId = rig.GetInstanceID();
            // The same player with a new rig instance gets a fresh record. The old list is
            // discarded, since its renderers belonged to the previous rig.
            if (!_remoteVisualHides.TryGetValue(smallId, out RemoteVisualHide? hide) || hide.RigId != rigId)
            {
                hide = new RemoteVisualHide { RigId = rigId };
                _remoteVisualHides[smallId] = hide;
            }

            try
            {
                // The player's HeadUI is hidden as well and shown again in
                // RestoreRemoteVisualHide.
                if (player.HeadUI != null)
                    player.HeadUI.Visible = false;
            }
            catch
            {
                // UI is cosmetic; renderers are the real hide.
            }

            // Ids of renderers already recorded, so the calls made every reconcile never add the
            // same renderer twice.
            HashSet<int> remembered = new HashSet<int>();
            foreach (Renderer existing in hide.DisabledRenderers)
            {
                int rendererId = SafeInstanceId(existing);
                if (rendererId != int.MinValue)
                    remembered.Add(rendererId);
            }

            MarrowEntity? rigEntity = rig.physicsRig.marrowEntity;
            // Both the physics rig and the avatar are scanned. Avatar renderers are taken whatever
            // entity owns them.
            List<Component> roots = new List<Component>();
            roots.Add(rig.physicsRig);
            if (rig.avatar != null) roots.Add(rig.avatar);

            foreach (Component root in roots)
            {
                bool rootIsAvatar = rig.avatar != null && SafeInstanceId(root) == SafeInstanceId(rig.avatar);
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers that are already disabled are skipped and never recorded, so
                    // restoring never switches on anything that was off before the first hide.
                    // After that, later passes only touch renderers that something re-enabled.
                    if (renderer == null || !renderer.enabled) continue;
                    int rendererId = renderer.GetInstanceID();
                    // Under the physics rig, a renderer whose nearest MarrowEntity is some other
                    // entity, such as a prop placed inside the rig hierarchy, stays visible here.
                    // Props are handled by item hiding.
                    if (!rootIsAvatar && !IsRigOwnedComponent(renderer, rigEntity))
                        continue;

                    // Remember each renderer once so it can be restored later.
                    if (!remembered.Contains(rendererId))
                    {
                        hide.DisabledRenderers.Add(renderer);
                        remembered.Add(rendererId);
                    }
                    renderer.enabled = false;
                }
            }
        }
        catch (Exception ex)
        {
            if (!_visualHideWarningLogged)
            {
                _visualHideWarningLogged = true;
                Log?.Warning($"Remote visual hide failed (logged once): {ex.Message}");
            }
        }
    }

    private static void RestoreRemoteVisualHide(NetworkPlayer player)
    {
        if (player?.PlayerID == null)
            return;

        // There is nothing to restore unless this class recorded a hide. Remove also drops the
        // record, so the next hide starts clean.
        if (!_remoteVisualHides.Remove(player.PlayerID.SmallID, out RemoteVisualHide? hide))
            return;

        foreach (Renderer renderer in hide.DisabledRenderers)
        {
            try
            {
                if (renderer != null)
                    renderer.enabled = true;
            }
            catch
            {
                // Best effort: renderer may be gone after a rig change.
            }
        }

        try
        {
            // The HeadUI is shown again only when the player is neither culled nor force-hidden,
            // so restoring does not override those states.
            if (player.HeadUI != null && !player.IsCulled && !player.ForceHide)
                player.HeadUI.Visible = true;
        }
        catch
        {
            // UI is cosmetic; renderers are the real concern.
        }
    }

    private static void RestoreAllRemoteVisualHides()
    {
        try
        {
            // The list is copied so that changes to Players during restoring cannot break the
            // loop.
            foreach (NetworkPlayer player in new List<NetworkPlayer>(NetworkPlayer.Players))
                RestoreRemoteVisualHide(player);
        }
        catch
        {
            // Session may already be gone.
        }

        // Clears the records even for players no longer in Players, whose renderers are not
        // re-enabled here.
        _remoteVisualHides.Clear();
    }

    private static bool IsRigOwnedComponent(Component component, MarrowEntity? rigEntity)
    {
        // Missing inputs count as rig-owned, so such a renderer is hidden rather than skipped. A
        // renderer with no MarrowEntity above it, or whose nearest one is the rig's own entity, is
        // also rig-owned.
        if (component == null || rigEntity == null)
            return true;

        try
        {
            MarrowEntity? owningEntity = component.GetComponentInParent<MarrowEntity>();
            return owningEntity == null || SafeInstanceId(owningEntity) == SafeInstanceId(rigEntity);
        }
        catch
        {
            // A failure counts as owned too.
            return true;
        }
    }

    private static void Reconcile()
    {
        try
        {
            // Runs every ReconcileIntervalSeconds from OnUpdate. Re-applying here catches rigs and
            // renderers rebuilt since the last event.
            foreach (NetworkPlayer player in new List<NetworkPlayer>(NetworkPlayer.Players))
            {
                if (player == null || player.PlayerID == null || player.NetworkEntity == null || player.NetworkEntity.IsOwner)
                    continue;

                // Published metadata wins and refreshes the stored state. State stored from events
                // is used only when the key cannot be read.
                if (TryReadDesired(player, out RemoteState state))
                {
                    _remoteStates[player.PlayerID.SmallID] = state;
                    ApplyRemote(player, state);
                }
                else if (_remoteStates.TryGetValue(player.PlayerID.SmallID, out RemoteState? fallback))
                {
                    ApplyRemote(player, fallback);
                }
            }
        }
        catch (Exception ex)
        {
            if (!_reconcileWarningLogged)
            {
                _reconcileWarningLogged = true;
                Log?.Warning($"Reconcile failed (logged once): {ex}");
            }
        }

        // This pass only adds: it hides renderers that appeared since the last pass, for example
        // after an avatar change, without restoring first. ApplySelfVisibility is the path that
        // resets.
        if (IsInvisible && SelfView != SelfViewMode.FullBody)
            HideSelfRenderers(handsOnly: SelfView == SelfViewMode.HandsOnly);

        // Sits outside the try, so item hiding still runs when the player scan throws.
        ReconcileRemoteItemHides();
    }

    private static void CollectHeldProps(RigManager? rigManager, HashSet<ushort> target)
    {
        PhysicsRig? pr = rigManager?.physicsRig;
        if (pr == null) return;
        // Each hand's AttachedReceiver is cast to a Grip and looked up in GripExtender.Cache to
        // find the held network entity.
        AddHeldProp(pr.leftHand, target);
        AddHeldProp(pr.rightHand, target);
    }

    private static void AddHeldProp(Hand? hand, HashSet<ushort> target)
    {
        try
        {
            Grip? grip = hand?.AttachedReceiver?.TryCast<Grip>();
            if (grip != null && GripExtender.Cache.TryGet(grip, out NetworkEntity? entity))
                AddPropEntity(entity, target);
        }
        catch
        {
            // Empty hand or grip not synced; keep scanning.
        }
    }

    private static void CollectHolsteredProps(NetworkPlayer player, RigManager? rigManager, HashSet<ushort> target)
    {
        // Receivers come first from the entity's InventorySlotReceiverExtender. The rig hierarchy
        // is searched only when that gives none.
        List<InventorySlotReceiver> receivers = new List<InventorySlotReceiver>();
        try
        {
            InventorySlotReceiverExtender? extender = player?.NetworkEntity?.GetExtender<InventorySlotReceiverExtender>();
            if (extender?.Components != null)
                receivers.AddRange(extender.Components);
        }
        catch
        {
            // Extender may not be ready yet; the rig fallback below still works.
        }

        if (receivers.Count == 0)
        {
            try
            {
                if (rigManager != null)
                    receivers.AddRange(rigManager.GetComponentsInChildren<InventorySlotReceiver>(true));
            }
            catch
            {
                // Rig may be half-built; scan whatever was found.
            }
        }

        foreach (InventorySlotReceiver receiver in receivers)
        {
            try
            {
                // A slotted WeaponSlot maps to a network entity only if WeaponSlotExtender.Cache
                // knows it.
                WeaponSlot? slot = receiver?._slottedWeapon;
                if (slot != null && WeaponSlotExtender.Cache.TryGet(slot, out NetworkEntity? entity))
                    AddPropEntity(entity, target);
            }
            catch
            {
                // Empty slot or old receiver; keep scanning.
            }
        }
    }

    private static void AddPropEntity(NetworkEntity? entity, HashSet<ushort> target)
    {
        try
        {
            if (entity == null) return;
            // Unregistered entities are skipped, since their ids cannot be resolved through
            // RegisteredEntities later.
            if (!entity.IsRegistered) return;
            // Only props count; rigs and other entities are ignored.
            if (entity.GetExtender<NetworkProp>() != null)
                target.Add(entity.ID);
        }
        catch
        {
            // Disconnected extender collection; ignore.
        }
    }

    private static void ExpandCarriedProps(HashSet<ushort> target)
    {
        // The seeds are the held and holstered props. Expansion adds loaded magazines and props
        // attached to a seed in the transform hierarchy.
        if (target.Count == 0)
            return;

        // Include magazines loaded in a held prop. The mag is usually rooted on its
        // own prop star while the receiver body only carries the chamber.
        foreach (ushort seedId in new List<ushort>(target))
        {
            try
            {
                // The path runs from the seed's AmmoSocketExtender to the socket's _magazinePlug,
                // then to the magazine, then to its entity in MagazineExtender.Cache.
                NetworkEntity? seedEntity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(seedId);
                AmmoSocket? socket = seedEntity?.GetExtender<AmmoSocketExtender>()?.Component;
                Magazine? magazine = socket?._magazinePlug?.magazine;
                if (magazine != null && MagazineExtender.Cache.TryGet(magazine, out NetworkEntity? magEntity))
                    AddPropEntity(magEntity, target);
            }
            catch
            {
                // Not a weapon receiver or ammo state not ready.
            }
        }

        // Instance ids of the seed root transforms feed IsDescendantOfAny, and the transforms
        // themselves are kept for the reverse check.
        List<Transform> seedTransforms = new List<Transform>();
        HashSet<int> seedTransformIds = new HashSet<int>();

        // A new copy is taken, so the seeds now include the magazines added above.
        foreach (ushort id in new List<ushort>(target))
        {
            try
            {
                NetworkEntity? entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);
                MarrowEntity? marrowEntity = entity?.GetExtender<NetworkProp>()?.MarrowEntity;
                Transform? transform = marrowEntity?.transform;
                if (transform == null)
                    continue;

                seedTransforms.Add(transform);
                seedTransformIds.Add(transform.GetInstanceID());
            }
            catch
            {
                // Entity or transform disconnected; ignore.
            }
        }

        if (seedTransforms.Count == 0)
            return;

        // Scans every registered entity. Props found here do not become seeds themselves, so a
        // prop attached only to another attached prop is not picked up.
        foreach (NetworkEntity entity in new List<NetworkEntity>(NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values))
        {
            try
            {
                if (entity == null) continue;
                if (target.Contains(entity.ID)) continue;

                // Only props are carried along with a held or holstered prop.
                if (entity.GetExtender<NetworkProp>() == null)
                    continue;

                Transform? transform = entity.GetExtender<NetworkProp>()?.MarrowEntity?.transform;
                if (transform == null)
                    continue;

                // Works in both directions: a candidate under a seed, such as an attachment
                // parented to a held prop, or a seed under a candidate, where the held prop sits
                // inside a larger prop.
                bool attachedToSeed = IsDescendantOfAny(transform, seedTransformIds);
                bool seedAttachedToCandidate = false;
                if (!attachedToSeed)
                {
                    // A one-element set, so IsDescendantOfAny can test each seed against this
                    // single candidate.
                    HashSet<int> candidateIds = new HashSet<int>();
                    candidateIds.Add(transform.GetInstanceID());
                    foreach (Transform seedTransform in seedTransforms)
                    {
                        if (IsDescendantOfAny(seedTransform, candidateIds))
                        {
                            seedAttachedToCandidate = true;
                            break;
                        }
                    }
                }

                if (attachedToSeed || seedAttachedToCandidate)
                    target.Add(entity.ID);
            }
            catch
            {
                // Components disconnected mid-scan; ignore.
            }
        }
    }

    private static void ReconcileRemoteItemHides()
    {
        // Maps entity id to the small id of the invisible player the prop is hidden for. It is
        // rebuilt from scratch on every pass; if the scan throws partway, entries not yet
        // collected count as not desired and are restored below.
        Dictionary<ushort, byte> desiredHidden = new Dictionary<ushort, byte>();

        try
        {
            RigManager localRig = BoneLib.Player.RigManager;
            foreach (NetworkPlayer player in new List<NetworkPlayer>(NetworkPlayer.Players))
            {
                if (player == null || player.PlayerID == null || player.NetworkEntity == null || player.NetworkEntity.IsOwner)
                    continue;
                if (!player.HasRig)
                    continue;
                if (!_remoteStates.TryGetValue(player.PlayerID.SmallID, out RemoteState? state))
                    continue;
                // Visible players and players with hiding Off add nothing, so their earlier item
                // hides are restored below.
                if (!state.Invisible || state.ItemHiding == ItemHidingMode.Off)
                    continue;

                RigManager? rigManager = player.RigRefs?.RigManager;
                HashSet<ushort> props = new HashSet<ushort>();
                CollectHeldProps(rigManager, props);
                // Holstered items are added only in HeldAndHolstered mode. Held items are
                // collected in every mode except Off.
                if (state.ItemHiding == ItemHidingMode.HeldAndHolstered)
                    CollectHolsteredProps(player, rigManager, props);
                ExpandCarriedProps(props);

                // When two invisible players list the same prop, the one later in Players is
                // recorded as its owner.
                foreach (ushort entityId in props)
                {
                    NetworkEntity? propEntity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entityId);
                    if (propEntity == null) continue;
                    // Never hide a prop the local player is holding.
                    if (IsHeldByLocalPlayer(propEntity, localRig))
                        continue;
                    desiredHidden[entityId] = player.PlayerID.SmallID;
                }
            }
        }
        catch (Exception ex)
        {
            if (!_itemWarningLogged)
            {
                _itemWarningLogged = true;
                Log?.Warning($"Remote item scan failed (logged once): {ex.Message}");
            }
        }

        // Restore anything we hid that is no longer desired (put away, dropped,
        // state turned off, owner changed, or we now hold it ourselves).
        foreach (ushort entityId in new List<ushort>(_remoteItemHides.Keys))
        {
            // A prop is also restored when its owner changed, and the loop after this one hides it
            // again under the new owner. For example, prop 12 hidden for player 3 and now carried
            // by invisible player 5 is restored, then hidden for 5.
            if (!desiredHidden.TryGetValue(entityId, out byte owner) ||
                _remoteItemHides[entityId].SmallId != owner)
            {
                RestoreRemoteItemHide(entityId);
            }
        }

        // Applied on every pass, including to props already hidden, so renderers something
        // re-enabled are switched off again.
        foreach (KeyValuePair<ushort, byte> pair in desiredHidden)
            ApplyRemoteItemHide(pair.Key, pair.Value);
    }

    private static bool IsHeldByLocalPlayer(NetworkEntity entity, RigManager? localRig)
    {
        if (entity == null || localRig == null) return false;
        try
        {
            // Uses the prop's GripExtender. A missing extender or an exception counts as not held.
            return entity.GetExtender<GripExtender>()?.IsHeldBy(localRig) == true;
        }
        catch
        {
            return false;
        }
    }

    private static void ApplyRemoteItemHide(ushort entityId, byte smallId)
    {
        try
        {
            NetworkEntity? entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entityId);
            MarrowEntity? marrowEntity = entity?.GetExtender<NetworkProp>()?.MarrowEntity;
            if (marrowEntity == null)
                return;

            // An existing record is reused, so renderers remembered in earlier passes stay
            // restorable.
            if (!_remoteItemHides.TryGetValue(entityId, out RemoteItemHide? hide))
            {
                hide = new RemoteItemHide();
                _remoteItemHides[entityId] = hide;
            }
            // The owner is overwritten on each pass and later used by
            // RestoreRemoteItemHidesForPlayer.
            hide.SmallId = smallId;

            HashSet<int> remembered = new HashSet<int>();
            foreach (Renderer existing in hide.DisabledRenderers)
            {
                int rendererId = SafeInstanceId(existing);
                if (rendererId != int.MinValue)
                    remembered.Add(rendererId);
            }

            // As with rigs, only renderers that are enabled now get recorded and disabled.
            foreach (Renderer renderer in marrowEntity.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled)
                    continue;

                int rendererId = renderer.GetInstanceID();
                if (!remembered.Contains(rendererId))
                {
                    hide.DisabledRenderers.Add(renderer);
                    remembered.Add(rendererId);
                }
                renderer.enabled = false;
            }
        }
        catch
        {
            // Prop despawned between scan and apply; skip this tick.
        }
    }

    private static void RestoreRemoteItemHide(ushort entityId)
    {
        if (!_remoteItemHides.Remove(entityId, out RemoteItemHide? hide))
            return;

        foreach (Renderer renderer in hide.DisabledRenderers)
        {
            try
            {
                if (renderer != null)
                    renderer.enabled = true;
            }
            catch
            {
                // Renderer gone after map change.
            }
        }
    }

    private static void RestoreRemoteItemHidesForPlayer(byte smallId)
    {
        foreach (ushort entityId in new List<ushort>(_remoteItemHides.Keys))
        {
            // Only props hidden for that player are restored. Props hidden for other invisible
            // players keep their hide.
            if (_remoteItemHides[entityId].SmallId == smallId)
                RestoreRemoteItemHide(entityId);
        }
    }

    private static void RestoreAllRemoteItemHides()
    {
        foreach (ushort entityId in new List<ushort>(_remoteItemHides.Keys))
            RestoreRemoteItemHide(entityId);
    }

    private static void ApplySelfVisibility()
    {
        // Restoring first means a mode change starts from a fully shown body. For example,
        // switching from HandsOnly to Hidden un-swaps and re-enables everything, then hides the
        // hands too; FullBody or a visible state leaves everything restored.
        RestoreSelfRenderers();
        if (IsInvisible && SelfView != SelfViewMode.FullBody)
            HideSelfRenderers(handsOnly: SelfView == SelfViewMode.HandsOnly);
    }

    private static void HideSelfRenderers(bool handsOnly = false)
    {
        try
        {
            // BoneLib's local rig, which is null when no rig exists yet; in that case the method
            // does nothing.
            RigManager rm = BoneLib.Player.RigManager;
            if (rm == null) return;

            List<Component> roots = new List<Component>();
            if (rm.physicsRig != null)
                roots.Add(rm.physicsRig);
            if (rm.avatar != null)
                roots.Add(rm.avatar);

            HashSet<int>? handRendererIds = null;
            // Mesh swaps run before the hide loop, so renderers given a hand-only mesh land in
            // handRendererIds and are skipped below.
            if (handsOnly)
            {
                HashSet<int> handRootIds = CollectHandRootIds(rm);
                handRendererIds = CollectHandRendererIds(rm, roots, handRootIds);
                ApplyHandOnlyMeshSwaps(roots, handRootIds, handRendererIds);
            }

            foreach (Component root in roots)
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null || !renderer.enabled)
                        continue;

                    int rendererId = renderer.GetInstanceID();
                    if (handRendererIds != null && handRendererIds.Contains(rendererId))
                        continue;

                    // A linear search by instance id keeps the list free of duplicates across the
                    // repeated reconcile passes.
                    bool alreadyTracked = false;
                    foreach (Renderer tracked in _hiddenSelfRenderers)
                    {
                        if (tracked != null && tracked.GetInstanceID() == rendererId)
                        {
                            alreadyTracked = true;
                            break;
                        }
                    }
                    if (!alreadyTracked)
                        _hiddenSelfRenderers.Add(renderer);
                    renderer.enabled = false;
                }
            }

            if (handsOnly)
                LogHandsOnlyResult(rm, handRendererIds?.Count ?? 0);
        }
        catch (Exception ex)
        {
            Log?.Warning($"HideSelf failed: {ex.Message}");
        }
    }

    private static HashSet<int> CollectHandRendererIds(RigManager rigManager, List<Component> roots, HashSet<int> handRootIds)
    {
        // A renderer is a hand renderer if its own transform sits under a hand root, or if a
        // skinned renderer passes IsHandOnlySkinnedRenderer.
        HashSet<int> handRendererIds = new HashSet<int>();

        foreach (Component root in roots)
        {
            if (root == null)
                continue;

            try
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null && IsDescendantOfAny(renderer.transform, handRootIds))
                        handRendererIds.Add(renderer.GetInstanceID());
                }
            }
            catch
            {
                // Avatar/rig may be half-built while switching maps.
            }

            try
            {
                foreach (SkinnedMeshRenderer skinnedRenderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skinnedRenderer != null && IsHandOnlySkinnedRenderer(skinnedRenderer, handRootIds))
                        handRendererIds.Add(skinnedRenderer.GetInstanceID());
                }
            }
            catch
            {
                // Bone traversal can fail if the avatar was torn down mid-scan.
            }
        }

        return handRendererIds;
    }

    // Swaps full-body skinned meshes for a copy that only keeps hand-weighted
    // triangles, so those renderers can stay visible in Hands Only mode.
    private static void ApplyHandOnlyMeshSwaps(List<Component> roots, HashSet<int> handRootIds, HashSet<int> handRendererIds)
    {
        // A renderer reached from both roots is processed only once.
        HashSet<int> visitedRendererIds = new HashSet<int>();

        foreach (Component root in roots)
        {
            if (root == null)
                continue;

            try
            {
                foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (renderer == null)
                        continue;

                    int rendererId;
                    try
                    {
                        rendererId = renderer.GetInstanceID();
                    }
                    catch
                    {
                        continue;
                    }

                    // Renderers already treated as hand renderers keep their mesh and stay
                    // visible.
                    if (!visitedRendererIds.Add(rendererId) || handRendererIds.Contains(rendererId))
                        continue;

                    try
                    {
                        // Disabled renderers are left alone, including body renderers hidden by an
                        // earlier pass.
                        if (!renderer.enabled)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }

                    HandMeshSwap? swap = null;
                    foreach (HandMeshSwap existing in _handMeshSwaps)
                    {
                        if (existing.RendererId == rendererId)
                        {
                            swap = existing;
                            break;
                        }
                    }

                    Mesh? currentMesh = null;
                    try
                    {
                        currentMesh = renderer.sharedMesh;
                    }
                    catch
                    {
                        // Treated as no mesh below.
                    }

                    if (currentMesh == null)
                        continue;

                    Mesh? sourceMesh = currentMesh;
                    // With an existing record, the current mesh decides the case: still the hand
                    // copy means keep it, back on the recorded original means filter that original
                    // again, and anything else means the record is stale.
                    if (swap != null)
                    {
                        int currentMeshId = SafeInstanceId(currentMesh);
                        int handMeshId = SafeInstanceId(swap.HandMesh);
                        int originalMeshId = SafeInstanceId(swap.OriginalMesh);

                        // Still showing our filtered mesh; keep it visible.
                        if (currentMeshId != int.MinValue && currentMeshId == handMeshId)
                        {
                            handRendererIds.Add(rendererId);
                            continue;
                        }

                        if (currentMeshId != int.MinValue && currentMeshId == originalMeshId)
                        {
                            sourceMesh = swap.OriginalMesh;
                        }
                        else
                        {
                            // The avatar assigned a different mesh; drop the stale record.
                            _handMeshSwaps.Remove(swap);
                            swap = null;
                            sourceMesh = currentMesh;
                        }
                    }

                    // On failure the renderer keeps its mesh and is not added to handRendererIds,
                    // so the hide loop disables it.
                    if (!TryGetOrCreateHandOnlyMesh(renderer, sourceMesh!, handRootIds, out Mesh? handMesh) || handMesh == null)
                        continue;

                    try
                    {
                        renderer.sharedMesh = handMesh;
                    }
                    catch
                    {
                        continue;
                    }

                    if (swap == null)
                    {
                        swap = new HandMeshSwap { RendererId = rendererId };
                        _handMeshSwaps.Add(swap);
                    }
                    swap.Renderer = renderer;
                    swap.OriginalMesh = sourceMesh;
                    swap.HandMesh = handMesh;
                    handRendererIds.Add(rendererId);
                }
            }
            catch
            {
                // Avatar may be torn down mid-scan.
            }
        }
    }

    private static bool TryGetOrCreateHandOnlyMesh(SkinnedMeshRenderer renderer, Mesh originalMesh, HashSet<int> handRootIds, out Mesh? handMesh)
    {
        handMesh = null;
        if (renderer == null || originalMesh == null)
            return false;

        // handBoneFlags[i] says whether bone i of this renderer is a hand bone, matching the bone
        // indices stored in each BoneWeight. handBoneIndices lists the true positions for the
        // cache key.
        List<bool> handBoneFlags = new List<bool>();
        List<int> handBoneIndices = new List<int>();
        try
        {
            Il2CppReferenceArray<Transform> bones = renderer.bones;
            if (bones == null)
                return false;

            foreach (Transform bone in bones)
            {
                bool isHandBone = bone != null && IsHandBone(bone, handRootIds);
                if (isHandBone)
                    handBoneIndices.Add(handBoneFlags.Count);
                handBoneFlags.Add(isHandBone);
            }
        }
        catch
        {
            return false;
        }

        // No hand bones means nothing to keep. This case is not recorded as a failure, because no
        // key exists yet.
        if (handBoneIndices.Count == 0)
            return false;

        // For example, a mesh with instance id 42 and hand bones at positions 3, 4 and 7 gives
        // "42:3,4,7". Another renderer with the same mesh and layout reuses that copy.
        string key = SafeInstanceId(originalMesh) + ":" + string.Join(",", handBoneIndices);
        if (_handMeshCache.TryGetValue(key, out handMesh))
            return handMesh != null;
        if (_handMeshFailures.Contains(key))
            return false;

        Mesh? clonedMesh = null;
        try
        {
            // The copy is the only mesh edited; the shared original stays as it is.
            clonedMesh = UnityEngine.Object.Instantiate(originalMesh);
            if (clonedMesh == null)
            {
                _handMeshFailures.Add(key);
                return false;
            }

            clonedMesh.name = originalMesh.name + "_InvisibleTouch_HandsOnly";
            Il2CppStructArray<BoneWeight>? weights = clonedMesh.boneWeights;
            if (weights == null || weights.Length == 0)
            {
                UnityEngine.Object.Destroy(clonedMesh);
                _handMeshFailures.Add(key);
                return false;
            }

            // A vertex counts as hand when at least half its skin weight goes to hand bones. For
            // example, 0.3 and 0.3 on two hand bones plus 0.4 on a forearm bone sum to 0.6, so it
            // is kept; 0.4 on a hand bone and 0.6 on a forearm bone is not.
            bool[] vertexIsHand = new bool[weights.Length];
            int handVertexCount = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                BoneWeight weight = weights[i];
                float handInfluence =
                    HandBoneWeight(weight.boneIndex0, weight.weight0, handBoneFlags) +
                    HandBoneWeight(weight.boneIndex1, weight.weight1, handBoneFlags) +
                    HandBoneWeight(weight.boneIndex2, weight.weight2, handBoneFlags) +
                    HandBoneWeight(weight.boneIndex3, weight.weight3, handBoneFlags);

                if (handInfluence >= 0.5f)
                {
                    vertexIsHand[i] = true;
                    handVertexCount++;
                }
            }

            if (handVertexCount == 0)
            {
                UnityEngine.Object.Destroy(clonedMesh);
                _handMeshFailures.Add(key);
                return false;
            }

            int keptTriangles = 0;
            int subMeshCount = clonedMesh.subMeshCount;
            for (int subMesh = 0; subMesh < subMeshCount; subMesh++)
            {
                var oldTriangles = new Il2CppSystem.Collections.Generic.List<int>();
                clonedMesh.GetTriangles(oldTriangles, subMesh);
                var newTriangles = new Il2CppSystem.Collections.Generic.List<int>();
                // The condition i + 2 < Count skips a trailing incomplete triangle.
                for (int i = 0; i + 2 < oldTriangles.Count; i += 3)
                {
                    int a = oldTriangles[i];
                    int b = oldTriangles[i + 1];
                    int c = oldTriangles[i + 2];
                    // A triangle survives only if all three corners are hand vertices, so faces
                    // across the wrist seam with one forearm corner are dropped. Only index lists
                    // change; the vertices stay in the mesh unused.
                    if (IsHandVertex(a, vertexIsHand) && IsHandVertex(b, vertexIsHand) && IsHandVertex(c, vertexIsHand))
                    {
                        newTriangles.Add(a);
                        newTriangles.Add(b);
                        newTriangles.Add(c);
                        // Counts indices, not triangles; the total is only compared with zero.
                        keptTriangles += 3;
                    }
                }
                clonedMesh.SetTriangles(newTriangles, subMesh);
            }

            if (keptTriangles == 0)
            {
                UnityEngine.Object.Destroy(clonedMesh);
                _handMeshFailures.Add(key);
                return false;
            }

            // The key is recorded as a success, so later passes reuse this copy and never filter
            // the mesh again.
            _handMeshCache[key] = clonedMesh;
            handMesh = clonedMesh;
            return true;
        }
        catch (Exception ex)
        {
            if (clonedMesh != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(clonedMesh);
                }
                catch
                {
                    // Object may already be gone during map teardown.
                }
            }
            // The key is marked failed, so the same mesh and bone layout is not tried again until
            // DestroyCachedHandMeshes clears the failures.
            _handMeshFailures.Add(key);
            if (!_handMeshWarningLogged)
            {
                _handMeshWarningLogged = true;
                Log?.Warning($"Self View Hands Only mesh filtering failed (logged once): {ex.Message}");
            }
            return false;
        }
    }

    private static int SafeInstanceId(UnityEngine.Object? obj)
    {
        // int.MinValue is the sentinel for null or a failing call. Callers check for it before
        // matching ids, because two failures would otherwise compare equal.
        if (obj == null)
            return int.MinValue;

        try
        {
            return obj.GetInstanceID();
        }
        catch
        {
            return int.MinValue;
        }
    }

    private static HashSet<int> CollectHandRootIds(RigManager rigManager)
    {
        // Gathers hand root ids from four independent sources: physics hands, avatar wrist, carpal
        // and art transforms, ArtRig, and HandPoseAnimator. Each source has its own try, so one
        // failing source does not block the rest.
        HashSet<int> rootIds = new HashSet<int>();
        try
        {
            PhysicsRig? pr = rigManager.physicsRig;
            if (pr != null)
            {
                AddPhysicsHandRoots(rootIds, pr.leftHand);
                AddPhysicsHandRoots(rootIds, pr.rightHand);
            }
        }
        catch
        {
            // Physics rig may be missing; the avatar and art rig below still add roots.
        }

        try
        {
            Avatar? avatar = rigManager.avatar;
            if (avatar != null)
            {
                AddHandRoot(rootIds, avatar.wristLf);
                AddHandRoot(rootIds, avatar.wristRt);
                AddHandRoot(rootIds, avatar.carpalLf);
                AddHandRoot(rootIds, avatar.carpalRt);
                try
                {
                    Avatar.ArtTransforms? art = avatar.artTransforms;
                    if (art != null)
                    {
                        AddHandRoot(rootIds, art.leftHand);
                        AddHandRoot(rootIds, art.rightHand);
                    }
                }
                catch
                {
                    // Old avatars may stub artTransforms; wrist/carpal is enough.
                }
            }
        }
        catch
        {
            // Avatar may be missing during map splash state.
        }

        try
        {
            ArtRig? artRig = rigManager.GetComponentInChildren<ArtRig>(true);
            if (artRig != null)
            {
                AddHandRoot(rootIds, artRig.artHandLf);
                AddHandRoot(rootIds, artRig.artHandRt);
                AddHandRoot(rootIds, artRig.artWristLf);
                AddHandRoot(rootIds, artRig.artWristRt);
                AddHandRoot(rootIds, artRig.artCarpalLf);
                AddHandRoot(rootIds, artRig.artCarpalRt);
            }
        }
        catch
        {
            // Some avatars may not expose ArtRig; physics + Avatar usually cover main rigs.
        }

        try
        {
            foreach (HandPoseAnimator animator in rigManager.GetComponentsInChildren<HandPoseAnimator>(true))
            {
                if (animator == null)
                    continue;
                AddHandRoot(rootIds, animator.transform);
                try
                {
                    AddHandRoot(rootIds, animator.hand2Art);
                }
                catch
                {
                    // Optional skeleton link.
                }
                try
                {
                    AddHandRoot(rootIds, animator.handle);
                }
                catch
                {
                    // Optional handle root.
                }
            }
        }
        catch
        {
            // Not all rigs embed HandPoseAnimator.
        }

        return rootIds;
    }

    private static void AddPhysicsHandRoots(HashSet<int> rootIds, Hand? hand)
    {
        if (hand == null)
            return;
        // Adds the hand's own transform, its physHand and its Skeleton, each guarded separately.
        AddHandRoot(rootIds, hand.transform);
        try
        {
            AddHandRoot(rootIds, hand.physHand?.transform);
        }
        catch
        {
            // physHand can be unresolved if the rig is mid-teardown.
        }
        try
        {
            AddHandRoot(rootIds, hand.Skeleton?.transform);
        }
        catch
        {
            // Skeleton is optional on some locomotion profiles.
        }
    }

    private static void AddHandRoot(HashSet<int> rootIds, Transform? transform)
    {
        if (transform != null)
            rootIds.Add(transform.GetInstanceID());
    }

    private static bool IsDescendantOfAny(Transform? transform, HashSet<int> rootIds)
    {
        // Walks from the transform itself up through its parents, so a root counts as its own
        // descendant. A null transform or an empty set gives false.
        if (transform == null || rootIds == null || rootIds.Count == 0)
            return false;

        for (Transform? cur = transform; cur != null; cur = cur.parent)
        {
            if (rootIds.Contains(cur.GetInstanceID()))
                return true;
        }
        return false;
    }

    private static bool IsHandOnlySkinnedRenderer(SkinnedMeshRenderer renderer, HashSet<int> handRootIds)
    {
        // Three tests in order: placement under a hand root, then the object name, then the makeup
        // of the bone list.
        if (IsDescendantOfAny(renderer.transform, handRootIds))
            return true;

        try
        {
            string? objectName = renderer.gameObject?.name;
            if (!string.IsNullOrEmpty(objectName))
            {
                // The name test is case-insensitive. For example, "LeftGlove" passes, while
                // "FullBody_Hands" fails because "full" and "body" veto it.
                string lowerName = objectName!.ToLowerInvariant();
                bool nameSuggestsHand =
                    lowerName.Contains("hand") ||
                    lowerName.Contains("glove") ||
                    lowerName.Contains("finger");
                bool nameSuggestsBody =
                    lowerName.Contains("body") ||
                    lowerName.Contains("avatar") ||
                    lowerName.Contains("full");
                if (nameSuggestsHand && !nameSuggestsBody)
                    return true;
            }
        }
        catch
        {
            // Name lookups can fail while avatars are loading.
        }

        try
        {
            Il2CppReferenceArray<Transform> bones = renderer.bones;
            if (bones == null)
                return false;

            Transform? rootBone = null;
            int rootBoneId = int.MinValue;
            try
            {
                rootBone = renderer.rootBone;
                if (rootBone != null)
                    rootBoneId = rootBone.GetInstanceID();
            }
            catch
            {
                // rootBone can be null for simple cloth/body segments.
            }

            // The root bone is left out of both counts, so a body root carrying hand children is
            // judged only on its children.
            int nonRootCount = 0;
            int handBoneCount = 0;
            foreach (Transform bone in bones)
            {
                if (bone == null)
                    continue;
                if (bone.GetInstanceID() == rootBoneId)
                    continue;

                nonRootCount++;
                if (IsHandBone(bone, handRootIds))
                    handBoneCount++;
            }

            // Gloves / hand meshes often list hand bones on a clean non-root skeleton.
            // Clothes, body, and prop skins usually mix torso or prop bones with hands.
            if (nonRootCount == 0)
                return rootBone != null && IsHandBone(rootBone, handRootIds);
            if (handBoneCount == 0)
                return false;

            // Any hand bones with no others return true. For example, 10 non-root bones with 8
            // hand bones leave 2 mixed: 8 ≥ 4, 2 ≤ 3 and 0.8 ≥ 0.75, so the result is true. 9
            // bones with 6 hand bones leave 3 mixed and a ratio of 0.67, so the result is false.
            int mixedCount = nonRootCount - handBoneCount;
            return mixedCount == 0 ||
                (handBoneCount >= 4 && mixedCount <= 3 && (float)handBoneCount / nonRootCount >= 0.75f);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsHandBone(Transform bone, HashSet<int> handRootIds)
    {
        if (bone == null)
            return false;
        // A hierarchy match is checked first. Otherwise the lower-cased name is searched for any
        // of the fragments anywhere, so "Hand_L" and "LeftWrist" both match.
        if (IsDescendantOfAny(bone, handRootIds))
            return true;

        string name = bone.name;
        if (string.IsNullOrEmpty(name))
            return false;

        string lowerName = name.ToLowerInvariant();
        return lowerName.Contains("hand") ||
            lowerName.Contains("finger") ||
            lowerName.Contains("thumb") ||
            lowerName.Contains("index") ||
            lowerName.Contains("middle") ||
            lowerName.Contains("ring") ||
            lowerName.Contains("pinky") ||
            lowerName.Contains("little") ||
            lowerName.Contains("palm") ||
            lowerName.Contains("digit") ||
            lowerName.Contains("wrist") ||
            lowerName.Contains("carpal") ||
            lowerName.Contains("metacarpal");
    }

    private static void LogHandsOnlyResult(RigManager rigManager, int preservedRendererCount)
    {
        int rigId = rigManager != null ? rigManager.GetInstanceID() : 0;
        int avatarId = 0;
        try
        {
            if (rigManager?.avatar != null)
                avatarId = rigManager.avatar.GetInstanceID();
        }
        catch
        {
            // Avatar may be momentarily null during respawn.
        }

        // Called on every hands-only hide, reconciles included. Logging only when the rig, avatar
        // or kept count changes avoids repeating the same line twice a second; the signature looks
        // like "rigId:avatarId:3".
        string signature = $"{rigId}:{avatarId}:{preservedRendererCount}";
        if (signature == _lastHandsOnlyLogSignature)
            return;
        _lastHandsOnlyLogSignature = signature;

        if (preservedRendererCount > 0)
        {
            Log?.Msg($"Self View Hands Only: keeping {preservedRendererCount} hand renderer(s) visible.");
        }
        else
        {
            Log?.Warning("Self View Hands Only: no usable hand renderers or hand-weighted mesh geometry were found on this avatar, so the local body is fully hidden.");
        }
    }

    private static float HandBoneWeight(int boneIndex, float weight, List<bool> handBoneFlags)
    {
        // Negative or out-of-range bone indices add nothing instead of throwing.
        if (boneIndex < 0 || boneIndex >= handBoneFlags.Count || !handBoneFlags[boneIndex])
            return 0f;
        return weight;
    }

    private static bool IsHandVertex(int vertexIndex, bool[] vertexIsHand)
    {
        // Out-of-range vertex indices count as non-hand, which drops their triangle.
        return vertexIndex >= 0 && vertexIndex < vertexIsHand.Length && vertexIsHand[vertexIndex];
    }

    private static void RestoreHandMeshSwaps()
    {
        foreach (HandMeshSwap swap in _handMeshSwaps)
        {
            try
            {
                if (swap.Renderer == null || swap.OriginalMesh == null || swap.HandMesh == null)
                    continue;

                // Only restore if the renderer still points at the hand mesh we put there.
                if (SafeInstanceId(swap.Renderer.sharedMesh) == SafeInstanceId(swap.HandMesh))
                    swap.Renderer.sharedMesh = swap.OriginalMesh;
            }
            catch
            {
                // Avatar may have been rebuilt (new skinned renderers / meshes).
            }
        }

        // The list is emptied even for entries that could not be restored.
        _handMeshSwaps.Clear();
    }

    private static void DestroyCachedHandMeshes()
    {
        foreach (Mesh cached in _handMeshCache.Values)
        {
            try
            {
                if (cached != null)
                    UnityEngine.Object.Destroy(cached);
            }
            catch
            {
                // Mesh may already be destroyed during map teardown.
            }
        }

        _handMeshCache.Clear();
        // Failures are cleared too, so a later hands-only pass tries meshes that failed before.
        _handMeshFailures.Clear();
    }

    private static void RestoreSelfRenderers()
    {
        // Meshes are swapped back before renderers are re-enabled, so body renderers come back
        // with their full meshes.
        RestoreHandMeshSwaps();
        foreach (Renderer renderer in _hiddenSelfRenderers)
        {
            try
            {
                if (renderer != null)
                    renderer.enabled = true;
            }
            catch
            {
                // Ignore renderers that were destroyed while hidden.
            }
        }
        _hiddenSelfRenderers.Clear();
    }

    private static void PlayToggleHaptics(bool invisible, bool fromController)
    {
        if (!HapticsEnabled)
            return;

        // For example, OneOnTwoOff gives one pulse when going invisible and two when going
        // visible, and TwoOnOneOff does the reverse. Unlisted values behave like OneOnTwoOff.
        int pulseCount = HapticPattern switch
        {
            HapticPattern.OneOnTwoOff => invisible ? 1 : 2,
            HapticPattern.TwoOnOneOff => invisible ? 2 : 1,
            HapticPattern.SinglePulse => 1,
            HapticPattern.DoublePulse => 2,
            _ => invisible ? 1 : 2
        };

        // Non-controller toggles wait 0.15 s before the first pulse, while controller toggles
        // pulse at once.
        float delay = fromController ? 0f : 0.15f;
        foreach (BaseController controller in GetHapticControllers(fromController))
            PlayHapticPulses(controller, pulseCount, delay);
    }

    private static List<BaseController> GetHapticControllers(bool fromController)
    {
        List<BaseController> controllers = new List<BaseController>();
        try
        {
            // A fixed target returns its hand or hands directly. If a controller is null the list
            // may be empty and no pulse plays; only an exception falls through to the cases below.
            switch (HapticTarget)
            {
                case HapticTarget.Left:
                    AddHapticController(controllers, BoneLib.Player.LeftController);
                    return controllers;

                case HapticTarget.Right:
                    AddHapticController(controllers, BoneLib.Player.RightController);
                    return controllers;

                case HapticTarget.Both:
                    AddHapticController(controllers, BoneLib.Player.LeftController);
                    AddHapticController(controllers, BoneLib.Player.RightController);
                    return controllers;
            }
        }
        catch
        {
            // Controllers might be unavailable during scene transition.
        }

        // In Auto, a controller toggle pulses the binding's hand. If that hand is unavailable, or
        // the toggle came from elsewhere, both hands are used.
        if (fromController && Binding != ControllerBinding.Disabled)
        {
            try
            {
                AddHapticController(controllers, Binding == ControllerBinding.LeftStickClick ? BoneLib.Player.LeftController : BoneLib.Player.RightController);
            }
            catch
            {
                // Controllers might be unavailable during scene transition.
            }

            if (controllers.Count > 0)
                return controllers;
        }

        // Menu/default toggles feel better as a centered two-hand acknowledgement.
        try
        {
            AddHapticController(controllers, BoneLib.Player.LeftController);
        }
        catch
        {
        }

        try
        {
            AddHapticController(controllers, BoneLib.Player.RightController);
        }
        catch
        {
        }

        return controllers;
    }

    private static void AddHapticController(List<BaseController> controllers, BaseController? controller)
    {
        if (controller == null)
            return;

        // Duplicates are found by instance id, so the same controller is never added twice.
        int id = controller.GetInstanceID();
        foreach (BaseController existing in controllers)
        {
            if (existing != null && existing.GetInstanceID() == id)
                return;
        }

        controllers.Add(controller);
    }
    private static void PlayHapticPulses(BaseController? controller, int pulses, float initialDelay)
    {
        if (controller == null || pulses <= 0)
            return;

        try
        {
            // These defaults apply when the haptor is missing or reports values that are not
            // positive.
            float duration = 0.08f;
            float frequency = 120f;
            float amplitude = 0.8f;

            Haptor? currentHaptor = null;
            try
            {
                currentHaptor = controller.haptor;
            }
            catch
            {
                // We'll use Controller.HapticAction as a safe fallback.
            }

            if (currentHaptor != null)
            {
                try
                {
                    // Each positive haptor value replaces its default after clamping; for example,
                    // a duration of 0.5 becomes 0.2.
                    if (currentHaptor.hap_tap_duration > 0f)
                        duration = Mathf.Clamp(currentHaptor.hap_tap_duration, 0.03f, 0.2f);
                    if (currentHaptor.hap_tap_frequency > 0f)
                        frequency = Mathf.Clamp(currentHaptor.hap_tap_frequency, 20f, 320f);
                    if (currentHaptor.hap_tap_amplitude > 0f)
                        amplitude = Mathf.Clamp(currentHaptor.hap_tap_amplitude, 0.1f, 1f);
                }
                catch
                {
                    // Keep the default haptic settings.
                }
            }

            // Apply "Haptic strength." This scales amplitude only, so the pulse
            // PATTERN (counts, timing) stays exactly as chosen.
            amplitude = Mathf.Clamp(amplitude * HapticStrength, 0.05f, 1f);

            // For example, amplitude 0.8 at strength 2 gives 1.6, clamped to 1; at strength 0.25
            // it gives 0.2.
            for (int i = 0; i < pulses; i++)
            {
                // Each pulse takes duration plus HapticPulseGapSeconds. With the 0.08 s default,
                // two pulses start at initialDelay and initialDelay + 0.17, which is 0.15 and 0.32
                // for a menu toggle.
                float delay = initialDelay + i * (duration + HapticPulseGapSeconds);
                if (currentHaptor != null)
                    currentHaptor.SENDHAPTIC(delay, duration, frequency, amplitude);
                else
                    controller.HapticAction(delay, duration, frequency, amplitude);
            }
        }
        catch (Exception ex)
        {
            if (!_hapticsWarningLogged)
            {
                _hapticsWarningLogged = true;
                Log?.Warning($"Controller haptics failed (logged once): {ex.Message}");
            }
        }
    }

    internal static void Shutdown()
    {
        // Self renderers are restored before the cached meshes are destroyed, so no renderer still
        // uses a destroyed hand-only copy.
        RestoreSelfRenderers();
        RestoreAllRemoteVisualHides();
        RestoreAllRemoteItemHides();
        DestroyCachedHandMeshes();
    }

    internal static void OnUpdate()
    {
        // Input is polled every frame so a press is never missed, while the heavier Reconcile runs
        // only every ReconcileIntervalSeconds of real time.
        PollControllerInput();

        float now = Time.realtimeSinceStartup;
        if (now >= _nextReconcileTime)
        {
            // The next time is set before Reconcile runs, so the interval holds even when
            // Reconcile logs a failure.
            _nextReconcileTime = now + ReconcileIntervalSeconds;
            Reconcile();
        }
    }

    private static void PollControllerInput()
    {
        bool pressed = IsBindingPressed();
        // Only the press edge toggles, so holding the stick down gives one toggle, not one per
        // frame.
        if (pressed && !_previousBindingPressed)
            ToggleFromController();

        _previousBindingPressed = pressed;
    }

    private static bool IsBindingPressed()
    {
        if (Binding == ControllerBinding.Disabled)
            return false;

        BaseController? controller = null;
        try
        {
            // Any binding other than LeftStickClick reads the right controller; Disabled has
            // already returned.
            controller = Binding == ControllerBinding.LeftStickClick
                ? BoneLib.Player.LeftController
                : BoneLib.Player.RightController;
        }
        catch
        {
            return false;
        }

        if (controller == null) return false;

        try
        {
            // A missing controller or an exception counts as not pressed, so scene transitions
            // never throw from OnUpdate.
            return controller.GetThumbStick();
        }
        catch
        {
            return false;
        }
    }
}
