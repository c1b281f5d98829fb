#nullable enable
using BepInEx.Configuration;
using M2Core.Config;
using ServerSync;

namespace SocialSystem.Integration;

/// <summary>
/// M2Core only describes what a section holds; the delivery to other peers stays this
/// library's.
/// </summary>
internal sealed class ServerSyncSink : IConfigSyncSink
{
    readonly ConfigSync _sync;
    public ServerSyncSink(ConfigSync sync) => _sync = sync;

    /// <summary>
    /// Every entry handed over is registered with ConfigSync, which then carries its value between
    /// the server and its clients.
    /// </summary>
    public void Add<T>(ConfigEntry<T> entry) => _sync.AddConfigEntry(entry);
}
