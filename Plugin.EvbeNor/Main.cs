/*
 * Starts the plugin. It first connects to the remote service and fills the plugin and POS
 * settings, then registers handlers and workers on the caller's subscription stack. Only the main
 * terminal gets the timed workers and the web server, whose Stop is pushed as a disposable. Every
 * terminal gets the event handlers, the cheque processor, the web socket worker and the daily
 * handler restart. Stop disconnects the auth client.
 */
using System.Linq;
using Plugin.EvbeNor.App.Workers;

namespace Plugin.EvbeNor
{
    public static class Main
    {
        public static App.Handlers.OrderChangedHandler OrderChangedHandler;
        public static void Run(System.Collections.Generic.Stack<System.IDisposable> subscriptions)
        {
            try
            {
                // Runs first because SendOrdersToBitWorker reads the POS settings it fills. If it
                // throws, the outer catch skips every registration below.
                UpdatePluginConfigs("market", "2.11.12");


                if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    App.Workers.Workers.Initialize(subscriptions);
                    PluginContext.WebServerHandler.Start();
                    subscriptions.Push(System.Reactive.Disposables.Disposable.Create(PluginContext.WebServerHandler.Stop));
                }
                // Stored in OrderChangedHandler as it is pushed, so
                // OrderChangedHandlerRestartWorker can reach it.
                subscriptions.Push(OrderChangedHandler = new App.Handlers.OrderChangedHandler());
                subscriptions.Push(new App.Handlers.CafeSessionEventsHandler());
                subscriptions.Push(new App.Handlers.NavigatingScreenHandler());
                subscriptions.Push(
                    App.Processors.ChequeTaskProcessor.Register()
                );
                // A failure while creating these two workers is logged here without undoing the
                // registrations above.
                try
                {
                    subscriptions.Push(new WebSocketRestartWorker(System.TimeSpan.FromMinutes(10)));
                    subscriptions.Push(new OrderChangedHandlerRestartWorker(System.TimeSpan.FromDays(1)));
                }
                catch (System.Exception e)
                {
                    Serilog.Log.Error(e, e.Message);
                }
            }
            catch (System.Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        static void UpdatePluginConfigs(string releaseType, string pluginVersion)
        {
            // The IBeInTouchConfig binding is a singleton that the load call builds on first
            // resolve, so the release type passed here is fixed from then on.
            PluginContext
                .Kernel
                .Bind<App.Interfaces.IBeInTouchConfig>()
                .ToMethod(context => App.Helpers.Config.BeInTouchConfigHelper.Load(releaseType))
                .InSingletonScope();

            var ips = PluginContext.WebServerConfig.Ips;
            // With demo enabled, the demo IP goes first and duplicates are dropped: Ips ["a","b"]
            // with DemoIp "b" gives ["b","a"].
            if (PluginContext.WebServerConfig.EnabledDemo)
            {
                ips = ips
                          .Prepend(PluginContext.WebServerConfig.DemoIp)
                          .Distinct()
                          .ToArray();
            }
            var connectResponse = PluginContext.AuthClient.Connect(ips, PluginContext.WebServerConfig.Port, System.Version.Parse(pluginVersion), PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal);

            // Settings change only on a successful connect; otherwise they keep their earlier
            // values. WalletId falls back to Guid.Empty when the response has none.
            if (connectResponse?.IsSuccess == true)
            {
                PluginContext.PluginConfig.RestaurantCode = connectResponse?.RestaurantCode;
                PluginContext.PluginConfig.JoinUsUrl = connectResponse?.JoinUsUrl;
                PluginContext.PluginConfig.Key = connectResponse?.Key;
                PluginContext.PosConfig.IsEnabled = connectResponse?.PosEnabled;
                PluginContext.PosConfig.Address = connectResponse?.PosAddress;
                PluginContext.PosConfig.CredentialsString = connectResponse?.CredentialsString;
                PluginContext.PosConfig.Credentials = connectResponse?.Credentials;
                PluginContext.PosConfig.Port = connectResponse?.PosPort;
                PluginContext.PosConfig.WalletId = connectResponse?.WalletId ?? System.Guid.Empty;
            }
        }
        public static void Stop()
        {
            PluginContext.AuthClient.Disconnect();
        }
    }
}
