using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanvaria.Objects
{
    /// <summary>
    /// JSON in the shapes the rest of the code works with: objects as Hashtable, arrays as
    /// ArrayList, and strings, numbers, bool and null as themselves.
    /// </summary>
    public static class ParserJSON
    {
        /// <summary>
        /// Static settings shared by every caller of GetString.
        /// </summary>
        public static bool UseIndents = false;
        public static bool UseUnicodeEscape = false;

        /// <summary>Parses one JSON value; throws on bad JSON.</summary>
        public static object Parse(string text)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)))
            {
                // Date-like strings stay strings instead of becoming DateTime.
                reader.DateParseHandling = DateParseHandling.None;
                // Fractional numbers come back as double, not decimal.
                reader.FloatParseHandling = FloatParseHandling.Double;
                JToken token = JToken.ReadFrom(reader);
                // Content after the first value is rejected, so "1 2" throws.
                if (reader.Read()) throw new JsonReaderException("unexpected content after the JSON value");
                return ToObject(token);
            }
        }

        public static string GetString(object value)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.Formatting = UseIndents ? Formatting.Indented : Formatting.None;
            settings.StringEscapeHandling = UseUnicodeEscape ? StringEscapeHandling.EscapeNonAscii : StringEscapeHandling.Default;
            return JsonConvert.SerializeObject(value, settings);
        }

        static object ToObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Hashtable ht = new Hashtable();
                    // With duplicate keys the last value wins.
                    foreach (JProperty property in ((JObject)token).Properties()) ht[property.Name] = ToObject(property.Value);
                    return ht;
                case JTokenType.Array:
                    ArrayList list = new ArrayList();
                    foreach (JToken item in (JArray)token) list.Add(ToObject(item));
                    return list;
                case JTokenType.Integer:
                    object number = ((JValue)token).Value;
                    // Integers in int range come back as int, so 5 is an int and 3000000000 stays
                    // long; values too big for long keep the parser's type.
                    if (number is long && (long)number >= int.MinValue && (long)number <= int.MaxValue) return (int)(long)number;
                    return number;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
