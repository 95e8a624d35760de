/*
 * Keeps a WebSocket connection to the configured server's cable path and handles the commands
 * pushed on the plugin monitor channel. Start builds the socket and wires its events. Connect sets
 * TLS 1.2, the token and the origin, and then subscribes. OnMessage passes each message to
 * HandleCommand, which picks a handler by the envelope's type, by context.content.command, or by
 * context.command. The check-in and bonus-spend handlers act on orders through PluginContext and
 * reply on the same channel with the transaction id; when they fail, they send an error reply
 * before rethrowing. An abnormal close triggers a reconnect after ten seconds.
 */
using Awesome.Iiko.WebSocket;
using Awesome.Iiko.WebSocket.Events;
using Awesome.Iiko.WebSocket.Models;
using Clients.BeInTouch.Models;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Extensions;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Linq;
using System.Security.Authentication;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Exceptions;

namespace Plugin.EvbeNor.App.Handlers
{
    public class WebSocketHandlerOld : IDisposable
    {
        #region Private Fields

        private const string CheckInActionName = "check_in";
        private const string BonusesSpendActionName = "bonuses_spend";
        private const string MessageCommandName = "message";
        private const string PluginMonitorChannelName = "PluginMonitorChannel";
        /// <summary>
        /// Null before Start and after Stop. WebSocketSend checks it, so anything sent while it is
        /// null is only logged.
        /// </summary>
        private WebSocket _webSocket;

        #endregion

        #region Public Constructors
        public WebSocketHandlerOld() { }
        #endregion

        #region Private Methods -> OnMessage

        private void OnMessage(object sender, MessageEventArgs e) => HandleCommand(e.Data);

