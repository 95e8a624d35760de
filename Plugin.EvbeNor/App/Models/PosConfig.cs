/*
 * Holds the connection settings for the POS card service and the wallet ids it uses, serialized to
 * JSON and XML. Credentials are kept encrypted in CredentialsString and decrypted on every read,
 * using PluginContext.PluginConfig.Key split at ':' into password and IV. Login and Password read
 * through that property. ToAuthenticateData packs them with Address and Port into the client
 * config. WalletId prefers the demo wallet whenever one is set.
 */
using System;
using System.Xml.Serialization;
using Clients.BeInTouch.Models;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models.Configs;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Interfaces;
using Serilog;

namespace Plugin.EvbeNor.App.Models
{
    public class PosConfig : IPosConfig
    {
        [JsonProperty("wallet_id")]
        [XmlElement(ElementName = "WalletId")]
        public Guid LoadedWalletId { get; set; }
        [JsonIgnore]
        [XmlIgnore]
        public Guid WalletId
        {
            // Example: with DemoWalletId set, reads return the demo id even though LoadedWalletId
            // holds the loaded one. A write goes only to LoadedWalletId, so it has no visible
            // effect while a demo id is present.
            get => DemoWalletId ?? LoadedWalletId;
            set => LoadedWalletId = value;
        }
        /// <summary>
        /// NullValueHandling.Ignore leaves the demo wallet out of JSON when it is null, and
        /// WalletId then falls back to the loaded id.
        /// </summary>
        [JsonProperty("demo_wallet_id", NullValueHandling = NullValueHandling.Ignore)]
        [XmlElement]
        public Guid? DemoWalletId { get; set; }
        [JsonProperty("deposit_wallet_id")]
        [XmlElement]
        public Guid? DepositWalletId { get; set; }
        
        [JsonProperty("credentials")]
        [XmlElement]
        public string CredentialsString { get; set; }
        [JsonIgnore]
        [XmlIgnore]
        public Credentials Credentials
        {
            get
            {
                try
                {
                    // A non-blank encrypted string takes precedence over any value assigned
                    // through the setter.
                    if (!string.IsNullOrWhiteSpace(CredentialsString))
                    {
                        // Key must look like "password:iv". A key without ':' makes index 1 throw,
                        // which the catch turns into null. Any text after a second ':' is ignored.
                        // The key is split twice per read, once for each half.
                        return JsonConvert.DeserializeObject<Credentials>(
                            Cryptography.Decrypt(
                                CredentialsString, 
                                PluginContext.PluginConfig.Key.Split(':')[0],
                                PluginContext.PluginConfig.Key.Split(':')[1])
                        );
                    }

                    // Returns the value assigned through the setter. That value lives only in this
                    // field and is never serialized.
                    return _credentials;
                }
                catch (Exception e)
                {
                    // Any failure in decryption or JSON parsing is logged and yields null, so
                    // callers never see an exception from this getter.
                    Log.Error(e, e.Message);
                    return null;
                }
            }
            set => _credentials = value;
        }
        
        [JsonProperty("pos_enabled")]
        [XmlElement]
        public bool? IsEnabled { get; set; }
        
        [JsonProperty("pos_address")]
        [XmlElement]
        public string Address { get; set; }
        
        [JsonProperty("pos_port")]
        [XmlElement]
        public int? Port { get; set; }
        
        [JsonProperty("pos_login")]
        [XmlElement]
        public string Login
        {
            // There is no setter, so the value always comes from Credentials. It is null when
            // there is no credentials string or it fails to decrypt.
            get => Credentials?.Login;
        }
        
        [JsonProperty("pos_password")]
        [XmlElement]
        public string Password
        {
            get => Credentials?.Password;
        }

        private Credentials _credentials;
        
        /// <summary>
        /// Each call reads Credentials twice, once for Password and once for Login, so the stored
        /// string is decrypted twice.
        /// </summary>
        public IIikoCardPosConfig ToAuthenticateData()
        {
            return new IikoCardPosConfig
            {
                Port = Port,
                Server = Address,
                Password = Password,
                Login = Login
            };
        }

        /// <summary>
        /// Default has no credentials or wallet ids, so Login and Password are null.
        /// </summary>
        public static PosConfig Default => new PosConfig
        {
            Address = "127.0.0.1",
            Port = 7001
        };
    }
}
