/*
 * Runs a minimal HTTP server on a raw IPv4 TCP socket, with the platform-compatibility analyzer
 * warning silenced. Start binds, listens and runs an accept loop on its own thread, which hands
 * each connection to a new thread. HandleTheRequest reads a single receive, takes the method and
 * URL from the request line and raises OnRoute with the still-open socket. A handler answers
 * through a Send_ method, and each Send_ writes a full response and then closes the socket. Stop
 * clears IsRunning, closes the listener and aborts the accept thread.
 */
#pragma warning disable CA1416
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Extensions;
using Serilog;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    public class WebServerEngine
    {
        private readonly Encoding _charEncoder = Encoding.UTF8;
        /// <summary>
        /// IsRunning blocks a second Start and is the accept loop's exit condition. Setting it
        /// false does not by itself wake a blocked Accept, which is why Stop also closes the
        /// socket.
        /// </summary>
        public bool IsRunning { get; set; }

        private Socket _serverSocket;
        private int _timeout;
        private Thread _requestListenerT;

        /// <summary>
        /// Raised on each connection's own thread, so handlers for different requests can run at
        /// the same time.
        /// </summary>
        public event EventOnRoute OnRoute;

        /// <summary>
        /// Returns false if the server is already running or the socket cannot be set up. It
        /// returns true once the accept thread has started. timeout is in seconds and applies to
        /// both receive and send.
        /// </summary>
        public bool Start(IPAddress ipAddress, int port, int timeout = 5)
        {
            const int maxConnections = 100;

            if (IsRunning)
            {
                return false;
            }

            // Example: the default of 5 seconds becomes 5000 milliseconds.
            _timeout = (int) TimeSpan.FromSeconds(timeout).TotalMilliseconds;

            try
            {
                // InterNetwork means ipAddress must be an IPv4 address, or Bind throws and Start
                // returns false.
                _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _serverSocket.Bind(new IPEndPoint(ipAddress, port));
                // Up to 100 connections can wait in the backlog before Accept picks them up.
                _serverSocket.Listen(maxConnections);
                _serverSocket.ReceiveTimeout = _timeout;
                _serverSocket.SendTimeout = _timeout;
                IsRunning = true;
            }
            catch (Exception ex)
            {
                ex.AddSentryTag("Source", nameof(WebServerEngine));
                Log.Error(ex, "Не удалось корректно запустить вебсервер: {ErrorMessage}", ex.Message);
                // Closing the partly set-up socket releases the port, so a later Start can bind it
                // again.
                _serverSocket?.Close();
                return false;
            }

            _requestListenerT = new Thread(() =>
            {
                while (IsRunning)
                {
                    try
                    {
                        // Accept blocks until a client connects. When Stop closes the listener,
                        // Accept throws SocketException, which is swallowed, and the loop then
                        // sees IsRunning false and exits.
                        var clientSocket = _serverSocket.Accept();
                        // Each connection gets its own thread, and the loop returns to Accept at
                        // once instead of waiting for the handler to finish.
                        var requestHandlerT = new Thread(() =>
                        {
                            // Accepted sockets do not reuse the listener's timeouts, so they are
                            // set again here. A stalled receive or send then throws after the
                            // timeout and lands in the catch below.
                            clientSocket.ReceiveTimeout = _timeout;
                            clientSocket.SendTimeout = _timeout;

                            try
                            {
                                HandleTheRequest(clientSocket);
                            }
                            catch (Exception ex)
                            {
                                ex.AddSentryTag("Source", nameof(WebServerEngine));
                                Log.Error(ex, "Не удалось корректно обработать запрос: {ErrorMessage}", ex.Message);
                                try
                                {
                                    // Closing here covers failures that escaped HandleTheRequest
                                    // without a response being sent. Close can itself throw, so it
                                    // has its own catch.
                                    clientSocket.Close();
                                }
                                catch (Exception exClose)
                                {
                                    exClose.AddSentryTag("Source", nameof(WebServerEngine));
                                    Log.Error(exClose, "Не удалось корректно закрыть соединение: {ErrorMessage}",
                                        exClose.Message);
                                }
                            }
                        });
                        requestHandlerT.Start();
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, ex.Message);
                    }
                }
            });
            _requestListenerT.Start();

            var uris = PluginContext.WebServerConfig.Ips
                .Append("localhost")
                .Select(item => new UriBuilder("http", item.ToString(), port).Uri)
                .ToArray();

            Log.Information("Webserver was started on: {@Uris}", uris);

            return true;
        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            // The flag is cleared before the socket is closed, so the SocketException that Close
            // causes in Accept ends the loop instead of starting another pass.
            IsRunning = false;
            try
            {
                _serverSocket.Close();
            }
            catch (Exception ex)
            {
                Log.Information("Не удалось корректно закрыть сокет: {ErrorMessage}", ex.Message);
            }

            _serverSocket = null;
            _requestListenerT.Abort();
            _requestListenerT = null;
            Log.Information("Web server was stopped");
        }

        private void HandleTheRequest(Socket clientSocket)
        {
            try
            {
                // Only what the first Receive returns, at most 10,240 bytes, is parsed, so the
                // request line must arrive in that chunk.
                var buffer = new byte[1024 * 10];
                var receivedCount = clientSocket.Receive(buffer);
                var strReceived = _charEncoder.GetString(buffer, 0, receivedCount);

                // The method is the text before the first space. With no space, IndexOf returns
                // -1, Substring throws, and the client gets a 500.
                var httpMethod = strReceived.Substring(0, strReceived.IndexOf(" ", StringComparison.Ordinal));

                // Example: for "GET /orders?id=5 HTTP/1.1", startIndex is 0+3+1 = 4. The last
                // "HTTP" is at 17, so length is 17-4-1 = 12, giving "/orders?id=5".
                var startIndex = strReceived.IndexOf(httpMethod, StringComparison.Ordinal) + httpMethod.Length + 1;
                var length = strReceived.LastIndexOf("HTTP", StringComparison.Ordinal) - startIndex - 1;

                var requestedUrl = strReceived.Substring(startIndex, length);

                Log.Information("{HttpMethod} {RequestedUrl}", httpMethod, requestedUrl);

                // The socket stays open after this call, and the subscriber is expected to reply
                // through one of the Send_ methods, which closes it.
                OnRoute?.Invoke(this, clientSocket, new RouteEventArgs {RequestParams = RequestParams.Parse(requestedUrl)});
            }
            catch (Exception ex)
            {
                ex.AddSentryTag("Source", nameof(WebServerEngine));
                Log.Error(ex, "Не удалось корректно обработать запрос на вебсервер: {ErrorMessage}", ex.Message);
                // The exception message becomes errorMessage in the 500 JSON body.
                Send_InternalServerError(clientSocket, ex.Message);
            }
        }

        /// <summary>
        /// The generic Send_ methods serialize value as indented JSON and send it with the named
        /// status. The string overloads wrap their text in an object with errorCode and
        /// errorMessage. Example: Send_NotFound(socket) sends errorCode 404 and errorMessage "Not
        /// Found".
        /// </summary>
        public void Send_BadRequest<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "400 Bad Request",
                "application/json; charset=utf-8"
            );
        }

        /// <summary>
        /// Both errorCode and the status line carry 400, so clients can read the status from either
        /// place.
        /// </summary>
        public void Send_BadRequest(Socket clientSocket, string text = "Bad Request")
        {
            Send_BadRequest(
                clientSocket,
                new
                {
                    errorCode = 400,
                    errorMessage = text
                }
            );
        }

        public void Send_Unauthorized<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "401 Unauthorized",
                "application/json; charset=utf-8"
            );
        }

        public void Send_Unauthorized(Socket clientSocket, string text = "Unauthorized")
        {
            Send_Unauthorized(
                clientSocket,
                new
                {
                    errorCode = 401,
                    errorMessage = text
                }
            );
        }

        public void Send_Forbidden<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "403 Forbidden",
                "application/json; charset=utf-8"
            );
        }

        public void Send_Forbidden(Socket clientSocket, string text = "Forbidden")
        {
            Send_Forbidden(
                clientSocket,
                new
                {
                    errorCode = 403,
                    errorMessage = text
                }
            );
        }

        public void Send_NotFound<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "404 Not Found",
                "application/json; charset=utf-8"
            );
        }

        public void Send_NotFound(Socket clientSocket, string text = "Not Found")
        {
            Send_NotFound(
                clientSocket,
                new
                {
                    errorCode = 404,
                    errorMessage = text
                }
            );
        }

        public void Send_TooManyRequests<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "429 Too Many Requests",
                "application/json; charset=utf-8"
            );
        }

        public void Send_TooManyRequests(Socket clientSocket, string text = "Too Many Requests")
        {
            Send_TooManyRequests(
                clientSocket,
                new
                {
                    errorCode = 429,
                    errorMessage = text
                }
            );
        }

        public void Send_InternalServerError<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "500 Internal Server Error",
                "application/json; charset=utf-8"
            );
        }

        public void Send_InternalServerError(Socket clientSocket, string text = "Internal Server Error")
        {
            Send_InternalServerError(
                clientSocket,
                new
                {
                    errorCode = 500,
                    errorMessage = text
                }
            );
        }

        public void Send_NotImplemented<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "501 Not Implemented",
                "application/json; charset=utf-8"
            );
        }

        public void Send_NotImplemented(Socket clientSocket, string text = "Not Implemented")
        {
            Send_NotImplemented(
                clientSocket,
                new
                {
                    errorCode = 501,
                    errorMessage = text
                }
            );
        }

        public void Send_BadGateway<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "502 Bad Gateway",
                "application/json; charset=utf-8"
            );
        }

        public void Send_BadGateway(Socket clientSocket, string text = "Bad Gateway")
        {
            Send_BadGateway(
                clientSocket,
                new
                {
                    errorCode = 502,
                    errorMessage = text
                }
            );
        }

        /// <summary>
        /// Wraps content in an envelope with errorCode 200, errorMessage "OK" and data. contentType
        /// only changes the header, and the body is always that JSON envelope.
        /// </summary>
        public void Send_Ok(Socket clientSocket, object content, string contentType = "application/json; charset=utf-8")
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(
                    new
                    {
                        errorCode = 200,
                        errorMessage = "OK",
                        data = content
                    }.ToJson(Formatting.Indented)
                ),
                "200 OK",
                contentType
            );
        }

        /// <summary>
        /// Sends value as-is without the envelope. For a reference-type argument whose static type
        /// is not object, a two-argument Send_Ok call resolves to this generic form rather than the
        /// enveloping one.
        /// </summary>
        public void Send_Ok<T>(Socket clientSocket, T value)
            where T : class
        {
            SendResponse(
                clientSocket,
                Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented)),
                "200 OK",
                "application/json; charset=utf-8"
            );
        }

        /// <summary>
        /// Sends the bytes unchanged, so the caller is responsible for encoding and matching
        /// contentType.
        /// </summary>
        public void SendOkResponse(Socket clientSocket, byte[] bContent, string contentType = "application/json; charset=utf-8")
        {
            SendResponse(clientSocket, bContent, "200 OK", contentType);
        }

        /// <summary>
        /// The text is encoded as UTF-8 before sending, so the header length counts bytes, not
        /// characters.
        /// </summary>
        public void SendResponse(Socket clientSocket, string strContent, string responseCode, string contentType)
        {
            var content = _charEncoder.GetBytes(strContent);

            SendResponse(clientSocket, content, responseCode, contentType);
        }

        /// <summary>
        /// Content-Length is the byte count of bContent, so a two-byte UTF-8 character counts as 2.
        /// The socket is closed after sending, so each connection carries exactly one response.
        /// Send failures are logged and the socket is still closed.
        /// </summary>
        public void SendResponse(
            Socket clientSocket,
            byte[] bContent,
            string responseCode,
            string contentType = "application/json; charset=utf-8"
        )
        {
            try
            {
                // Each header line ends in CRLF, and the extra CRLF after Content-Type marks the
                // start of the body.
                var response = _charEncoder.GetBytes(
                    "HTTP/1.1 " + responseCode + "\r\n" +
                    "Server: Plugin\r\n" +
                    "Content-Length: " + bContent.Length + "\r\n" +
                    "Connection: close\r\n" +
                    "Connection: close\r\n" +
                    "Content-Type: " + contentType + "\r\n\r\n"
                );

                clientSocket.Send(response);
                clientSocket.Send(bContent);
                clientSocket.Close();
            }
            catch (Exception ex)
            {
                ex.AddSentryTag("Source", nameof(WebServerEngine));
                Log.Error(ex, "Не удалось корректно отправить ответ: {ErrorMessage}", ex.Message);
                clientSocket.Close();
            }
        }
    }
}
