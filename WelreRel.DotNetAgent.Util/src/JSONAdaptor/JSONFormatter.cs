/*
 * Converts between JSON text and plain .NET collections with Newtonsoft.Json. Serialization goes
 * straight to JsonConvert, while parsing reads a JToken tree and rebuilds it recursively as
 * Hashtable and ArrayList nodes with primitive leaves. One shared instance serves all callers and
 * holds no state.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelreRel.DotNetAgent.BasicTypes.JSON;

namespace WelreRel.DotNetAgent.JSONAdaptor
{
    /// <summary>
    /// JSON text to and from objects: an object reads as a Hashtable, an array as an ArrayList,
    /// numbers as long or double.
    /// </summary>
    public class JSONFormatter : IJSONFormatter
    {
        private static readonly JSONFormatter instance = new JSONFormatter();

        public static JSONFormatter Instance
        {
            get { return instance; }
        }

        public string ToJSON(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public object ToObject(string jsonString)
        {
            // Null or empty text gives null rather than a parse error.
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            // Without DateParseHandling.None, date-like strings would arrive as DateTime instead
            // of the text that was sent.
            using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(jsonString)) { DateParseHandling = DateParseHandling.None })
            {
                return Convert(JToken.ReadFrom(reader));
            }
        }

        private static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Hashtable table = new Hashtable();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        table[property.Name] = Convert(property.Value);
                    }
                    return table;
                case JTokenType.Array:
                    ArrayList list = new ArrayList();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(Convert(item));
                    }
                    return list;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Integer:
                    // Integers are widened to long so callers see one integer type, e.g. 5 reads
                    // as 5L.
                    return System.Convert.ToInt64(((JValue)token).Value);
                default:
                    // Other values pass through as the reader parsed them: strings, booleans, and
                    // floating-point numbers as double.
                    return ((JValue)token).Value;
            }
        }
    }
}
