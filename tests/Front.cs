using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using StandIns;
using StandIns.Front;

namespace Plugin.BeInTouch.Tests
{
    /// <summary>
    /// The plug-in started once for the tests, through EntryPoint as FrontHost does: a terminal on a
    /// temp data folder, the BeInTouch service and the POS server registered, the token written.
    /// </summary>
    public static class Front
    {
        public const string Token = FrontHost.Program.Token;
        public static readonly Guid WalletId = FrontHost.Program.WalletId;
        public static readonly LogWriter Output = new LogWriter();
        public static readonly Terminal Terminal;
        public static readonly BeInTouchService Service;
        public static readonly PosServer Pos;
        public static EntryPoint Plugin;
        private static int phones;

        static Front()
        {
            // Each run gets its own temp data folder, named with a new Guid, so files from an
            // earlier run are not read.
            Plugin = FrontHost.Program.Start(Path.Combine(Path.GetTempPath(), "beintouch-tests-" + Guid.NewGuid()), Output);
            Terminal = FrontHost.Program.Terminal;
            Service = FrontHost.Program.Service;
            Pos = FrontHost.Program.Pos;
        }

        public static string ConfigPath(string name) => Path.Combine(Terminal.GetConfigsDirectoryPath(), name);

        public static void WriteToken(string token)
            => File.WriteAllText(ConfigPath("bit_plugin_config.xml"), $"<BeInTouchConfig><Token>{token}</Token></BeInTouchConfig>");

        /// <summary>Stops the plug-in and starts a new one on a new kernel, so that the configs are read again.</summary>
        public static void Restart(Action beforeStart = null)
        {
            Plugin.Dispose();
            EvbeNor.PluginContext.ResetModule();
            // The hook runs after the module reset and before the new EntryPoint is built. This
            // lets a test change config files, such as the token, before the new plug-in starts.
            beforeStart?.Invoke();
            Plugin = new EntryPoint();
        }

        /// <summary>A guest with a phone no other test uses, with that balance at the POS.</summary>
        public static string Guest(decimal balance)
        {
            // Interlocked keeps the numbers unique when tests run in parallel. The first call
            // gives +79990000001.
            var phone = $"+7999{Interlocked.Increment(ref phones):0000000}";
            Terminal.AddClient(phone, "Гость");
            Pos.SetBalance(phone, WalletId, balance);
            return phone;
        }

        public static IOrder OrderWithGuest(decimal sum, string phone)
        {
            var order = Terminal.CreateOrder(sum);
            Terminal.AddClientToOrder(Terminal.Cashier, order, Terminal.TryGetClientByPhone(Terminal.Cashier, phone));
            // Fetches the order again by id after the client is added, so callers see the order as
            // the terminal now holds it.
            return Terminal.TryGetOrderById(order.Id);
        }

        public static (int Status, string Body) Get(string pathAndQuery)
        {
            var request = WebRequest.CreateHttp("http://127.0.0.1:9002" + pathAndQuery);
            // With no proxy, the request goes straight to the local port.
            request.Proxy = null;
            try
            {
                using var response = (HttpWebResponse) request.GetResponse();
                return ((int) response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                // Error statuses come as a WebException carrying the response, and its status and
                // body are returned as for a success. Failures without a response propagate.
                return ((int) response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // Polls every 100 ms. It returns false only once the deadline passes with the
            // condition still false.
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>
    /// Collects all text written to it. Writes and reads lock the builder, so the writer can be
    /// used from several threads at once.
    /// </summary>
    public class LogWriter : TextWriter
    {
        private readonly StringBuilder text = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (text) text.Append(value);
        }

        public override void Write(string value)
        {
            lock (text) text.Append(value);
        }

        public string Text
        {
            get { lock (text) return text.ToString(); }
        }

        /// <summary>
        /// Regex.Escape makes the pipes and spaces of table rows match literally. Overlapping
        /// occurrences are not counted.
        /// </summary>
        public int Count(string value) => Regex.Matches(Text, Regex.Escape(value)).Count;
    }
}
