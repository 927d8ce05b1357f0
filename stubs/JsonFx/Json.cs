/*
 * Stand-in for JsonFx, which no registry here serves: only the members the client calls, handing
 * the work on to Newtonsoft.Json. Strings stay strings (no date parsing) and booleans come out as
 * bool inside Dictionary<string, object>, as the client casts them.
 */
using Newtonsoft.Json;

namespace JsonFx.Json
{
    public class JsonReader
    {
        private static readonly JsonSerializerSettings Settings =
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public T Read<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }

    public class JsonWriter
    {
        public string Write(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
