/*
 * Generic wrapper that serializes any payload under a single JSON "data" property.
 */
using Newtonsoft.Json;

namespace Plugin.EvbeNor.App.Models
{
    public class OrderExternalData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
