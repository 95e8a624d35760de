using System.Net.Sockets;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary>Событие обработки входящего запроса</summary>
    public delegate void EventOnRoute(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args);
}