        /// <summary>
        /// Decodes in three stages, and each returns once it finds its command. The first looks at
        /// the top-level type, the second at context.content.command, and the third at
        /// context.command, with context.Data as a nested JSON string. In the first two stages a
        /// NullReferenceException means the field is absent, so control moves on to the next stage.
        /// Any failure in the last stage is logged by the outer catch.
        /// </summary>
        private void HandleCommand(string data)
        {
            try
            {
                // Renaming the "message" key to "context" lets CommandObject.Context receive the
                // payload. Only these two spacings of the key are rewritten.
                data = data
                    .Replace("\"message\":{", "\"context\":{")
                    .Replace("\"message\": {", "\"context\": {");
                // The check runs on the raw text. Any message containing get_orders anywhere,
                // whether in a command name or in the data, is dropped before parsing.
                if (data.Contains("get_orders"))
                {
                    Log.Information("Команда была намеренно проигнорирована. {Data}", data);
                    return;
                }
                // A null Type simply matches no case. A null obj throws in the switch, and the
                // NullReferenceException catch swallows it.
                var obj = JsonConvert.DeserializeObject<CommandObject>(data);
                try
                {
                    switch (obj.Type)
                    {
                        case "ping":
                            Command_Ping();
                            return;

                        case "welcome":
                            Command_Welcome();
                            return;

                        case "confirm_subscription":
                            Command_ConfirmSubscription();
                            return;
                    }
                }
                catch (NullReferenceException)
                {
                    // Если type не содержится в obj 
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Other command error. {@Data}", data);
                }

                try
                {
                    var commandData = obj.Context.Content.Command;
                    var dataObject = obj.Context.Content.Data;

                    // Only update_pos_data is handled at this level. Other values fall through to
                    // the next stage.
                    switch (commandData)
                    {
                        case "update_pos_data":
                            Command_UpdatePosData(dataObject);
                            return;
                    }
                }
                catch (NullReferenceException)
                {
                    // Если context.content.command не содержится в obj 
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Other command error. {@Data}", data);
                }

                // Context.Data is itself a JSON string, so it is parsed a second time into
                // DataObject. A null Context here throws into the outer catch.
                var command = obj.Context.Command;
                var strToJson = obj.Context.Data;
                var args = JsonConvert.DeserializeObject<DataObject>(strToJson);

                Log.Information("Get WS-command {Command} : {@Data}", command, data);

                // Commands other than check_in and bonuses_spend are only logged. Both handled
                // commands read the transaction id and the order id from args.
                switch (command)
                {
                    case CheckInActionName:
                        Command_CheckIn(args.TransactionId, args.Args.OrderIikoId, args.Args.GuestPhone);
                        return;

                    case BonusesSpendActionName:
                        Command_BonusesSpend(args.TransactionId, args.Args.OrderIikoId);
                        return;

                    default:
                        UnknownCommand(strToJson);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Other command error. {@Data}", data);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sends the text as it is. While no socket exists, the message is logged as a warning and
        /// dropped.
        /// </summary>
        public void WebSocketSend(string msg)
        {
            if (_webSocket != null)
            {
                Log.Information("Send WS-message: {Msg}", msg);
                _webSocket.Send(msg);
            }
            else
            {
                Log.Warning("WS-message not send: {Msg}", msg);
            }
        }

        #endregion

        #region Private Methods -> OnClose, OnError, OnOpen

        private void OnClose(object sender, CloseEventArgs e)
        {
            Log.Information("WebSocket close:\nReason:{Reason}\nCode:{Code}", e.Reason, e.Code);
            // 1006 is the WebSocket close code for a connection lost without a close frame. Only
            // that code reconnects, after a ten-second sleep on the event's thread. Any other
            // close code ends the connection for good.
            if (e.Code == 1006)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                Connect();
            }
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            Log.Error(e.Exception, "WebSocket. OnError: {Message}", e.Message);
        }

        private void OnOpen(object sender, EventArgs e)
        {
            Log.Information("WebSocket open connection");
        }

        #endregion

        #region Public Methods -> Start, Stop

        /// <summary>
        /// Returns the handler itself so creation and start can be chained. The URL keeps the
        /// configured server's scheme, host and port, and replaces the path with cable.
        /// </summary>
        public WebSocketHandlerOld Start()
        {
            _webSocket = new WebSocket(new UriBuilder(PluginContext.BeInTouchConfig.Server)
            {
                Path = "cable"
            }.Uri.AbsoluteUri);

            _webSocket.OnMessage += OnMessage;
            _webSocket.OnClose += OnClose;
            _webSocket.OnError += OnError;
            _webSocket.OnOpen += OnOpen;

            //do connection
            Connect();

            return this;
        }

        /// <summary>
        /// Closes the socket before disposing it, and clears the field so WebSocketSend stops
        /// sending.
        /// </summary>
        public void Stop()
        {
            _webSocket?.Close();
            _webSocket?.Dispose();
            _webSocket = null;
        }

        #endregion

        #region Private Methods -> Connect

        /// <summary>
        /// Used both for the first connection and for each reconnect after an abnormal close, so
        /// the settings are applied again every time. Failures are only logged, so Start returns
        /// normally even when the server can't be reached.
        /// </summary>
        private void Connect()
        {
            try
            {
                _webSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                _webSocket.Token = PluginContext.BeInTouchConfig.Token;
                // The origin is the server root: an empty path leaves only the scheme, host and
                // port.
                _webSocket.Origin = new UriBuilder(PluginContext.BeInTouchConfig.Server)
                {
                    Path = ""
                }.Uri.AbsoluteUri;

                Log.Information("WebSocket try connect:\nURL:'{Url}'\nOrigin:'{Origin}'",
                    _webSocket.Url, _webSocket.Origin);

                _webSocket.Connect();

                // The channel identifier is embedded as a JSON string inside the JSON object, for
                // example identifier: "{\"channel\":\"PluginMonitorChannel\"}".
                WebSocketSend(new
                {
                    command = "subscribe",
                    identifier = $"{{\"channel\":\"{PluginMonitorChannelName}\"}}",
                }.ToJson(Newtonsoft.Json.Formatting.Indented));

                Log.Information("WebSocket connect:\nURL:'{Url}'\nOrigin:'{Origin}'",
                    _webSocket.Url, _webSocket.Origin);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WebSocket connect error");
            }
        }

        #endregion

        #region Private Methods -> Command_

        /// <summary>
        /// Ping and welcome need no action. Matching them only keeps them from reaching the later
        /// stages.
        /// </summary>
        private void Command_Ping()   { }
        private void Command_Welcome() { }
        private void Command_ConfirmSubscription() => Log.Information("WebSocket confirm subscription");

        /// <summary>
        /// Writes the new address, port, enabled flag and credentials into the shared PosConfig.
        /// Whatever reads PosConfig afterwards sees the new values.
        /// </summary>
        private void Command_UpdatePosData(DataObject data)
        {
            PluginContext.PosConfig.CredentialsString = data.PosCredentials;
            PluginContext.PosConfig.Address = data.PosAddress;
            PluginContext.PosConfig.Port = data.PosPort;
            PluginContext.PosConfig.IsEnabled = data.PosEnabled;
            PluginContext.PosConfig.Credentials = new Credentials
            {
                Login = data.PosLogin,
                Password = data.PosPassword
            };

            Log.Information("Перезапуск PosApi с новыми параметрами: {Address}:{Port}", data.PosAddress, data.PosPort);
        }

        /// <summary>
        /// When the id is not a live order, it calls AsWithBonuses on each non-deleted order whose
        /// GetParentId equals that id, and logs this case as an error. With no such order, it
        /// throws EntityNotFoundException. Every outcome replies on the channel with the
        /// transaction id, and failures also carry ErrorCode and ErrorMessage.
        /// </summary>
        private void Command_BonusesSpend(Guid transactionId, Guid orderIikoId)
        {
            try
            {
                if (PluginContext.Operations.TryGetOrderById(orderIikoId) == null)
                {
                    // The query is lazy, so Any, ToList and Select each enumerate GetOrders again.
                    var childOrders = PluginContext.Operations
                        .GetOrders(isDeleted: false, deletedWithWriteoff: false)
                        .Where(item => item.GetParentId() == orderIikoId);

                    if (childOrders.Any())
                    {
                        childOrders.ToList()
                            .ForEach(item => item.AsWithBonuses());

                        Log.Error(
                            "Произведено списание баллов через приложение гостя (или чат бот) в сплит заказ.\n" +
                            "Id исходного заказа: {ParentOrderId}\n" +
                            "Id дочерних заказов: {childOrderIds}",
                            orderIikoId, childOrders.Select(item => item.Id).ToArray()
                        );

                        // The identifier and data are serialized to JSON strings first and then
                        // nested in the outer object, so the receiver has to parse them a second
                        // time. For example, data becomes
                        // "{\"action\":\"bonuses_spend\",\"args\":{\"TransactionId\":\"...\"}}".
                        var response = new
                        {
                            command = MessageCommandName,
                            identifier = new
                            {
                                channel = PluginMonitorChannelName,
                            }.ToJson(Newtonsoft.Json.Formatting.None),
                            data = new
                            {
                                action = BonusesSpendActionName,
                                args = new
                                {
                                    TransactionId = transactionId
                                }
                            }.ToJson(Newtonsoft.Json.Formatting.None)
                        }.ToJson(Newtonsoft.Json.Formatting.None);
                        WebSocketSend(response);
                    }
                    else throw new EntityNotFoundException(orderIikoId, typeof(IOrder));
                }
                else
                {
                    PluginContext.Operations.GetOrderById(orderIikoId)
                        .AsWithBonuses();
                    var response = new
                    {
                        command = MessageCommandName,
                        identifier = new
                        {
                            channel = PluginMonitorChannelName,
                        }.ToJson(Newtonsoft.Json.Formatting.None),
                        data = new
                        {
                            action = BonusesSpendActionName,
                            args = new
                            {
                                TransactionId = transactionId
                            }
                        }.ToJson(Newtonsoft.Json.Formatting.None)
                    }.ToJson(Newtonsoft.Json.Formatting.None);
                    WebSocketSend(response);
                }
            }
            catch (Exception exception)
            {
                var response = new
                {
                    command = MessageCommandName,
                    identifier = new
                    {
                        channel = PluginMonitorChannelName,
                    }.ToJson(Newtonsoft.Json.Formatting.None),
                    data = new
                    {
                        action = BonusesSpendActionName,
                        ErrorCode = exception.HResult,
                        ErrorMessage = exception.Message,
                        args = new
                        {
                            TransactionId = transactionId
                        }
                    }.ToJson(Newtonsoft.Json.Formatting.None)
                }.ToJson(Newtonsoft.Json.Formatting.None);
                // The error reply is sent before rethrowing, so the backend gets an answer even
                // when HandleCommand then logs the exception. EntityAlreadyInUseException is
                // answered but not rethrown.
                WebSocketSend(response);
                if (!(exception is EntityAlreadyInUseException))
                    throw;
            }
        }

        /// <summary>
        /// Builds the success reply first. It then pushes the bonus limit and the guest phone to
        /// the orders client, each in its own try, so one failure doesn't block the other or the
        /// reply. Those failures are logged only at Information level. CustomerVisits is always
        /// sent as 0.
        /// </summary>
        private void SendCheckinDataToBackend(Guid transactionId, Guid orderIikoId, string guestPhone, decimal maxSum)
        {
            var checkinResponse = new
            {
                command = MessageCommandName,
                identifier = new
                {
                    channel = PluginMonitorChannelName,
                }.ToJson(Newtonsoft.Json.Formatting.None),
                data = new
                {
                    action = CheckInActionName,
                    args = new
                    {
                        TransactionId = transactionId,
                        Data = new
                        {
                            BonusesSpend = maxSum,
                            CustomerVisits = 0
                        }
                    }
                }.ToJson(Newtonsoft.Json.Formatting.None)
            }.ToJson(Newtonsoft.Json.Formatting.None);

            try
            {
                PluginContext.OrdersClient.SetBonusLimit(orderIikoId, maxSum);
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Отправка бонусных лимитов во время чекина закончилась ошибкой: {ErrorMessage}", ex.Message);
            }

            try
            {
                PluginContext.OrdersClient.SetGuest(orderIikoId, guestPhone);
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Отправка информации о госте во время чекина закончилась ошибкой: {ErrorMessage}", ex.Message);
            }

            WebSocketSend(checkinResponse);
        }

        /// <summary>
        /// DoCheckIn works from the order id and outputs maxSum, which becomes BonusesSpend in the
        /// reply. Errors follow the same reply-then-rethrow pattern as Command_BonusesSpend.
        /// </summary>
        private void Command_CheckIn(Guid transactionId, Guid orderIikoId, string guestPhone)
        {
            try
            {
                orderIikoId.DoCheckIn(guestPhone, out decimal maxSum);
                SendCheckinDataToBackend(transactionId, orderIikoId, guestPhone, maxSum);
            }
            catch (Exception exception)
            {
                var errorMessage = new
                {
                    command = MessageCommandName,
                    identifier = new
                    {
                        channel = PluginMonitorChannelName,
                    }.ToJson(Newtonsoft.Json.Formatting.None),
                    data = new
                    {
                        action = CheckInActionName,
                        ErrorCode = exception.HResult,
                        ErrorMessage = exception.Message,
                        args = new
                        {
                            TransactionId = transactionId
                        }
                    }.ToJson(Newtonsoft.Json.Formatting.None)
                }.ToJson(Newtonsoft.Json.Formatting.None);

                WebSocketSend(errorMessage);
                if (!(exception is EntityAlreadyInUseException))
                    throw;
            }
        }

        private void UnknownCommand(string data) => Log.Information("WebSocket unknown command data:{Data}", data);

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the socket, and the finalizer's call with false does
        /// nothing. Unlike Stop, this neither closes the socket nor clears the field.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _webSocket?.Dispose();
            }
        }

        ~WebSocketHandlerOld()
        {
            Dispose(false);
        }

        #endregion
    }
}
