// Small working replacement for ServerSync, the outside config/version sync library (no registry
// serves it): a single-player stand-in that holds the sync settings; with no server, each entry's
// local value is the synced one.
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public ConfigSync(string name) { Name = name; }
        public string Name { get; }
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public bool IsLocked;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry) => new SyncedConfigEntry<T>(entry);
    }

    public class SyncedConfigEntry<T>
    {
        public SyncedConfigEntry(ConfigEntry<T> entry) { SourceConfig = entry; }
        public ConfigEntry<T> SourceConfig { get; }
        public bool SynchronizedConfig = true;
    }
}
