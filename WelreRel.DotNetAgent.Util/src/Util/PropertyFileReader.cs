/*
 * Parses key=value files into a StringDictionary and reads typed values from any such dictionary,
 * falling back to the caller's default instead of throwing. KeyOf is shared with
 * PropertyFileWriter, so both classes find keys in lines the same way.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;

namespace WelreRel.DotNetAgent.Util
{
    /// <summary>
    /// Typed access to key=value properties; a missing or unreadable value gives the default.
    /// </summary>
    public class PropertyFileReader
    {
        public PropertyFileReader(StringDictionary properties)
        {
            Properties = properties;
        }

        public StringDictionary Properties { get; private set; }

        /// <summary>
        /// Reads a key=value file; lines starting with # are comments.
        /// </summary>
        public static PropertyFileReader ReadFromFile(string path)
        {
            StringDictionary properties = new StringDictionary();
            foreach (string line in File.ReadAllLines(path))
            {
                string key = KeyOf(line);
                if (key != null)
                {
                    // The value is everything after the first '=', trimmed, so "a=b=c" gives a the
                    // value "b=c"; a later line with the same key wins, and keys match regardless
                    // of case.
                    properties[key] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return new PropertyFileReader(properties);
        }

        /// <summary>
        /// The key of a key=value line; null for a comment or a line without one.
        /// </summary>
        internal static string KeyOf(string line)
        {
            string text = line.Trim();
            int index = text.IndexOf('=');
            // An index of 0 or -1 means the line starts with '=' or has none, so both are skipped
            // like blank lines.
            return text.StartsWith("#") || index <= 0 ? null : text.Substring(0, index).Trim();
        }

        public string GetStringProperty(string key, string defaultValue)
        {
            string value = Properties[key];
            // An empty value counts as missing.
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public int GetIntProperty(string key, int defaultValue)
        {
            int value;
            return int.TryParse(Properties[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public float GetFloatProperty(string key, float defaultValue)
        {
            float value;
            string text = Properties[key];
            // Tries the invariant culture, then the current one, so "2.5" reads everywhere and
            // "2,5" reads where comma is the decimal separator.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }

        public bool GetBooleanProperty(string key, bool defaultValue)
        {
            string text = (Properties[key] ?? string.Empty).Trim();
            bool value;
            if (bool.TryParse(text, out value))
            {
                return value;
            }
            // Besides true and false in any case, 1 and 0 are accepted; "yes" gives the default.
            if (text == "1" || text == "0")
            {
                return text == "1";
            }
            return defaultValue;
        }
    }
}
