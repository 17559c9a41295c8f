/*
 * Builds and reads Newtonsoft JObject payloads. Make turns alternating keys and values into an
 * object or parses text, and Unmake reads one, two, three or seven keys by position into a tuple
 * whose flag is true only when every key was present, not null and convertible to its type.
 */
using System;
using Newtonsoft.Json.Linq;

namespace GameShared
{
    public static class JsonHelper
    {
        public static class Json
        {
            public static JObject Make(params object[] keysAndValues)
            {
                var json = new JObject();
                // Even indices are keys and odd ones their values: Make("type", "pm", "sender",
                // null) gives {"type":"pm","sender":null}; an odd count throws at the last key, a
                // non-string key throws on the cast, and a repeated key keeps its last value.
                for (int i = 0; i < keysAndValues.Length; i += 2)
                    json[(string)keysAndValues[i]] = keysAndValues[i + 1] == null ? JValue.CreateNull() : JToken.FromObject(keysAndValues[i + 1]);
                return json;
            }

            /// <summary>
            /// Throws on malformed text or on text that is not a JSON object.
            /// </summary>
            public static JObject Make(string json) => JObject.Parse(json);

            /// <summary>False where the key is missing, null or not of type T.</summary>
            static bool Get<T>(JObject json, string key, out T value)
            {
                // Set first so that every failing path leaves value at default.
                value = default;
                var token = json?[key];
                if (token == null || token.Type == JTokenType.Null) return false;
                try
                {
                    // A failed conversion, such as a non-numeric string read as int, throws here
                    // and is reported as false.
                    value = token.ToObject<T>();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Keys beyond those read are ignored; fewer keys than type parameters throws.
            /// </summary>
            public static (bool, T1) Unmake<T1>(JObject json, params string[] keys)
            {
                var ok = Get(json, keys[0], out T1 a);
                return (ok, a);
            }

            public static (bool, T1, T2) Unmake<T1, T2>(JObject json, params string[] keys)
            {
                // The non-short-circuit & runs every Get, so all out values are assigned even
                // after a failure: {"a":1} read as two ints with keys "a", "b" gives (false, 1,
                // 0).
                var ok = Get(json, keys[0], out T1 a) & Get(json, keys[1], out T2 b);
                return (ok, a, b);
            }

            public static (bool, T1, T2, T3) Unmake<T1, T2, T3>(JObject json, params string[] keys)
            {
                var ok = Get(json, keys[0], out T1 a) & Get(json, keys[1], out T2 b) & Get(json, keys[2], out T3 c);
                return (ok, a, b, c);
            }

            public static (bool, T1, T2, T3, T4, T5, T6, T7) Unmake<T1, T2, T3, T4, T5, T6, T7>(JObject json, params string[] keys)
            {
                var ok = Get(json, keys[0], out T1 a) & Get(json, keys[1], out T2 b) & Get(json, keys[2], out T3 c) & Get(json, keys[3], out T4 d)
                    & Get(json, keys[4], out T5 e) & Get(json, keys[5], out T6 f) & Get(json, keys[6], out T7 g);
                return (ok, a, b, c, d, e, f, g);
            }
        }
    }
}
