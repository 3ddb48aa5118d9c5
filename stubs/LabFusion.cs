// Stand-in for the LabFusion multiplayer mod: modules, players with synced metadata, networked
// entities and their extenders, and the multiplayer events, raised by plain host calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using LabFusion.SDK.Metadata;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }

        protected internal virtual void OnModuleRegistered()
        {
        }

        protected internal virtual void OnModuleUnregistered()
        {
        }
    }

    public static class ModuleManager
    {
        private static readonly List<Module> _modules = new List<Module>();

        /// <summary>
        /// Host setting: false stands for LabFusion missing from the game.
        /// </summary>
        public static bool Installed { get; set; } = true;

        public static IReadOnlyList<Module> Modules => _modules;

        public static void RegisterModule<T>() where T : Module, new()
        {
            if (!Installed)
            {
                throw new FileNotFoundException("Could not load file or assembly 'LabFusion'.");
            }
            T module = new T();
            _modules.Add(module);
            module.OnModuleRegistered();
        }

        /// <summary>
        /// Host call: LabFusion unloads its modules.
        /// </summary>
        public static void UnregisterModules()
        {
            foreach (Module module in _modules)
            {
                module.OnModuleUnregistered();
            }
            _modules.Clear();
        }

        internal static void Reset()
        {
            _modules.Clear();
            Installed = true;
        }
    }
}

namespace LabFusion.SDK.Metadata
{
    public class NetworkMetadata
    {
        private readonly PlayerID _owner;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        internal NetworkMetadata(PlayerID owner)
        {
            _owner = owner;
        }

        public bool TrySetMetadata(string key, string value)
        {
            _values[key] = value;
            PlayerID.RaiseMetadataChanged(_owner, key, value);
            return true;
        }

        public string GetMetadata(string key)
        {
            return _values.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>
        /// Host call: the key is removed from the player's metadata.
        /// </summary>
        public bool TryRemoveMetadata(string key)
        {
            if (!_values.Remove(key, out string value))
            {
                return false;
            }
            PlayerID.RaiseMetadataRemoved(_owner, key, value);
            return true;
        }
    }
}

namespace LabFusion.Player
{
    public class PlayerMetadata
    {
        internal PlayerMetadata(PlayerID owner)
        {
            Metadata = new NetworkMetadata(owner);
        }

        public NetworkMetadata Metadata { get; }
    }

    public class PlayerID
    {
        public PlayerID(byte smallId, bool isMe = false)
        {
            SmallID = smallId;
            IsMe = isMe;
            Metadata = new PlayerMetadata(this);
        }

        public byte SmallID { get; }
        public bool IsMe { get; }
        public PlayerMetadata Metadata { get; }

        public static event Action<PlayerID, string, string> OnMetadataChangedEvent;
        public static event Action<PlayerID, string, string> OnMetadataRemovedEvent;

        internal static void RaiseMetadataChanged(PlayerID player, string key, string value)
        {
            OnMetadataChangedEvent?.Invoke(player, key, value);
        }

        internal static void RaiseMetadataRemoved(PlayerID player, string key, string value)
        {
            OnMetadataRemovedEvent?.Invoke(player, key, value);
        }
    }

    public static class LocalPlayer
    {
        /// <summary>
        /// The local player's metadata while in a server, else null.
        /// </summary>
        public static PlayerMetadata Metadata { get; internal set; }

        public static event Action OnApplyInitialMetadata;

        internal static void ApplyInitialMetadata()
        {
            OnApplyInitialMetadata?.Invoke();
        }
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            player = NetworkPlayer.Players.FirstOrDefault(candidate => candidate.PlayerID.SmallID == smallId);
            return player != null;
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; private set; }

        /// <summary>
        /// Host call: the local player joins a server and gets its metadata.
        /// </summary>
        public static void JoinServer()
        {
            HasServer = true;
            LocalPlayer.Metadata = new PlayerID(0, isMe: true).Metadata;
            LocalPlayer.ApplyInitialMetadata();
            MultiplayerHooking.RaiseJoinedServer();
        }

        /// <summary>
        /// Host call: the local player leaves the server.
        /// </summary>
        public static void Disconnect()
        {
            HasServer = false;
            LocalPlayer.Metadata = null;
            NetworkPlayer.ClearPlayers();
            MultiplayerHooking.RaiseDisconnected();
        }

