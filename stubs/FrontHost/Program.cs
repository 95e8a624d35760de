// The start (stand-in for iikoFront loading the plug-in): makes the data folder, the terminal, the
// BeInTouch service and the iikoCard POS server, writes the restaurant's token into the configs folder
// when it is missing (as the installer does), creates Plugin.EntryPoint and reads the cashier's and
// the service's commands from standard input, printing what happens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.EvbeNor.App.Helpers.Config;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using StandIns;
using StandIns.Front;

namespace FrontHost
{
    public static class Program
    {
        public const string Token = "restaurant-token-0001";
        public static readonly Guid WalletId = Guid.Parse("6f1c2a52-5d0e-4c1b-9a43-3f1f5a1b2c01");
        private static readonly Dictionary<int, Guid> Orders = new Dictionary<int, Guid>();
        public static Terminal Terminal { get; private set; }
        public static BeInTouchService Service { get; private set; }
        public static PosServer Pos { get; private set; }

        public static void Main(string[] args)
        {
            var dataFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "Plugin.BeInTouch.FrontHost");
            Console.WriteLine($"FrontHost: data folder {dataFolder}, token {Token}");
            var plugin = Start(dataFolder, Console.Out);
            Console.WriteLine("FrontHost: plug-in loaded; commands: client, order, guest, bill, pay, storno, delete, split, session, orders, bit, quit");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (words[0] == "quit") break;
                try
                {
                    Run(words);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"FrontHost: {e.GetType().Name}: {e.Message}");
                }
            }

            plugin.Dispose();
            Console.WriteLine("FrontHost: bye");
        }

        /// <summary>Does iikoFront's part up to the plug-in's creation: terminal, service, POS server, token.</summary>
        public static Plugin.EntryPoint Start(string dataFolder, TextWriter output)
        {
            Terminal = new Terminal(dataFolder, output).Install();
            Terminal.AddUser("PIN_PLACEHOLDER", "Plugin.BeInTouch");
            Terminal.AddPaymentType("Наличные");
            Terminal.AddPaymentType("Бонусы BeInTouch");

            Service = new BeInTouchService
            {
                Token = Token,
                RestaurantCode = "4217",
                JoinUsUrl = "https://join.bonus-service.example/r/4217",
                Key = "k3Y7v9Qx2Lm8Pz4Rt6Wn1Bc5Hd0Fg2Js:iV4n8Qe2Tx6Lz0Pk",
                PosAddress = "127.0.0.1",
                PosPort = 7001,
                WalletId = WalletId,
                PosLogin = "pos-login",
                PosPassword = "pos-password"
            };
            Network.Register(new Uri(BeInTouchConfigHelper.ProdServer), Service);
            Pos = new PosServer(Terminal, "pos-login", "pos-password");
            Pos.AddProgram(WalletId, "BeInTouch", 0.5m);
            Network.Register("127.0.0.1", 7001, Pos);

            var configPath = Path.Combine(Terminal.GetConfigsDirectoryPath(), "bit_plugin_config.xml");
            if (!File.Exists(configPath))
                File.WriteAllText(configPath, $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<BeInTouchConfig>\n  <Token>{Token}</Token>\n</BeInTouchConfig>\n");

            return new Plugin.EntryPoint();
        }

        private static void Run(string[] words)
        {
            switch (words[0])
            {
                case "client":
                    Terminal.AddClient(words[1], words[2]);
                    Pos.SetBalance(words[1], WalletId, decimal.Parse(words[3]));
                    Console.WriteLine($"FrontHost: client {words[2]} {words[1]}, balance {words[3]}");
                    break;
                case "order":
                    Print("order", Track(Terminal.CreateOrder(decimal.Parse(words[1]))));
                    break;
                case "guest":
                    var client = Terminal.TryGetClientByPhone(Terminal.Cashier, words[2]) ?? throw new ArgumentException($"No client {words[2]}.");
                    Terminal.AddClientToOrder(Terminal.Cashier, Order(words[1]), client);
                    Print("guest added", Order(words[1]));
                    break;
                case "bill":
                    Terminal.PrintBillCheque(Terminal.Cashier, Order(words[1]), PrinterSelectionMode.None);
                    Print("billed", Order(words[1]));
                    break;
                case "pay":
                    Print("paid", Terminal.Pay(Order(words[1])));
                    break;
                case "storno":
                    Print("storno", Track(Terminal.Storno(Order(words[1]))));
                    break;
                case "delete":
                    Terminal.Delete(Order(words[1]));
                    Print("deleted", Order(words[1]));
                    break;
                case "split":
                    foreach (var child in Terminal.Split(Order(words[1]))) Print("split into", Track(child));
                    break;
                case "session":
                    Terminal.OpenCafeSession();
                    Console.WriteLine("FrontHost: cafe session opened");
                    break;
                case "orders":
                    foreach (var order in Terminal.GetOrders(true)) Print("order", order);
                    break;
                case "bit":
                    Bit(words);
                    break;
                default:
                    Console.WriteLine($"FrontHost: unknown command {words[0]}");
                    break;
            }
        }

        private static void Bit(string[] words)
        {
            switch (words[1])
            {
                case "check_in":
                    Service.PushCheckIn(Orders[int.Parse(words[2])], words[3]);
                    break;
                case "bonuses_spend":
                    Service.PushBonusesSpend(Orders[int.Parse(words[2])]);
                    break;
                case "update_pos_data":
                    Service.PushUpdatePosData(words[2], int.Parse(words[3]), words[4], words[5]);
                    break;
                case "sent":
                    foreach (var item in Service.Terminals)
                        Console.WriteLine($"BeInTouch: terminal {string.Join(",", item.Ips)}:{item.Port} v{item.Version} main={item.IsMain} connected={item.Connected}");
                    lock (Service.Received)
                        foreach (var item in Service.Received)
                            Console.WriteLine($"BeInTouch: {item.Route} {item.Body}");
                    return;
                default:
                    Console.WriteLine($"FrontHost: unknown BeInTouch command {words[1]}");
                    return;
            }
            Console.WriteLine($"BeInTouch: {words[1]} pushed");
        }

        private static IOrder Track(IOrder order)
        {
            Orders[order.Number] = order.Id;
            return order;
        }

        private static IOrder Order(string number)
            => Terminal.TryGetOrderById(Orders.TryGetValue(int.Parse(number), out var id) ? id : Guid.Empty)
               ?? throw new ArgumentException($"No order {number}.");

        private static void Print(string what, IOrder order)
            => Console.WriteLine($"FrontHost: {what} {order.Number} {order.Id} {order.Status} sum {order.ResultSum:0.00} " +
                                 $"paid {order.Payments.Sum(item => item.Sum):0.00} ({string.Join(", ", order.Payments.Select(item => $"{item.Type.Name} {item.Sum:0.00}"))}) " +
                                 $"revision {order.Revision} guests {order.CustomerIds.Count}");
    }
}
