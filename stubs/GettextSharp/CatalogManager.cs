// Stands in for GettextSharp, which can't be had here: a CatalogManager that loads gettext `.po`
// catalogs embedded in the given assembly under <path>/<culture>.<name>.po and answers GetString and
// IsSupportedCulture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace GettextSharp
{
    public class CatalogManager
    {
        private readonly string m_name;
        private readonly Assembly m_assembly;
        private readonly string m_path;
        private readonly string m_fileFormat;
        private readonly string m_defaultCulture;
        private readonly Dictionary<string, Dictionary<string, string>> m_catalogs = new Dictionary<string, Dictionary<string, string>>();

        public CatalogManager(string name, Assembly assembly, string path, string fileFormat, string defaultCulture)
        {
            m_name = name;
            m_assembly = assembly;
            m_path = path;
            m_fileFormat = fileFormat;
            m_defaultCulture = defaultCulture;
        }

        public bool IsSupportedCulture(CultureInfo culture)
        {
            return Find(culture) != null;
        }

        /// <summary>
        /// The catalog's text for the key in the culture (or its language, or the default culture);
        /// the key itself where no catalog translates it.
        /// </summary>
        public string GetString(CultureInfo culture, string text)
        {
            var catalog = Find(culture) ?? Load(m_defaultCulture);
            string translated;
            return catalog != null && catalog.TryGetValue(text, out translated) && translated.Length > 0 ? translated : text;
        }

        private Dictionary<string, string> Find(CultureInfo culture)
        {
            return culture == null || culture.Name.Length == 0 ? null : Load(culture.Name) ?? Load(culture.TwoLetterISOLanguageName);
        }

        private Dictionary<string, string> Load(string culture)
        {
            lock (m_catalogs)
            {
                Dictionary<string, string> catalog;
                if (!m_catalogs.TryGetValue(culture, out catalog))
                {
                    string file = m_fileFormat.Replace("{{culture}}", culture).Replace("{{name}}", m_name);
                    string suffix = "." + m_path.Replace('/', '.').Replace('\\', '.') + "." + file;
                    string resource = m_assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
                    if (resource != null)
                    {
                        using (var reader = new StreamReader(m_assembly.GetManifestResourceStream(resource), Encoding.UTF8))
                        {
                            catalog = Parse(reader);
                        }
                    }
                    m_catalogs[culture] = catalog;
                }
                return catalog;
            }
        }

        /// <summary>
        /// Reads msgid/msgstr pairs; a string may continue over several quoted lines.
        /// </summary>
        private static Dictionary<string, string> Parse(TextReader reader)
        {
            var catalog = new Dictionary<string, string>();
            string id = null, keyword = null;
            var current = new StringBuilder();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("msgid ") || line.StartsWith("msgstr ") || line.Length == 0 || line.StartsWith("#"))
                {
                    if (keyword == "msgid")
                        id = current.ToString();
                    else if (keyword == "msgstr" && id != null)
                        catalog[id] = current.ToString();
                    keyword = null;
                    current.Clear();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    keyword = line.Substring(0, line.IndexOf(' '));
                    line = line.Substring(keyword.Length).Trim();
                }
                if (keyword != null && line.Length >= 2 && line[0] == '"')
                    current.Append(Unescape(line.Substring(1, line.Length - 2)));
            }
            if (keyword == "msgstr" && id != null)
                catalog[id] = current.ToString();
            return catalog;
        }

        private static string Unescape(string s)
        {
            return s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
