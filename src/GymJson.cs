/*
 * Wraps Newtonsoft.Json with one shared settings object: type metadata is neither written nor
 * honoured on read, and nesting deeper than 16 levels is rejected.
 */
using Newtonsoft.Json;

namespace CompanyGym
{
    internal static class GymJson
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 16
        };

        internal static string Write(object value) => JsonConvert.SerializeObject(value, Settings);

        internal static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
