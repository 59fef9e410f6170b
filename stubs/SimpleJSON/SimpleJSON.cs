// Stands in for the SimpleJSON library: JSON.Parse and the JSONNode members the scripts use.
// Parsing is handed to Newtonsoft.Json; a JSONNode wraps the parsed token.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        /// <summary>Parses JSON text. Strings that look like dates stay strings, as in SimpleJSON.</summary>
        public static JSONNode Parse(string aJSON)
        {
            using (var reader = new JsonTextReader(new StringReader(aJSON)) { DateParseHandling = DateParseHandling.None })
            {
                return new JSONNode(JToken.ReadFrom(reader));
            }
        }
    }

    /// <summary>
    /// A JSON value. The node for a missing key holds no token; like a JSON null it compares equal
    /// to null, gives "" as Value, null as string and 0 as number.
    /// </summary>
    public class JSONNode
    {
        private readonly JToken _token;

        internal JSONNode(JToken token)
        {
            _token = token;
        }

        private bool IsNull => _token == null || _token.Type == JTokenType.Null;

        /// <summary>The member named aKey of an object; a missing node otherwise.</summary>
        public JSONNode this[string aKey] => new JSONNode((_token as JObject)?[aKey]);

        /// <summary>A string's text, a number, true/false or "null"; "" for objects, arrays and missing nodes.</summary>
        public string Value
        {
            get
            {
                switch (_token?.Type)
                {
                    case JTokenType.String:
                        return (string)_token;
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        return ((double)_token).ToString(CultureInfo.InvariantCulture);
                    case JTokenType.Boolean:
                    case JTokenType.Null:
                        return _token.ToString(Formatting.None);
                    default:
                        return "";
                }
            }
        }

        /// <summary>Numbers, also ones sent as strings such as "12.5"; 0 when Value is no number.</summary>
        private double AsDouble =>
            double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;

        public int AsInt => (int)AsDouble;

        public float AsFloat => (float)AsDouble;

        /// <summary>The node as compact JSON text: a string keeps its quotes; "null" for a missing node.</summary>
        public override string ToString() => _token == null ? "null" : _token.ToString(Formatting.None);

        /// <summary>Walks an object's members, or an array's items with the key "".</summary>
        public Enumerator GetEnumerator() => new Enumerator(_token as IList<JToken>);

        public struct Enumerator
        {
            private readonly IList<JToken> _items;
            private int _index;

            internal Enumerator(IList<JToken> items)
            {
                _items = items;
                _index = -1;
            }

            public KeyValuePair<string, JSONNode> Current
            {
                get
                {
                    JToken item = _items[_index];
                    return item is JProperty p
                        ? new KeyValuePair<string, JSONNode>(p.Name, new JSONNode(p.Value))
                        : new KeyValuePair<string, JSONNode>("", new JSONNode(item));
                }
            }

            public bool MoveNext() => _items != null && ++_index < _items.Count;
        }

        public static implicit operator string(JSONNode d) => d == null ? null : d.Value;

        public static implicit operator float(JSONNode d) => d == null ? 0 : d.AsFloat;

        public static implicit operator JSONNode(KeyValuePair<string, JSONNode> aKeyValue) => aKeyValue.Value;

        /// <summary>Missing nodes and JSON nulls equal null; other nodes equal the node of the same token.</summary>
        public static bool operator ==(JSONNode a, object b)
        {
            bool aIsNull = a is null || a.IsNull;
            bool bIsNull = b is null || (b is JSONNode n && n.IsNull);
            return aIsNull && bIsNull || !aIsNull && a.Equals(b);
        }

        public static bool operator !=(JSONNode a, object b) => !(a == b);

        public override bool Equals(object obj) => obj is JSONNode n && ReferenceEquals(_token, n._token);

        public override int GetHashCode() => _token?.GetHashCode() ?? 0;
    }
}
