/*
 * Decodes JSON text into the plain shapes the posters walk, handed on to Newtonsoft.Json:
 * Hashtable for objects, ArrayList for arrays, and string, double, bool or null for values.
 */
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HouseClient
{
    public class JSON
    {
        /// <summary>
        /// Null for text that is not JSON.
        /// </summary>
        public static object JsonDecode(string json)
        {
            try
            {
                return Convert(JToken.Parse(json));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Hashtable ht = new Hashtable();
                    foreach (JProperty p in ((JObject)token).Properties())
                    {
                        ht[p.Name] = Convert(p.Value);
                    }
                    return ht;
                case JTokenType.Array:
                    ArrayList list = new ArrayList();
                    foreach (JToken item in token)
                    {
                        list.Add(Convert(item));
                    }
                    return list;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return token.ToString();
            }
        }
    }
}
