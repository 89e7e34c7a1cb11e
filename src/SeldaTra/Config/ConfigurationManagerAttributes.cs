/*
 * Carries the Order value that OrderedConfig attaches to each bound entry.
 */
namespace SeldaTra.Config;

internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
}
