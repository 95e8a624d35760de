/*
 * Registers how each plugin service is obtained for a Ninject kernel. Front API services and the
 * static Serilog logger are read from the host context on each request. Configs, the caches and
 * the BeInTouch clients are created once per kernel, and the POS clients are built by Ninject
 * itself. Bindings without a scope are transient, so their factory runs again on every resolution.
 */
using System;
using Clients.BeInTouch.Clients;
using Clients.IikoCard.Pos.Clients;
using Clients.IikoCard.Pos.Interfaces;
using LazyCache;
using Ninject.Modules;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Registry;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using PosAuthClient = Clients.IikoCard.Pos.Clients.AuthClient;
using IPosAuthClient = Clients.IikoCard.Pos.Interfaces.IAuthClient;
using BeInTouchAuthClient = Clients.BeInTouch.Clients.AuthClient;
using IBeInTouchAuthClient = Clients.BeInTouch.Clients.IAuthClient;

namespace Plugin.EvbeNor.App.DependencyInjection.Modules
{
    /// <summary>
    /// Модуль, реализующий связывание интерфейсов с контекстом плагина
    /// </summary>
    public class PluginContextModule : NinjectModule
    {
        /// <summary>
        /// Представляет способ загрузки модуля
        /// </summary>
        public override void Load()
        {
            // One CachingService per kernel, so cached entries are shared by everyone who resolves
            // IAppCache from that kernel.
            Bind<IAppCache>().ToMethod(context => new CachingService()).InSingletonScope();
            Bind<ILogger>().ToMethod(context => Log.Logger);
            Bind<ILog>().ToMethod(context => Resto.Front.Api.PluginContext.Log);
            Bind<IRegistry>().ToMethod(context => new Registry.Registry());
            // Transient, so each resolution of ICredentials runs a new PIN authentication with the
            // configured Pin.
            Bind<ICredentials>().ToMethod(context => Resto.Front.Api.PluginContext.Operations.AuthenticateByPin(PluginContext.PluginConfig.Pin));
            Bind<IServiceProvider>().ToMethod(context => Resto.Front.Api.PluginContext.Services);
            Bind<IOperationService>().ToMethod(context => Resto.Front.Api.PluginContext.Operations);
            Bind<INotificationService>().ToMethod(context => Resto.Front.Api.PluginContext.Notifications);
            Bind<IPluginIntegrationService>().ToMethod(context => Resto.Front.Api.PluginContext.Integration);
            // Disk-backed cache under the plugin's data storage directory, in the
            // OrderForSendingToBeInTouch region, with a two-day clean interval; as a singleton,
            // all users share one instance.
            Bind<Awesome.Iiko.Cache.ICache<OrderForSendingToBeInTouch>>().ToMethod(context => new Awesome.Iiko.Cache.CacheBuilder()
                .SetFolderPath(PluginContext.Integration.GetDataStorageDirectoryPath())
                .SetRegionName("OrderForSendingToBeInTouch")
                .SetLogger(Log.Logger)
                .SetCleanInterval(TimeSpan.FromDays(2))
                .GetCache<OrderForSendingToBeInTouch>())
                .InSingletonScope();

            // Ninject builds these by constructor injection from this kernel's bindings, with a
            // new instance per resolution.
            Bind<IPaymentClient>().To<PaymentClient>();
            Bind<IGuestClient>().To<GuestClient>();
            Bind<IPosAuthClient>().To<PosAuthClient>();
            // Rebuilt from the current PosConfig on each resolution, so POS clients created later
            // see edited settings.
            Bind<IIikoCardPosConfig>().ToMethod((context) => PluginContext.PosConfig.ToAuthenticateData());
            
            // Each config is loaded once per kernel; the new kernel built by
            // NinjectController.ResetModule or SetModule loads it again.
            Bind<IWebServerConfig>().ToMethod(context => WebServerConfigHelper.Load()).InSingletonScope();
            Bind<IPosConfig>().ToMethod(context => PosConfigHelper.Load()).InSingletonScope();
            Bind<IPluginConfig>().ToMethod(context => PluginConfigHelper.Load()).InSingletonScope();
            // Settings are taken from BeInTouchConfig at first resolution and kept for the
            // kernel's lifetime, so a later config change needs a new kernel.
            Bind<IOrdersClient>()
                .ToMethod(context => new OrdersClient(Log.Logger, PluginContext.BeInTouchConfig.ToBeInTouchSettings()))
                .InSingletonScope();
            Bind<IWebServerHandler>().ToMethod(context => new WebServerHandler()).InSingletonScope();
            Bind<IBeInTouchAuthClient>().ToMethod(context => new BeInTouchAuthClient(Log.Logger, PluginContext.BeInTouchConfig.ToBeInTouchSettings()))
                .InSingletonScope();
        }
    }
}
