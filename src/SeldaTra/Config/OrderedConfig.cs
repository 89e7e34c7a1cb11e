/*
 * Wraps ConfigFile.Bind so each entry lands in a section numbered by first use and gets a
 * descending Order within that section. Its description is marked as synced or not, and synced
 * entries are also handed to the sync sink when one is given.
 */
using BepInEx.Configuration;

namespace SeldaTra.Config;

internal sealed class OrderedConfig
{
    private readonly ConfigFile _file;
    private readonly IConfigSyncSink _sync;
    private readonly ConfigOrder _order = new ConfigOrder();

    public OrderedConfig(ConfigFile file, IConfigSyncSink sync = null)
    {
        _file = file;
        _sync = sync;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description, bool synced = true, AcceptableValueBase acceptableValues = null)
    {
        string numbered = _order.Section(section);
        var attributes = new ConfigurationManagerAttributes { Order = _order.NextOrder(numbered) };
        var entry = _file.Bind(numbered, key, defaultValue,
            new ConfigDescription(ConfigOrder.Describe(description, synced), acceptableValues, attributes));

        if (synced) _sync?.Add(entry);
        return entry;
    }
}
