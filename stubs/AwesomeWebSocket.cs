// Stand-in for the maker's WebSocket library (Awesome.Iiko.WebSocket, not served): connects to the
// BeInTouch service stand-in registered at the URL's host, sending the Token with the connect; a
// connect that can't be made throws.
using System;
using System.Security.Authentication;
using Awesome.Iiko.WebSocket.Events;
using Newtonsoft.Json;
using StandIns;

namespace Awesome.Iiko.WebSocket
{
    public class SslConfiguration
    {
        public SslProtocols EnabledSslProtocols { get; set; }
    }

    public class WebSocket : IDisposable
    {
        private BeInTouchService.CableConnection connection;

        public WebSocket(string url)
        {
            Url = new Uri(url);
        }

        public Uri Url { get; }
        public string Origin { get; set; }
        public string Token { get; set; }
        public SslConfiguration SslConfiguration { get; } = new SslConfiguration();

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<CloseEventArgs> OnClose;
        public event EventHandler<ErrorEventArgs> OnError;

        public void Connect()
        {
            connection = Network.Find<BeInTouchService>(Url).OpenCable(Token, Url.AbsolutePath,
                message => OnMessage?.Invoke(this, new MessageEventArgs { Data = message }));
            OnOpen?.Invoke(this, EventArgs.Empty);
            connection.Start();
        }

        public void Send(string data)
            => (connection ?? throw new InvalidOperationException("The WebSocket connection is not open.")).Receive(data);

        public void Close()
        {
            if (connection == null) return;
            connection.Close();
            connection = null;
            OnClose?.Invoke(this, new CloseEventArgs { Code = 1000, Reason = "Normal closure" });
        }

        public void Dispose() => Close();
    }
}

namespace Awesome.Iiko.WebSocket.Events
{
    public class MessageEventArgs : EventArgs
    {
        public string Data { get; set; }
    }

    public class CloseEventArgs : EventArgs
    {
        public ushort Code { get; set; }
        public string Reason { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public string Message { get; set; }
    }
}

namespace Awesome.Iiko.WebSocket.Models
{
    /// <summary>A cable message, its "message" read as "context".</summary>
    public class CommandObject
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("context")]
        public ContextObject Context { get; set; }
    }

    public class ContextObject
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>The command's arguments as a JSON string of a <see cref="DataObject"/>.</summary>
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("content")]
        public ContentObject Content { get; set; }
    }

    public class ContentObject
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("data")]
        public DataObject Data { get; set; }
    }

    public class DataObject
    {
        [JsonProperty("transaction_id")]
        public Guid TransactionId { get; set; }

        [JsonProperty("args")]
        public ArgsObject Args { get; set; }

        [JsonProperty("pos_credentials")]
        public string PosCredentials { get; set; }

        [JsonProperty("pos_address")]
        public string PosAddress { get; set; }

        [JsonProperty("pos_port")]
        public int? PosPort { get; set; }

        [JsonProperty("pos_enabled")]
        public bool? PosEnabled { get; set; }

        [JsonProperty("pos_login")]
        public string PosLogin { get; set; }

        [JsonProperty("pos_password")]
        public string PosPassword { get; set; }
    }

    public class ArgsObject
    {
        [JsonProperty("order_iiko_id")]
        public Guid OrderIikoId { get; set; }

        [JsonProperty("guest_phone")]
        public string GuestPhone { get; set; }
    }
}
