using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;

namespace WelreRel.DotNetAgent.Util
{
    /// <summary>
    /// Writes a properties file from a template (or from the target itself where the template is
    /// missing), each key of the map taking the map's value; comments and other lines stay, and
    /// keys that the source lacks are appended.
    /// </summary>
    public class PropertyFileWriter
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly string templatePath;

        public PropertyFileWriter(Dictionary<string, object> properties, string templatePath)
        {
            foreach (KeyValuePair<string, object> pair in properties)
            {
                values[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            }
            this.templatePath = templatePath;
        }

        public PropertyFileWriter(StringDictionary properties, string templatePath)
        {
            foreach (string key in properties.Keys)
            {
                values[key] = properties[key];
            }
            this.templatePath = templatePath;
        }

        public void ReplaceProperties(string target)
        {
            string source = File.Exists(templatePath) ? templatePath : target;
            List<string> lines = new List<string>(File.Exists(source) ? File.ReadAllLines(source) : new string[0]);
            HashSet<string> written = new HashSet<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                string key = PropertyFileReader.KeyOf(lines[i]);
                if (key != null && values.ContainsKey(key))
                {
                    lines[i] = key + "=" + values[key];
                    written.Add(key);
                }
            }
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!written.Contains(pair.Key))
                {
                    lines.Add(pair.Key + "=" + pair.Value);
                }
            }
            File.WriteAllLines(target, lines.ToArray());
        }
    }
}
