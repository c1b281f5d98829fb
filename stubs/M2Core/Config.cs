// Stand-in for the M2Core helper library's config part: binds settings in the order they are
// declared (the order is kept as a tag for config editors) and hands synced ones to a sync sink.
using System;
using BepInEx.Configuration;

namespace M2Core.Config
{
    /// <summary>Whatever carries synced settings to other peers (the mod supplies it).</summary>
    public interface IConfigSyncSink
    {
        void Add<T>(ConfigEntry<T> entry);
    }

    /// <summary>Tag on every entry bound through OrderedConfig: earlier binds get higher values, so they list first.</summary>
    public sealed class ConfigOrder
    {
        public ConfigOrder(int order) => Order = order;
        public int Order { get; }
    }

    public sealed class OrderedConfig
    {
        private readonly ConfigFile _config;
        private readonly IConfigSyncSink _sync;
        private int _order;

        public OrderedConfig(ConfigFile config, IConfigSyncSink sync)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _sync = sync;
        }

        /// <summary>Binds one setting; a synced one is marked in its description and handed to the sink.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
            bool synced = false, AcceptableValueBase acceptableValues = null)
        {
            string text = description + (synced ? " [Synced with server]" : " [Not synced with server]");
            var entry = _config.Bind(section, key, value, new ConfigDescription(text, acceptableValues, new ConfigOrder(--_order)));
            if (synced) _sync?.Add(entry);
            return entry;
        }
    }

    public static class ModVersion
    {
        /// <summary>"2.0.5" gives "2.0.0": every version of the same major.minor is accepted.</summary>
        public static string SameMinorMinimum(string version)
        {
            var v = Version.Parse(version);
            return $"{v.Major}.{v.Minor}.0";
        }
    }
}
