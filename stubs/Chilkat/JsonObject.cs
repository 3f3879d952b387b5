// Stands in for Chilkat.JsonObject and Chilkat.HttpRequest of the commercial Chilkat .NET component (no unlock needed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    /// <summary>A JSON object read with Newtonsoft.Json. Paths take the form a.b[0].c.</summary>
    public class JsonObject
    {
        private JObject _json = new JObject();

        public bool Load(string json)
        {
            try
            {
                _json = JObject.Parse(json);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        public bool HasMember(string jsonPath) => _json.SelectToken(jsonPath) != null;

        /// <summary>The value as a string (numbers included), or null when the path is missing.</summary>
        public string StringOf(string jsonPath)
        {
            JToken token = _json.SelectToken(jsonPath);
            return token == null ? null : token is JValue value ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
        }
    }

    /// <summary>Only builds URL-encoded parameter strings.</summary>
    public class HttpRequest
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();

        public void AddParam(string name, string value) => _params.Add(new KeyValuePair<string, string>(name, value));

        public string GetUrlEncodedParams() => string.Join("&", _params.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
    }
}
