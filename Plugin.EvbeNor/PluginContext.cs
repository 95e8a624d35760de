/*
 * Serves as a static access point to the Ninject kernel. One controller is built from
 * PluginContextModule at type initialization. Every property resolves its service from the kernel
 * on each read, so whether callers share an instance depends on that service's binding.
 * ResetModule and SetModule pass module changes to the controller. Because Kernel reads
 * Controller.Kernel each time, later lookups see whatever kernel the controller then exposes.
 */
using System;
using Clients.BeInTouch.Clients;
using Clients.IikoCard.Pos.Interfaces;
using LazyCache;
using Ninject;
using Ninject.Modules;
using Plugin.EvbeNor.App.DependencyInjection.Controllers;
using Plugin.EvbeNor.App.DependencyInjection.Modules;
using Plugin.EvbeNor.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using IAuthClient = Clients.BeInTouch.Clients.IAuthClient;

namespace Plugin.EvbeNor
{
    public static class PluginContext
    {
        private static readonly NinjectController Controller = new NinjectController(new PluginContextModule());

        public static IKernel Kernel => Controller.Kernel;
        public static ILog IikoLogger => Kernel.Get<ILog>();
        public static ICredentials Credentials => Kernel.Get<ICredentials>();
        public static IServiceProvider Services => Kernel.Get<IServiceProvider>();
        public static ILicensingService Licensing => Kernel.Get<ILicensingService>();
        public static IOperationService Operations => Kernel.Get<IOperationService>();
        public static INotificationService Notifications => Kernel.Get<INotificationService>();
        public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();

        /// <summary>
        /// Main.UpdatePluginConfigs adds the binding this reads, a singleton loaded for the release
        /// type.
        /// </summary>
        public static IBeInTouchConfig BeInTouchConfig => Kernel.Get<IBeInTouchConfig>();
        public static IPluginConfig PluginConfig => Kernel.Get<IPluginConfig>();
        public static IWebServerConfig WebServerConfig => Kernel.Get<IWebServerConfig>();
        public static IPosConfig PosConfig => Kernel.Get<IPosConfig>();
        public static IRegistry Registry => Kernel.Get<IRegistry>();

        public static IPaymentClient PaymentClient => Kernel.Get<IPaymentClient>();
        public static IGuestClient GuestClient => Kernel.Get<IGuestClient>();
        public static IAuthClient AuthClient => Kernel.Get<IAuthClient>();
        public static IOrdersClient OrdersClient => Kernel.Get<IOrdersClient>();

        /// <summary>
        /// Shared by Main.Run, which starts it and stops it on dispose, and by
        /// WebServerRestartWorker, which restarts it; both reach it through this lookup.
        /// </summary>
        public static IWebServerHandler WebServerHandler => Kernel.Get<IWebServerHandler>();

        public static IAppCache AppCache => Kernel.Get<IAppCache>();

        public static void ResetModule()
        {
            Controller.ResetModule();
        }

        public static void SetModule(NinjectModule module)
        {
            Controller.SetModule(module);
        }
    }
}
