// Stand-in for the ServerSync library: the server hands the values of synced config entries to
// its clients over the game's ZRpc, and refuses clients without the mod or with too old a version.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        /// <summary>False keeps the entry local although it was added.</summary>
        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public ConfigEntry<T> SourceConfig { get; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public sealed class ConfigSync
    {
        private const byte VersionOp = 1, ConfigOp = 2;
        private static readonly List<ConfigSync> All = new List<ConfigSync>();
        private static bool _hooked;

        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        // Server: peers (by rpc) whose version was accepted. Client: the file's values while the server's apply.
        private readonly HashSet<ZRpc> _accepted = new HashSet<ZRpc>();
        private readonly Dictionary<ConfigEntryBase, object> _localValues = new Dictionary<ConfigEntryBase, object>();
        private bool _applying;

        public ConfigSync(string name)
        {
            Name = name;
            All.Add(this);
            if (!_hooked)
            {
                _hooked = true;
                ZNet.PeerConnected += OnPeerConnected;
                ZNet.PeerDisconnected += OnPeerDisconnected;
            }
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        /// <summary>When true the server refuses clients that lack this mod.</summary>
        public bool ModRequired { get; set; }
        /// <summary>When true clients take the server's values of synced entries instead of their own.</summary>
        public bool IsLocked { get; set; }
        /// <summary>False while this client runs on values a server sent.</summary>
        public bool IsSourceOfTruth { get; private set; } = true;

        public event Action<bool> SourceOfTruthChanged;

        private string RpcName => "ServerSync " + Name;
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = _entries.OfType<SyncedConfigEntry<T>>().FirstOrDefault(e => e.SourceConfig == configEntry);
            if (synced != null) return synced;
            synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            // A change made on the server reaches every client at once.
            configEntry.SettingChanged += (_, _) =>
            {
                if (!_applying && synced.SynchronizedConfig && IsServer) Broadcast();
            };
            return synced;
        }

        private static void OnPeerConnected(ZNetPeer peer)
        {
            foreach (ConfigSync sync in All) sync.Connect(peer);
        }

        private static void OnPeerDisconnected(ZNetPeer peer)
        {
            foreach (ConfigSync sync in All) sync.Disconnect(peer);
        }

        private void Connect(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) return;
            peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            if (IsServer)
            {
                ServerSyncGate.Watch(this, peer);
                return;
            }
            // The client says its version first; the server answers with its values or refuses.
            var pkg = new ZPackage();
            pkg.Write(VersionOp);
            pkg.Write(CurrentVersion ?? string.Empty);
            peer.m_rpc.Invoke(RpcName, pkg);
        }

        private void Disconnect(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) return;
            _accepted.Remove(peer.m_rpc);
            if (!IsServer) RestoreLocalValues();
        }

        private void Receive(ZRpc rpc, ZPackage pkg)
        {
            byte op = pkg.ReadByte();
            if (op == VersionOp && IsServer) OnClientVersion(rpc, pkg.ReadString());
            else if (op == ConfigOp && !IsServer) OnServerConfig(pkg);
        }

        private void OnClientVersion(ZRpc rpc, string version)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer == null) return;
            if (IsOlder(version, MinimumRequiredVersion))
            {
                Refuse(peer, $"has {DisplayName ?? Name} {version}, but at least {MinimumRequiredVersion} is required");
                return;
            }
            _accepted.Add(rpc);
            rpc.Invoke(RpcName, ConfigPackage());
        }

        /// <summary>Called by the gate once a client's handshake is done: one that never named its version lacks the mod.</summary>
        internal void CheckHandshake(ZNetPeer peer)
        {
            if (ModRequired && !_accepted.Contains(peer.m_rpc))
                Refuse(peer, $"does not have {DisplayName ?? Name} installed");
        }

        private void Refuse(ZNetPeer peer, string reason)
        {
            System.Console.WriteLine($"[Warning:ServerSync] Refusing {peer.m_playerName ?? peer.m_uid.ToString()}: the client {reason}.");
            ZNet.instance.Disconnect(peer);
        }

        private ZPackage ConfigPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(ConfigOp);
            pkg.Write(CurrentVersion ?? string.Empty);
            pkg.Write(IsLocked);
            var entries = _entries.Where(e => e.SynchronizedConfig).Select(e => e.BaseConfig).ToList();
            pkg.Write(entries.Count);
            foreach (ConfigEntryBase entry in entries)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            return pkg;
        }

        private void Broadcast()
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_rpc != null && _accepted.Contains(peer.m_rpc))
                    peer.m_rpc.Invoke(RpcName, ConfigPackage());
        }

        private void OnServerConfig(ZPackage pkg)
        {
            string serverVersion = pkg.ReadString();
            bool locked = pkg.ReadBool();
            int count = pkg.ReadInt();
            var values = new Dictionary<ConfigDefinition, string>();
            for (int i = 0; i < count; i++)
                values[new ConfigDefinition(pkg.ReadString(), pkg.ReadString())] = pkg.ReadString();

            // Too old a server for this client is left as well.
            if (IsOlder(serverVersion, MinimumRequiredVersion))
            {
                System.Console.WriteLine($"[Warning:ServerSync] The server has {DisplayName ?? Name} {serverVersion}, below {MinimumRequiredVersion}; disconnecting.");
                ZNet.instance.Disconnect(ZNet.instance.GetServerPeer());
                return;
            }
            IsLocked = locked;
            if (!locked) return;

            Apply(() =>
            {
                foreach (ConfigEntryBase entry in _entries.Where(e => e.SynchronizedConfig).Select(e => e.BaseConfig))
                {
                    if (!values.TryGetValue(entry.Definition, out string text)) continue;
                    if (!_localValues.ContainsKey(entry)) _localValues[entry] = entry.BoxedValue;
                    entry.SetSerializedValue(text);
                }
            });
            SetSourceOfTruth(false);
        }

        private void RestoreLocalValues()
        {
            Apply(() =>
            {
                foreach (var local in _localValues) local.Key.BoxedValue = local.Value;
            });
            _localValues.Clear();
            SetSourceOfTruth(true);
        }

        // The server's values never reach the client's own config file.
        private void Apply(Action change)
        {
            var files = _entries.Select(e => e.BaseConfig.ConfigFile).Distinct().ToList();
            var saving = files.ToDictionary(f => f, f => f.SaveOnConfigSet);
            _applying = true;
            try
            {
                files.ForEach(f => f.SaveOnConfigSet = false);
                change();
            }
            finally
            {
                _applying = false;
                files.ForEach(f => f.SaveOnConfigSet = saving[f]);
            }
        }

        private void SetSourceOfTruth(bool value)
        {
            if (IsSourceOfTruth == value) return;
            IsSourceOfTruth = value;
            SourceOfTruthChanged?.Invoke(value);
        }

        /// <summary>Dotted versions compared by number; an unreadable or empty one counts as older.</summary>
        private static bool IsOlder(string version, string minimum)
        {
            if (string.IsNullOrEmpty(minimum) || !Version.TryParse(minimum, out var min)) return false;
            return !Version.TryParse(version, out var v) || v < min;
        }
    }
}

namespace ServerSync
{
    /// <summary>
    /// Server side: watches new peers until the game's handshake has made them ready, then lets
    /// each ConfigSync check that the client named its version on the way (it is sent first).
    /// </summary>
    internal sealed class ServerSyncGate : UnityEngine.MonoBehaviour
    {
        private static ServerSyncGate _instance;
        private static readonly List<(ConfigSync Sync, ZNetPeer Peer)> Pending = new List<(ConfigSync, ZNetPeer)>();

        public static void Watch(ConfigSync sync, ZNetPeer peer)
        {
            Pending.Add((sync, peer));
            if (_instance != null) return;
            var go = new UnityEngine.GameObject("ServerSync");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ServerSyncGate>();
        }

        private void Update()
        {
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var (sync, peer) = Pending[i];
                bool gone = ZNet.instance == null || !ZNet.instance.GetPeers().Contains(peer);
                if (!gone && !peer.IsReady()) continue;
                Pending.RemoveAt(i);
                if (!gone) sync.CheckHandshake(peer);
            }
        }
    }
}
