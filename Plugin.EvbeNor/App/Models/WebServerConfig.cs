/*
 * Holds the embedded web server's port and IP list and the demo-mode settings, serialized to JSON
 * and XML. Default gives port 9002, demo mode off and empty strings and lists.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    public class WebServerConfig : IWebServerConfig
    {
        [JsonProperty("demo_ip")]
        [XmlElement]
        public string DemoIp { get; set; }
        [JsonProperty("demo")]
        [XmlElement]
        public bool EnabledDemo { get; set; }
        [JsonProperty("port")]
        [XmlElement]
        public int Port { get; set; }
        /// <summary>
        /// WebServerEngine.Start logs each entry plus localhost as an http URI on the server port.
        /// The array must not be null at that point.
        /// </summary>
        [JsonProperty("ips")]
        [XmlElement]
        public string[] Ips { get; set; }

        public static WebServerConfig Default
        {
            get
            {
                return new WebServerConfig
                {
                    DemoIp = "",
                    EnabledDemo = false,
                    Port = 9002,
                    Ips = new string[] { }
                };
            }
        }
    }
}
