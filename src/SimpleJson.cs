/*
 * Converts settings, history entries, partition records and status values to JSON by reflecting
 * over public properties, and reads JSON back with a small recursive parser. Writing goes through
 * Properties, Object, Value and Quote. Reading goes through Parse and ParseValue, which use Peek
 * and Expect to advance a shared index. For typed results, Fill then copies matching entries onto
 * writable properties. Parsed objects become case-insensitive dictionaries, arrays become lists,
 * and every number becomes a double.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Festplattenwarner
{
    internal static class SimpleJson
    {
        public static string Settings(AppSettings settings)
        {
            return Object(Properties(settings, true), true);
        }

        public static AppSettings ReadSettings(string json)
        {
            return Fill(new AppSettings(), json);
        }

        /// <summary>
        /// History entries are written unindented on a single line, which is the form ReadHistory
        /// takes back.
        /// </summary>
        public static string History(HistoryEntry entry)
        {
            return Object(Properties(entry, true), false);
        }

        /// <summary>
        /// Any exception from parsing or converting is swallowed and reported as null.
        /// </summary>
        public static HistoryEntry ReadHistory(string line)
        {
            try
            {
                return Fill(new HistoryEntry(), line);
            }
            catch
            {
                return null;
            }
        }

        public static string PartitionRecords(IEnumerable<PartitionRecord> records)
        {
            // Unlike settings, all readable properties are included, read-only ones too, and each
            // record is a compact object on its own indented line inside the array.
            return "[" + string.Join(",", records.Select(r => Environment.NewLine + "  " + Object(Properties(r, false), false))) + Environment.NewLine + "]";
        }

        public static string RuntimeStatus(bool trayVisible, bool mainVisible, string state)
        {
            return Object(new Dictionary<string, object>
            {
                { "Time", DateTime.Now },
                { "ProcessId", Compat.ProcessId() },
                { "ExePath", Compat.ExePath() },
                { "TrayVisible", trayVisible },
                { "MainVisible", mainVisible },
                { "State", state }
            }, true);
        }

        public static string Dictionary(Dictionary<string, object> values)
        {
            return Object(values, true);
        }

        /// <summary>
        /// Returns fallback when the text is not a JSON object, the key is absent, or its value is
        /// not a number, such as a string or null. The key lookup ignores case, and malformed JSON
        /// still throws FormatException from Parse.
        /// </summary>
        public static double GetDouble(string json, string key, double fallback)
        {
            var values = Parse(json) as Dictionary<string, object>;
            object value;
            return values != null && values.TryGetValue(key, out value) && value is double ? (double)value : fallback;
        }

        public static int GetInt(string json, string key, int fallback)
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Round(GetDouble(json, key, fallback));
        }

        private static IEnumerable<KeyValuePair<string, object>> Properties(object item, bool writableOnly)
        {
            // With writableOnly false the filter admits every property; with true, get-only
            // properties are dropped.
            return item.GetType().GetProperties()
                .Where(p => p.CanWrite || !writableOnly)
                .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(item, null)));
        }

        private static T Fill<T>(T item, string json)
        {
            var values = Parse(json) as Dictionary<string, object>;
            if (values == null)
            {
                throw new FormatException("JSON object expected.");
            }

            // Only writable properties are assigned. JSON keys with no matching property are
            // ignored, and missing or null values leave the property's current value untouched.
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                object value;
                if (values.TryGetValue(property.Name, out value) && value != null)
                {
                    // Parsed numbers are doubles, so ChangeType converts them to the property's
                    // type, e.g. 3.0 for an int property becomes 3. A value that cannot be
                    // converted throws, which ReadHistory turns into null.
                    property.SetValue(item, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture), null);
                }
            }
            return item;
        }

        private static string Object(IEnumerable<KeyValuePair<string, object>> values, bool indented)
        {
            // When indented, every property starts on a new line with two spaces and the closing
            // brace gets its own line; unindented output contains no whitespace at all.
            var separator = indented ? Environment.NewLine + "  " : "";
            return "{" + string.Join(",", values.Select(v => separator + Quote(v.Key) + ":" + Value(v.Value))) + (indented ? Environment.NewLine : "") + "}";
        }

        /// <summary>
        /// Type checks run in order, and string must be tested before IEnumerable: a string is also
        /// IEnumerable and would otherwise be written as an array of one-character strings.
        /// </summary>
        private static string Value(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            if (value is string)
            {
                return Quote((string)value);
            }
            if (value is DateTime)
            {
                // The round-trip "o" format keeps full tick precision and the kind information.
                return Quote(((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
            }
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is int || value is long)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (value is IEnumerable)
            {
                return "[" + string.Join(",", ((IEnumerable)value).Cast<object>().Select(Value)) + "]";
            }
            return Quote(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static string Quote(string value)
        {
            var sb = new StringBuilder("\"");
            foreach (var ch in value)
            {
                if (ch == '"' || ch == '\\')
                {
                    sb.Append('\\').Append(ch);
                }
                else if (ch < ' ')
                {
                    sb.Append("\\u").Append(((int)ch).ToString("x4"));
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.Append('"').ToString();
        }

        private static object Parse(string json)
        {
            var index = 0;
            var value = ParseValue(json, ref index);
            // Trailing whitespace after the value is allowed; any other leftover text is rejected.
            if (index < json.Length && json.Substring(index).Trim().Length > 0)
            {
                throw new FormatException("Unexpected text after JSON at " + index + ".");
            }
            return value;
        }

        private static object ParseValue(string json, ref int index)
        {
            var ch = Peek(json, ref index);
            if (ch == '{' || ch == '[')
            {
                var isObject = ch == '{';
                // Objects and arrays share one loop, and only one of these two collections is
                // filled, depending on the opening bracket. Keys compare case-insensitively, and a
                // repeated key keeps its last value.
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var items = new List<object>();
                index++;
                while (Peek(json, ref index) != (isObject ? '}' : ']'))
                {
                    // A comma is required before every element except the first, detected by
                    // whether anything has been stored yet.
                    if (values.Count + items.Count > 0)
                    {
                        Expect(json, ref index, ',');
                    }
                    if (isObject)
                    {
                        // Keys are parsed as ordinary values, so a key that is not a string, such
                        // as a number, fails here.
                        var key = ParseValue(json, ref index) as string ?? throw new FormatException("JSON key expected at " + index + ".");
                        Expect(json, ref index, ':');
                        values[key] = ParseValue(json, ref index);
                    }
                    else
                    {
                        items.Add(ParseValue(json, ref index));
                    }
                }
                index++;
                return isObject ? (object)values : items;
            }

            if (ch == '"')
            {
                var sb = new StringBuilder();
                for (index++; json[index] != '"'; index++)
                {
                    if (json[index] != '\\')
                    {
                        sb.Append(json[index]);
                        continue;
                    }
                    var escaped = json[++index];
                    if (escaped == 'u')
                    {
                        sb.Append((char)Convert.ToInt32(json.Substring(index + 1, 4), 16));
                        index += 4;
                    }
                    else
                    {
                        // Any other escaped character, such as a quote, backslash or slash, is
                        // kept as itself.
                        sb.Append(escaped == 'n' ? '\n' : escaped == 'r' ? '\r' : escaped == 't' ? '\t' : escaped == 'b' ? '\b' : escaped == 'f' ? '\f' : escaped);
                    }
                }
                index++;
                return sb.ToString();
            }

            var start = index;
            // Bare tokens are collected from letters, digits, signs and dots, which covers true,
            // false, null and numbers like -1.5e3. An empty or unknown token makes double.Parse
            // throw FormatException.
            while (index < json.Length && (char.IsLetterOrDigit(json[index]) || json[index] == '-' || json[index] == '+' || json[index] == '.'))
            {
                index++;
            }
            var token = json.Substring(start, index - start);
            if (token == "true" || token == "false")
            {
                return token == "true";
            }
            if (token == "null")
            {
                return null;
            }
            return double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static char Peek(string json, ref int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
            // Reaching the end while a value or closing bracket is still expected raises
            // FormatException.
            if (index >= json.Length)
            {
                throw new FormatException("JSON ends too early.");
            }
            return json[index];
        }

        private static void Expect(string json, ref int index, char expected)
        {
            if (Peek(json, ref index) != expected)
            {
                throw new FormatException("'" + expected + "' expected in JSON at " + index + ".");
            }
            index++;
        }
    }
}
