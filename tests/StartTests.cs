/*
 * The plugin is started and stopped against the test front, and the tests check what a start
 * leaves: a connected terminal, loaded configs, config files on disk, the log format and a web
 * server guarded by the token. Other tests check that the next start reads edited config files,
 * that the token config falls back from its file to a base file and then to defaults, and that
 * restart workers renew the cable subscription, order handler and web server. All tests share one
 * plugin context, so each puts back what it changes.
 */
using System;
using System.IO;
using System.Linq;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Workers;
using Xunit;
using Context = Plugin.EvbeNor.PluginContext;

namespace Plugin.BeInTouch.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartConnectsAndStartsEveryPartAndStopDisconnects()
        {
            Front.Restart();

            // Last is the newest connection the test service recorded, which belongs to this
            // start.
            var terminal = Front.Service.Terminals.Last();
            Assert.True(terminal.Connected);
            Assert.True(terminal.IsMain);
            Assert.Equal(new Version(2, 11, 12), terminal.Version);
            Assert.Equal(9002, terminal.Port);
            Assert.Equal("4217", Context.PluginConfig.RestaurantCode);
            Assert.Equal(Front.Service.JoinUsUrl, Context.PluginConfig.JoinUsUrl);
            Assert.Equal(Front.Service.Key, Context.PluginConfig.Key);
            Assert.Equal(7001, Context.PosConfig.Port);
            Assert.Equal(Front.WalletId, Context.PosConfig.WalletId);
            Assert.Equal("pos-login", Context.PosConfig.Login);
            // Start logs that ChequeTaskProcessor was not registered and still goes on to
            // subscribe the web socket.
            Assert.Contains("\"ChequeTaskProcessor\" was not registered", Front.Output.Text);
            Assert.Contains("WebSocket confirm subscription", Front.Output.Text);
            Assert.Equal(200, Front.Get($"/orders?token={Front.Token}").Status);
            // Start writes all four config files; the file name is passed as the failure message.
            foreach (var name in new[] { "plugin_config.xml", "pos_config.xml", "web_server_config.xml", "bit_plugin_config.xml" })
                Assert.True(File.Exists(Front.ConfigPath(name)), name);

            Serilog.Log.Fatal(new InvalidOperationException("fatal cause"), "Fatal event");
            Serilog.Log.Warning(new InvalidOperationException("warning cause"), "Warning event");
            // A fatal event is written as ERROR with the exception on the same line, while a
            // warning, below, uses a padded WARN and puts the exception on the next line.
            Assert.Contains("ERROR Fatal event System.InvalidOperationException: fatal cause", Front.Output.Text);
            Assert.Contains("WARN  Warning event" + Environment.NewLine + "System.InvalidOperationException: warning cause", Front.Output.Text);

            // Counting before and after shows that Dispose logs exactly one new stop line.
            var stopped = Front.Output.Count("Plugin stopped.");
            Front.Plugin.Dispose();

            Assert.Equal(stopped + 1, Front.Output.Count("Plugin stopped."));
            Assert.False(Front.Service.Terminals.Last().Connected);
            // Once stopped, the web server does not answer at all, so the request throws instead
            // of returning a status.
            Assert.Throws<System.Net.WebException>(() => Front.Get($"/orders?token={Front.Token}"));

            // A fresh EntryPoint brings the endpoint back, leaving the shared front running for
            // the other tests.
            Front.Plugin = new EntryPoint();
            Assert.Equal(200, Front.Get($"/orders?token={Front.Token}").Status);
        }

        [Fact]
        public void NextStartReadsTheConfigFilesAndAWrongTokenIsRefused()
        {
            var depositWalletId = Guid.NewGuid();
            var connects = Front.Service.Terminals.Count;
            var user = Front.Terminal.AddUser("4321", "Плагин");
            // The callback writes a wrong token and edited config files that this start then
            // reads.
            Front.Restart(() =>
            {
                Front.WriteToken("wrong-token");
                File.WriteAllText(Front.ConfigPath("plugin_config.xml"), "<PluginConfig><RestaurantCode>0001</RestaurantCode><Pin>4321</Pin></PluginConfig>");
                File.WriteAllText(Front.ConfigPath("pos_config.xml"), $"<PosConfig><DepositWalletId>{depositWalletId}</DepositWalletId></PosConfig>");
                File.WriteAllText(Front.ConfigPath("web_server_config.xml"), "<WebServerConfig><DemoIp>192.0.2.10</DemoIp><EnabledDemo>true</EnabledDemo><Port>9002</Port></WebServerConfig>");
            });

            Assert.Equal("wrong-token", Context.BeInTouchConfig.Token);
            // The token file names no server, so the production server is used.
            Assert.Equal(BeInTouchConfigHelper.ProdServer, Context.BeInTouchConfig.Server);
            // With the wrong token no new terminal connection is recorded.
            Assert.Equal(connects, Front.Service.Terminals.Count);
            Assert.Equal("0001", Context.PluginConfig.RestaurantCode);
            Assert.Equal(depositWalletId, Context.PosConfig.DepositWalletId);
            // pos_config.xml here sets no Login, so the authentication data has none.
            Assert.Null(Context.PosConfig.ToAuthenticateData().Login);
            // Pin 4321 picks the user created above with that pin.
            Assert.Same(user, Context.Credentials);
            // The web server now expects the wrong token, so the front's real token is refused.
            Assert.Equal(403, Front.Get($"/orders?token={Front.Token}").Status);

            Front.Restart(() => Front.WriteToken(Front.Token));

            // With EnabledDemo set, the terminal reports DemoIp as its first address.
            Assert.Equal("192.0.2.10", Front.Service.Terminals.Last().Ips.First());
            // With a working connection the code is 4217 again, while the deposit wallet id from
            // the file stays.
            Assert.Equal("4217", Context.PluginConfig.RestaurantCode);
            Assert.Equal(depositWalletId, Context.PosConfig.DepositWalletId);
        }

        [Fact]
        public void BeInTouchConfigFallsBackFromTheFileToTheBaseFileToTheDefault()
        {
            var configPath = Front.ConfigPath("bit_plugin_config.xml");
            var basePath = Path.Combine(Path.GetDirectoryName(typeof(BeInTouchConfigHelper).Assembly.Location), "base.bit_plugin_config.xml");
            try
            {
                // The argument picks the server: dev gives DevServer, market keeps the token
                // already in the file.
                Assert.Equal(BeInTouchConfigHelper.DevServer, BeInTouchConfigHelper.Load("dev").Server);
                Assert.Equal(Front.Token, BeInTouchConfigHelper.Load("market").Token);

                File.Delete(configPath);
                File.WriteAllText(basePath, "<BeInTouchConfig><Token>base-token</Token></BeInTouchConfig>");
                // With the file gone, the base file supplies the token and is written back to the
                // config path.
                Assert.Equal("base-token", BeInTouchConfigHelper.Load("market").Token);
                Assert.Contains("base-token", File.ReadAllText(configPath));

                File.Delete(configPath);
                File.Delete(basePath);
                // With neither file present the token is empty, yet the config file is still
                // created.
                Assert.Equal("", BeInTouchConfigHelper.Load("market").Token);
                Assert.True(File.Exists(configPath));
            }
            finally
            {
                // Deleting the base file and rewriting the real token keeps the other tests
                // connecting.
                File.Delete(basePath);
                Front.WriteToken(Front.Token);
            }
        }

        [Fact]
        public void RestartWorkersRestartTheCableTheOrderHandlerAndTheWebServer()
        {
            var confirmed = Front.Output.Count("WebSocket confirm subscription");
            using (var cable = new WebSocketRestartWorker(TimeSpan.FromMinutes(10), false))
            {
                cable.Elapsed();
            }
            // One Elapsed and then Dispose of the worker add two subscription confirmations to the
            // log.
            Assert.Equal(confirmed + 2, Front.Output.Count("WebSocket confirm subscription"));
            new WebSocketHandlerOld().Dispose();

            new OrderChangedHandlerRestartWorker(TimeSpan.FromDays(1), false).Elapsed();
            var order = Front.Terminal.CreateOrder(100);
            Front.Terminal.PrintBillCheque(Front.Terminal.Cashier, order, Resto.Front.Api.Data.Print.PrinterSelectionMode.None);
            // Splitting the last printed document at <qrcode gives one more piece than there are
            // tags, so a length of 2 means exactly one QR code was printed after the order handler
            // restarted.
            Assert.Equal(1, Front.Output.Text.Split(new[] { "PRINT " }, StringSplitOptions.None).Last().Split(new[] { "<qrcode" }, StringSplitOptions.None).Length - 1);

            var stopped = Front.Output.Count("Web server was stopped");
            new WebServerRestartWorker(TimeSpan.FromHours(1), false).Elapsed();
            // The web server worker stops the server once and starts it again, so the endpoint
            // still answers 200.
            Assert.Equal(stopped + 1, Front.Output.Count("Web server was stopped"));
            Assert.Equal(200, Front.Get($"/orders?token={Front.Token}").Status);
        }
    }
}
