/*
 * Builds the numbered section names, order values and description suffix that OrderedConfig passes
 * to ConfigFile.Bind.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace SeldaTra.Config;

// Orders config file sections and the entries inside:
// sections are numbered by first appearance, entries count down per section
internal sealed class ConfigOrder
{
    private readonly Dictionary<string, int> _sectionNumbers = new Dictionary<string, int>();
    private readonly Dictionary<string, int> _nextOrder = new Dictionary<string, int>();

    public string Section(string section)
    {
        if (!_sectionNumbers.TryGetValue(section, out int number))
        {
            // Example: the first new section becomes '1 - General' and the second '2 - Audio';
            // asking again for 'General' returns its old number.
            number = _sectionNumbers.Count + 1;
            _sectionNumbers[section] = number;
        }
        return number + " - " + section;
    }

    public int NextOrder(string numberedSection)
    {
        // A missing key reads as 0, so a section's entries get 0, -1, -2 and so on.
        _nextOrder.TryGetValue(numberedSection, out int order);
        _nextOrder[numberedSection] = order - 1;
        return order;
    }

    public static string Describe(string description, bool synced)
    {
        return description + (synced ? " [Synced with Server]" : " [Not Synced with Server]");
    }
}
