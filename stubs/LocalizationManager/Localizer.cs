// Small working replacement for LocalizationManager, the outside translation loading library (no
// registry serves it): Load reads the calling plug-in's English translation file and hands its
// words to the host's Localization.
// Expected file: an embedded resource of the plug-in assembly whose name ends in
// "translations.English.yml" (what <EmbeddedResource Include="translations/English.yml" /> gives).
// Plain text, one "key: text" pair per line, the key without its leading '$'
// (e.g. "m2dragon_hint_takeoff: Take off"); the text is trimmed and surrounding double quotes are
// dropped; blank lines, lines without a colon and lines starting with '#' are skipped.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LocalizationManager
{
    public static class Localizer
    {
        // Not inlined, so the calling assembly is the plug-in's.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Replace('/', '.').EndsWith("translations.English.yml"));
            if (name == null)
            {
                Debug.LogWarning($"[LocalizationManager] translations/English.yml not embedded in {assembly.GetName().Name}.");
                return;
            }
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
            for (string line; (line = reader.ReadLine()) != null;)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0 || line.TrimStart().StartsWith("#")) continue;
                Localization.instance.AddWord(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim().Trim('"'));
            }
        }
    }
}
