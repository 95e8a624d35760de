// Stand-in for the network between the terminal and the servers it talks to (none can be reached
// from here): the stand-in servers register at an address, and the client stand-ins deliver each
// call to the server registered there, in process. No server there: the call is refused.
using System;
using System.Collections.Concurrent;
using System.Net;

namespace StandIns
{
    public static class Network
    {
        private static readonly ConcurrentDictionary<string, object> Servers = new ConcurrentDictionary<string, object>();

        public static void Register(string host, int port, object server) => Servers[Key(host, port)] = server;

        public static void Register(Uri address, object server) => Register(address.Host, address.Port, server);

        /// <summary>The server at the address, or a refused connection.</summary>
        public static T Find<T>(string host, int? port) where T : class
            => Servers.TryGetValue(Key(host, port ?? 0), out var server) && server is T found
                ? found
                : throw new WebException($"Connection refused: {host}:{port}", WebExceptionStatus.ConnectFailure);

        public static T Find<T>(Uri address) where T : class => Find<T>(address.Host, address.Port);

        private static string Key(string host, int port) => $"{host?.ToLowerInvariant()}:{port}";
    }
}
