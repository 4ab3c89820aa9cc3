using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Ralvalio
{
    // The program's own wording in the user's interface language. An unknown
    // language falls back to English; a dictionary missing a key also falls
    // back to English, key by key. The locale files are embedded resources
    // named locales.<language>.json.
    internal static class Texts
    {
        private static Dictionary<string, object> own;
        private static Dictionary<string, object> english;

        public static string Get(string key, params object[] args)
        {
            // Both dictionaries load together on first use; english is the marker for that.
            if (english == null)
            {
                english = Load("en") ?? new Dictionary<string, object>();
                // With no file for the current language, own is the English dictionary itself.
                own = Load(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? english;
            }
            object value;
            // A key found in neither dictionary is shown as the key itself rather than failing.
            if (!own.TryGetValue(key, out value) && !english.TryGetValue(key, out value)) return key;
            // Arguments are formatted only when given, so a text with literal braces and no
            // arguments is returned as it is.
            return args.Length > 0 ? string.Format((string)value, args) : (string)value;
        }

        private static Dictionary<string, object> Load(string language)
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("locales." + language + ".json"))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    return new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
            }
        }
    }

}
