// Stand-in for the outside Json.Net package, which no registry here serves. It holds only the
// member that the driver calls and hands the work on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace Json.Net
{
    public static class JsonNet
    {
        /// <summary>
        /// Deserializes the JSON text into T; malformed text throws.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