        /// <summary>
        /// Host call: LabFusion as freshly loaded, out of any server. Subscribed events stay.
        /// </summary>
        public static void Reset()
        {
            HasServer = false;
            LocalPlayer.Metadata = null;
            NetworkPlayer.ClearPlayers();
            NetworkEntityManager.IDManager.RegisteredEntities.Clear();
            ModuleManager.Reset();
        }
    }
}

namespace LabFusion.Utilities
{
    public delegate void PlayerUpdate(PlayerID playerId);

    public delegate void ServerEvent();

    public delegate void UpdateEvent();

    public static class MultiplayerHooking
    {
        public static event PlayerUpdate OnPlayerLeft;
        public static event ServerEvent OnJoinedServer;
        public static event ServerEvent OnDisconnected;
        public static event UpdateEvent OnMainSceneInitialized;

        /// <summary>
        /// Host call: the game finished loading a main scene.
        /// </summary>
        public static void InitializeMainScene()
        {
            OnMainSceneInitialized?.Invoke();
        }

        internal static void RaisePlayerLeft(PlayerID playerId)
        {
            OnPlayerLeft?.Invoke(playerId);
        }

        internal static void RaiseJoinedServer()
        {
            OnJoinedServer?.Invoke();
        }

        internal static void RaiseDisconnected()
        {
            OnDisconnected?.Invoke();
        }
    }
}

namespace LabFusion.Entities
{
    public class NetworkEntity
    {
        private readonly List<object> _extenders = new List<object>();

        public NetworkEntity(bool isOwner = false)
        {
            IsOwner = isOwner;
        }

        public ushort ID { get; internal set; }
        public bool IsOwner { get; }
        public bool IsRegistered { get; internal set; }

        public T GetExtender<T>() where T : class
        {
            return _extenders.OfType<T>().FirstOrDefault();
        }

        internal void ConnectExtender(object extender)
        {
            _extenders.Add(extender);
        }
    }

    public class NetworkProp
    {
        /// <summary>
        /// Host call: the prop's entity, registered with LabFusion, around the game's MarrowEntity.
        /// </summary>
        public NetworkProp(NetworkEntity networkEntity, MarrowEntity marrowEntity)
        {
            MarrowEntity = marrowEntity;
            networkEntity.ConnectExtender(this);
            NetworkEntityManager.IDManager.RegisteredEntities.RegisterEntity(networkEntity);
        }

        public MarrowEntity MarrowEntity { get; }
    }

    public class RigRefs
    {
        public RigManager RigManager { get; internal set; }
    }

    public class HeadUI
    {
        public bool Visible { get; set; } = true;
    }

    public class NetworkPlayer
    {
        private static readonly List<NetworkPlayer> _players = new List<NetworkPlayer>();

        private NetworkPlayer(PlayerID playerId, NetworkEntity networkEntity)
        {
            PlayerID = playerId;
            NetworkEntity = networkEntity;
        }

        public static IEnumerable<NetworkPlayer> Players => _players;

        public static event Action<NetworkPlayer> OnNetworkPlayerRegistered;
        public static event Action<NetworkPlayer, RigManager> OnNetworkRigCreated;

        public PlayerID PlayerID { get; }
        public NetworkEntity NetworkEntity { get; }
        public RigRefs RigRefs { get; } = new RigRefs();
        public HeadUI HeadUI { get; } = new HeadUI();
        public bool HasRig => RigRefs.RigManager != null;
        public bool ForceHide { get; set; }
        public bool IsCulled { get; set; }

        /// <summary>
        /// Host call: a player joins, with the rig it may already have.
        /// </summary>
        public static NetworkPlayer Register(PlayerID playerId, RigManager rigManager = null, bool isOwner = false)
        {
            NetworkPlayer player = new NetworkPlayer(playerId, new NetworkEntity(isOwner));
            player.RigRefs.RigManager = rigManager;
            NetworkEntityManager.IDManager.RegisteredEntities.RegisterEntity(player.NetworkEntity);
            _players.Add(player);
            OnNetworkPlayerRegistered?.Invoke(player);
            return player;
        }

