/*
 * Stand-in for Unclassified.TxLib: Tx loads a translation dictionary from an embedded resource and
 * looks texts up for the culture set by SetCulture (at first the current UI culture), falling back
 * to its neutral culture (de-DE -> de), then to "en", then to the key itself.
 *
 * Dictionary format (the embedded file, e.g. BriroTix.languages.txd), XML in UTF-8:
 *
 *   <?xml version="1.0" encoding="utf-8"?>
 *   <translation>
 *     <culture name="en">
 *       <text key="Language changed">Language changed</text>
 *     </culture>
 *     <culture name="de">
 *       <text key="Language changed">Sprache geändert</text>
 *     </culture>
 *   </translation>
 *
 * Culture names are matched without regard to case ("zh-cn" finds "zh-CN"); keys are matched
 * exactly. The text is the element's content as written; {0}-style placeholders are left to the
 * caller's string.Format, and named ones such as {HOTKEY} are filled by T(key, data) from data.
 * A key repeated in a culture keeps its last text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Unclassified.TxLib
{
    public static class Tx
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Cultures = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static string culture = CultureInfo.CurrentUICulture.Name;

        /// <summary>Reads the named resource of the calling assembly, or else of the entry assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFromEmbeddedResource(string name)
        {
            using Stream stream = Assembly.GetCallingAssembly().GetManifestResourceStream(name)
                ?? Assembly.GetEntryAssembly()?.GetManifestResourceStream(name)
                ?? throw new ArgumentException("The embedded resource " + name + " does not exist.", nameof(name));
            foreach (var cultureElement in XDocument.Load(stream).Root.Elements("culture"))
            {
                string cultureName = (string)cultureElement.Attribute("name");
                if (!Cultures.TryGetValue(cultureName, out var texts))
                    Cultures[cultureName] = texts = new Dictionary<string, string>();
                foreach (var text in cultureElement.Elements("text"))
                    texts[(string)text.Attribute("key")] = text.Value;
            }
        }

        public static void SetCulture(string cultureName)
        {
            culture = cultureName;
        }

        public static string T(string key) => Text(key);

        public static string T(string key, Dictionary<string, string> data)
        {
            string text = Text(key);
            foreach (var pair in data)
                text = text.Replace("{" + pair.Key + "}", pair.Value);
            return text;
        }

        public static string Text(string key)
        {
            foreach (string cultureName in LookupOrder())
            {
                if (Cultures.TryGetValue(cultureName, out var texts) && texts.TryGetValue(key, out var text))
                    return text;
            }
            return key;
        }

        private static IEnumerable<string> LookupOrder()
        {
            yield return culture;
            int dash = culture.IndexOf('-');
            if (dash > 0)
                yield return culture.Substring(0, dash);
            yield return "en";
        }
    }
}
