/*
 * Runs a request listener on port 9002 of every interface and hands each authorized request, by
 * route, to one of the Action properties. WebServerEngine raises OnRoute for each request. OnRoute
 * checks the token and picks a route method, which reads the query parameters and invokes its
 * action with the client socket. On success nothing else answers the request, so the action writes
 * the reply itself. Each route method catches its own failures and answers with an internal server
 * error. An action left unassigned makes its route's Invoke throw, and the request ends as such an
 * error.
 */
using Plugin.EvbeNor.App.WebServer.Base;
using RestSharp;
using Serilog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Plugin.EvbeNor.App.Handlers
{
    public class WebServer
    {
        #region Public Properties

        /// <summary>
        /// Null while stopped. Start creates the engine and Stop drops it, and Start uses this
        /// field to tell whether the server is already running.
        /// </summary>
        public WebServerEngine WebServerEngine { get; set; }
        /// <summary>
        /// Receives the socket, order id, guest phone and key, in that order.
        /// </summary>
        public Action<Socket, Guid, string, string> AddGuestAction { get; set; }
        public Action<Socket, Guid> OrderPaymentLimitAction { get; set; }
        public Action<Socket, Guid> SetOrderToBillAction { get; set; }
        public Action<Socket, Guid> GetBonusLimitsAction { get; set; }
        public Action<Socket, Guid> BonusesSpendAction { get; set; }
        public Action<Socket, Guid> OrderToBillAction { get; set; }
        public Action<Socket, Guid> GetOrdersAction { get; set; }
        public Action<Socket> GetPaymentTypesAction { get; set; }

        #endregion

        #region Public Constructors

        public WebServer()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Waits five seconds between stopping and starting a new engine on the same port. The
        /// calling thread blocks during the wait.
        /// </summary>
        public void Restart()
        {
            this.Stop();
            Thread.Sleep(TimeSpan.FromSeconds(5));
            this.Start();
        }

        /// <summary>
        /// Does nothing when an engine already exists, so repeated calls don't start a second
        /// listener. The timeout value is passed to the engine as it is.
        /// </summary>
        public void Start()
        {
            if (WebServerEngine == null)
            {
                WebServerEngine = new WebServerEngine();
                // The handler is attached before the engine starts, so the first request already
                // reaches OnRoute.
                WebServerEngine.OnRoute += OnRoute;
                WebServerEngine.Start(
                    ipAddress: IPAddress.Any,
                    port: 9002,
                    timeout: 5
                );
            }
        }

        public void Stop()
        {
            // Works when no engine exists. Clearing the field lets the next Start build a new
            // engine.
            WebServerEngine?.Stop();
            WebServerEngine = null;
        }

        #endregion

        #region Private Methods

        private void OnRoute(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                // A request without a token is compared using the default "None". Any mismatch
                // with the configured token gets a forbidden reply, and no action runs.
                var accessToken = args.RequestParams.GetParam("token", "None");
                if (PluginContext.BeInTouchConfig.Token != accessToken)
                {
                    webServer.Send_Forbidden(clientSocket, "Access 'token' is not correct or empty.");
                    return;
                }

                // Routes must match exactly, including case. The two /v1/order routes read
                // order_id, while the others read orderId.
                switch (args.RequestParams.Route)
                {
                    case "/v1/order/to_bill":
                        OrderToBill_route(webServer, clientSocket, args);
                        break;
                    case "/v1/order/payment_limit":
                        OrderPaymentLimit_route(webServer, clientSocket, args);
                        break;
                    case "/bonuses_spend":
                        BonusesSpend_route(webServer, clientSocket, args);
                        break;
                    case "/orders":
                        GetOrders_route(webServer, clientSocket, args);
                        break;
                    case "/add_guest":
                        AddGuest_route(webServer, clientSocket, args);
                        break;
                    case "/get_payments":
                        GetPaymentTypes_route(webServer, clientSocket);
                        break;
                    case "/get_bonus_limits":
                        GetBonusLimits_route(webServer, clientSocket, args);
                        break;
                    case "/set_order_to_bill":
                        SetOrderToBill_route(webServer, clientSocket, args);
                        break;
                    default:
                        Log.Warning("Route {Route} is not implemented.", args.RequestParams.Route);
                        webServer.Send_NotImplemented(clientSocket,
                            $"Route '{args.RequestParams.Route}' is not implemented.");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                webServer.Send_InternalServerError(clientSocket, ex.Message);
            }
        }

        /// <summary>
        /// Reads order_id, which defaults to Guid.Empty when absent, and passes it to
        /// OrderToBillAction. Every failure except EntityAlreadyInUseException is logged, but all
        /// failures, that one included, get an error reply. The reply is a TemplateResponce
        /// carrying the exception's type name and message.
        /// </summary>
        private void OrderToBill_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderGuid = args.RequestParams.GetParam("order_id", Guid.Empty);

                OrderToBillAction.Invoke(clientSocket, orderGuid);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "OrderToBill", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error,
                    Error = exception.GetType().Name,
                    ErrorMessage = exception.Message
                });
            }
        }

        /// <summary>
        /// Follows the same pattern as OrderToBill_route for OrderPaymentLimitAction, including the
        /// structured error reply.
        /// </summary>
        private void OrderPaymentLimit_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderGuid = args.RequestParams.GetParam("order_id", Guid.Empty);

                OrderPaymentLimitAction.Invoke(clientSocket, orderGuid);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "OrderPaymentLimit", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error,
                    Error = exception.GetType().Name, 
                    ErrorMessage = exception.Message
                });
            }
        }

        /// <summary>
        /// Reads orderId rather than order_id. Errors still go back as a structured
        /// TemplateResponce, like those of the /v1 routes.
        /// </summary>
        private void BonusesSpend_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderGuid = args.RequestParams.GetParam("orderId", Guid.Empty);

                BonusesSpendAction.Invoke(clientSocket, orderGuid);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "BonusesSpend", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error,
                    Error = exception.GetType().Name, ErrorMessage = exception.Message});
            }
        }

        /// <summary>
        /// From here on, the routes answer failures with the bare exception message instead of a
        /// TemplateResponce.
        /// </summary>
        private void GetOrders_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderGuid = args.RequestParams.GetParam("orderId", Guid.Empty);

                GetOrdersAction.Invoke(clientSocket, orderGuid);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "GetOrders", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        /// <summary>
        /// The guest parameter holds the phone and defaults to an empty string. Example: a request
        /// with orderId and guest but no key invokes AddGuestAction with PluginConfig.Key.
        /// </summary>
        private void AddGuest_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderGuid = args.RequestParams.GetParam("orderId", Guid.Empty);
                var phone = args.RequestParams.GetParam("guest", string.Empty);
                // The cast gives the default a string type, so a missing key yields null and ??
                // takes the configured key. A key that is present, even if empty, is used as it
                // is.
                var key = args.RequestParams.GetParam("key", (string)null) ?? PluginContext.PluginConfig.Key;
                AddGuestAction.Invoke(clientSocket, orderGuid, phone, key);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "AddGuest", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        /// <summary>
        /// Reads no parameters. GetPaymentTypesAction receives only the socket.
        /// </summary>
        private void GetPaymentTypes_route(WebServerEngine webServer, Socket clientSocket)
        {
            try
            {
                GetPaymentTypesAction.Invoke(clientSocket);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "GetPaymentTypes", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        /// <summary>
        /// Reads orderId and passes it to GetBonusLimitsAction. Errors are answered with the plain
        /// message.
        /// </summary>
        private void GetBonusLimits_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderGuid = args.RequestParams.GetParam("orderId", Guid.Empty);

                GetBonusLimitsAction.Invoke(clientSocket, orderGuid);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "GetBonusLimits", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        /// <summary>
        /// Reads orderId for SetOrderToBillAction, unlike OrderToBill_route, which reads order_id.
        /// </summary>
        private void SetOrderToBill_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderGuid = args.RequestParams.GetParam("orderId", Guid.Empty);

                SetOrderToBillAction.Invoke(clientSocket, orderGuid);
            }
            catch (Exception exception)
            {
                if (!(exception is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
                        "SetOrderToBill", exception.Message);
                }
                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        #endregion
    }
}
