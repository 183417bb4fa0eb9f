/*
 * Shared Newtonsoft settings: properties serialize under camelCase names, and null values are
 * written out rather than skipped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PosDesk.Services
{
    public static class JsonOptions
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
    }
}
