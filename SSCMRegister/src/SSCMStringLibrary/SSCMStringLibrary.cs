using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SSCMStringLibrary
{
    /// <summary>
    /// Texts of component groups and products by culture, from the string table shipped in this
    /// library (Strings.txt: culture, group or group/product, text). A text with no entry comes back
    /// unchanged, so already translated text and products without a translation pass through.
    /// </summary>
    public static class SSCMStringLibrary
    {
        private static readonly Dictionary<string, string> table = Load();

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            using (StreamReader reader = new StreamReader(typeof(SSCMStringLibrary).Assembly.GetManifestResourceStream("SSCMStringLibrary.Strings.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('\t');
                    if (!line.StartsWith("#") && fields.Length == 3)
                        entries[fields[0] + "\t" + fields[1]] = fields[2];
                }
            }
            return entries;
        }

        private static string Lookup(string key, CultureInfo culture, string text)
        {
            string found;
            return table.TryGetValue(culture.Name + "\t" + key, out found) ? found : text;
        }

        public static string GetGroupStringSingle(string group, string language, CultureInfo culture)
        {
            return Lookup(group, culture, group);
        }

        public static string GetProductString(string group, string product, string language, CultureInfo culture)
        {
            return Lookup(group + "/" + product, culture, product);
        }
    }
}
