/*
 * Holds the plugin key, restaurant code, join link and pin, serialized to both JSON and XML.
 * PosConfig splits Key at ':' into the password and IV used to decrypt credentials.
 * ChequeTaskProcessor prints JoinUsUrl as a QR code.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    public class PluginConfig : IPluginConfig
    {
        [JsonProperty("key")]
        [XmlElement]
        public string Key { get; set; }
        
        [JsonProperty("restaurant_code")]
        [XmlElement]
        public string RestaurantCode { get; set; }

        [JsonProperty("join_us_url")]
        [XmlElement]
        public string JoinUsUrl { get; set; }

        [JsonProperty("pin")]
        [XmlElement]
        public string Pin { get; set; } = "PIN_PLACEHOLDER";

        /// <summary>
        /// Default leaves Key empty, so stored credentials cannot be decrypted until a key in the
        /// form password:iv is set.
        /// </summary>
        public static PluginConfig Default => new PluginConfig
        {
            JoinUsUrl = "http://",
            Key = "",
            RestaurantCode = "0000"
        };
    }
}
