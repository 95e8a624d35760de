// Stand-in for the BeInTouch service (a server that commands the terminals; it can't be reached
// from here): plain, in process. It holds one restaurant's data, checks the token, records the
// terminals that connect, keeps what it is sent, and on its cable (/cable, in ActionCable's form)
// pushes check_in, bonuses_spend and update_pos_data to the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Awesome.Iiko.WebSocket.Models;
using Clients.BeInTouch.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class BeInTouchService
    {
        private const string Identifier = "{\"channel\":\"PluginMonitorChannel\"}";
        private readonly List<CableConnection> cables = new List<CableConnection>();

        public string Token { get; set; }
        public string RestaurantCode { get; set; }
        public string JoinUsUrl { get; set; }
        /// <summary>"32 chars:16 chars": the AES key and IV the credentials are encrypted with.</summary>
        public string Key { get; set; }
        public string PosAddress { get; set; }
        public int PosPort { get; set; }
        public Guid WalletId { get; set; }
        public string PosLogin { get; set; }
        public string PosPassword { get; set; }

        /// <summary>The terminals that connected: ips, port, version, main, and whether still connected.</summary>
        public List<(string[] Ips, int Port, Version Version, bool IsMain, bool Connected)> Terminals { get; } = new List<(string[], int, Version, bool, bool)>();

        /// <summary>Everything the plug-in sent, by route: orders, guest, bonus_limit, delete_order, order_groups, cable.</summary>
        public List<(string Route, string Body)> Received { get; } = new List<(string, string)>();

        public IEnumerable<string> ReceivedOn(string route)
        {
            lock (Received) return Received.Where(item => item.Route == route).Select(item => item.Body).ToList();
        }

        public ConnectResponse Connect(string token, string[] ips, int port, Version version, bool isMainTerminal)
        {
            if (token != Token) return new ConnectResponse();
            lock (Terminals) Terminals.Add((ips, port, version, isMainTerminal, true));
            return new ConnectResponse
            {
                IsSuccess = true,
                RestaurantCode = RestaurantCode,
                JoinUsUrl = JoinUsUrl,
                Key = Key,
                PosEnabled = true,
                PosAddress = PosAddress,
                PosPort = PosPort,
                WalletId = WalletId,
                CredentialsString = EncryptedCredentials(PosLogin, PosPassword)
            };
        }

        public void Disconnect(string token)
        {
            if (token != Token) return;
            lock (Terminals)
            {
                for (var i = 0; i < Terminals.Count; i++)
                    Terminals[i] = (Terminals[i].Ips, Terminals[i].Port, Terminals[i].Version, Terminals[i].IsMain, false);
            }
        }

        public HttpStatusCode Receive(string token, string route, string body)
        {
            if (token != Token) return HttpStatusCode.Unauthorized;
            lock (Received) Received.Add((route, body));
            return HttpStatusCode.OK;
        }

        public CableConnection OpenCable(string token, string path, Action<string> toClient)
        {
            if (path != "/cable") throw new WebException($"No cable at {path}.", WebExceptionStatus.ProtocolError);
            if (token != Token) throw new WebException("The cable refused the token.", WebExceptionStatus.ProtocolError);
            var cable = new CableConnection(this, toClient);
            lock (cables) cables.Add(cable);
            return cable;
        }

        public void PushCheckIn(Guid orderId, string guestPhone)
            => PushCommand("check_in", new DataObject { TransactionId = Guid.NewGuid(), Args = new ArgsObject { OrderIikoId = orderId, GuestPhone = guestPhone } });

        public void PushBonusesSpend(Guid orderId)
            => PushCommand("bonuses_spend", new DataObject { TransactionId = Guid.NewGuid(), Args = new ArgsObject { OrderIikoId = orderId } });

        public void PushUpdatePosData(string address, int port, string login, string password)
        {
            PosAddress = address;
            PosPort = port;
            PosLogin = login;
            PosPassword = password;
            Push(new
            {
                identifier = Identifier,
                message = new
                {
                    content = new
                    {
                        command = "update_pos_data",
                        data = new DataObject
                        {
                            PosAddress = address,
                            PosPort = port,
                            PosEnabled = true,
                            PosLogin = login,
                            PosPassword = password,
                            PosCredentials = EncryptedCredentials(login, password)
                        }
                    }
                }
            });
        }

        private void PushCommand(string command, DataObject data)
            => Push(new { identifier = Identifier, message = new { command, data = JsonConvert.SerializeObject(data) } });

        private void Push(object message)
        {
            CableConnection[] open;
            lock (cables) open = cables.ToArray();
            foreach (var cable in open) cable.Send(message);
        }

        private string EncryptedCredentials(string login, string password)
        {
            var parts = Key.Split(':');
            using var aes = Aes.Create();
            using var encryptor = aes.CreateEncryptor(Encoding.UTF8.GetBytes(parts[0]), Encoding.UTF8.GetBytes(parts[1]));
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Credentials { Login = login, Password = password }));
            return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
        }

        public class CableConnection
        {
            private readonly BeInTouchService service;
            private readonly Action<string> toClient;

            public CableConnection(BeInTouchService service, Action<string> toClient)
            {
                this.service = service;
                this.toClient = toClient;
            }

            public void Start()
            {
                Send(new { type = "welcome" });
                // This stub sends one ping, right after the welcome; an ActionCable server keeps
                // sending such a ping, carrying the Unix time, every three seconds while the
                // connection stays open.
                Send(new { type = "ping", message = DateTimeOffset.Now.ToUnixTimeSeconds() });
            }

            public void Send(object message) => toClient(JsonConvert.SerializeObject(message));

            /// <summary>A frame from the plug-in: a subscription is confirmed, a message is kept.</summary>
            public void Receive(string frame)
            {
                var json = JObject.Parse(frame);
                // Only a subscribe is acted on here; an unsubscribe or any other command is stored
                // like a message under the route cable, whereas an ActionCable server drops the
                // subscription on unsubscribe and hands message frames to the channel's action.
                if ((string) json["command"] == "subscribe" && ((string) json["identifier"])?.Contains("PluginMonitorChannel") == true)
                    Send(new { identifier = Identifier, type = "confirm_subscription" });
                else
                    service.Receive(service.Token, "cable", frame);
            }

            public void Close()
            {
                lock (service.cables) service.cables.Remove(this);
            }
        }
    }
}