        /// <summary>
        /// Host call: LabFusion builds a new rig for the player.
        /// </summary>
        public void CreateRig(RigManager rigManager)
        {
            RigRefs.RigManager = rigManager;
            OnNetworkRigCreated?.Invoke(this, rigManager);
        }

        /// <summary>
        /// Host call: the player leaves the server.
        /// </summary>
        public void Leave()
        {
            _players.Remove(this);
            MultiplayerHooking.RaisePlayerLeft(PlayerID);
        }

        internal static void ClearPlayers()
        {
            _players.Clear();
        }
    }

    public static class NetworkEntityManager
    {
        public static EntityIdManager IDManager { get; } = new EntityIdManager();
    }

    public class EntityIdManager
    {
        public EntityIdList RegisteredEntities { get; } = new EntityIdList();
    }

    public class EntityIdList
    {
        private ushort _lastId;

        public Dictionary<ushort, NetworkEntity> IDEntityLookup { get; } = new Dictionary<ushort, NetworkEntity>();

        public NetworkEntity GetEntity(ushort id)
        {
            return IDEntityLookup.TryGetValue(id, out NetworkEntity entity) ? entity : null;
        }

        internal void RegisterEntity(NetworkEntity entity)
        {
            entity.ID = ++_lastId;
            entity.IsRegistered = true;
            IDEntityLookup[entity.ID] = entity;
        }

        internal void Clear()
        {
            IDEntityLookup.Clear();
            _lastId = 0;
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    /// <summary>
    /// Maps a game component to the networked entity it belongs to.
    /// </summary>
    public class EntityComponentCache<TComponent> where TComponent : class
    {
        private readonly Dictionary<TComponent, NetworkEntity> _entities = new Dictionary<TComponent, NetworkEntity>();

        public bool TryGet(TComponent component, out NetworkEntity entity)
        {
            return _entities.TryGetValue(component, out entity);
        }

        internal void Add(TComponent component, NetworkEntity entity)
        {
            _entities[component] = entity;
        }
    }

    public class GripExtender
    {
        private readonly Grip[] _grips;

        public GripExtender(NetworkEntity networkEntity, params Grip[] grips)
        {
            _grips = grips;
            foreach (Grip grip in grips)
            {
                Cache.Add(grip, networkEntity);
            }
            networkEntity.ConnectExtender(this);
        }

        public static EntityComponentCache<Grip> Cache { get; } = new EntityComponentCache<Grip>();

        /// <summary>
        /// True when a hand of the rig holds one of this entity's grips.
        /// </summary>
        public bool IsHeldBy(RigManager rigManager)
        {
            PhysicsRig physicsRig = rigManager.physicsRig;
            return physicsRig != null && (Holds(physicsRig.leftHand) || Holds(physicsRig.rightHand));
        }

        private bool Holds(Hand hand)
        {
            return hand != null && hand.AttachedReceiver is Grip grip && _grips.Contains(grip);
        }
    }

    public class InventorySlotReceiverExtender
    {
        public InventorySlotReceiverExtender(NetworkEntity networkEntity, params InventorySlotReceiver[] components)
        {
            Components = components;
            networkEntity.ConnectExtender(this);
        }

        public InventorySlotReceiver[] Components { get; }
    }

    public class WeaponSlotExtender
    {
        public WeaponSlotExtender(NetworkEntity networkEntity, WeaponSlot component)
        {
            Cache.Add(component, networkEntity);
            networkEntity.ConnectExtender(this);
        }

        public static EntityComponentCache<WeaponSlot> Cache { get; } = new EntityComponentCache<WeaponSlot>();
    }

    public class AmmoSocketExtender
    {
        public AmmoSocketExtender(NetworkEntity networkEntity, AmmoSocket component)
        {
            Component = component;
            networkEntity.ConnectExtender(this);
        }

        public AmmoSocket Component { get; }
    }

    public class MagazineExtender
    {
        public MagazineExtender(NetworkEntity networkEntity, Magazine component)
        {
            Cache.Add(component, networkEntity);
            networkEntity.ConnectExtender(this);
        }

        public static EntityComponentCache<Magazine> Cache { get; } = new EntityComponentCache<Magazine>();
    }
}
