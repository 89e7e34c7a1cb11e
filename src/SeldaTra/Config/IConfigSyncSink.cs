using BepInEx.Configuration;

namespace SeldaTra.Config;

/// <summary>
/// Receives the entries that OrderedConfig binds as synced; the caller hands in its server sync.
/// </summary>
internal interface IConfigSyncSink
{
    void Add<T>(ConfigEntry<T> entry);
}
