/*
 * Serializes any object to JSON text with the given Newtonsoft formatting.
 */
using Newtonsoft.Json;

namespace PSCommon
{
    public static class JsonExtensions
    {
        public static string ToJsonString(this object value, Formatting formatting)
        {
            return JsonConvert.SerializeObject(value, formatting);
        }
    }
}
