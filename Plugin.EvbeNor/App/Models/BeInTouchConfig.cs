/*
 * Holds the auth token and server address and turns them into BeInTouchSettings for the client. It
 * also supplies defaults. Server is skipped by XML serialization, so only Token survives an XML
 * round trip.
 */
using System;
using System.Xml.Serialization;
using Clients.BeInTouch.Models;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    public class BeInTouchConfig : IBeInTouchConfig
    {
        [JsonProperty("plugin_auth_token")]
        [XmlElement]
        public string Token { get; set; }
        [JsonProperty("server")]
        [XmlIgnore]
        public string Server { get; set; }
        public BeInTouchSettings ToBeInTouchSettings()
        {
            // new Uri throws if Server is null or not an absolute URI, so Server must be set
            // before this call.
            return new BeInTouchSettings
            {
                AuthToken = Token,
                BaseUri = new Uri(Server)
            };
        }

        public static BeInTouchConfig Default => new BeInTouchConfig
        {
            Server = "https://api.beintouch.ru",
            Token = ""
        };
    }
}
