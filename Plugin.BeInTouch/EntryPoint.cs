/*
 * Serves as the host's plugin entry point. The constructor sets up a global Serilog logger,
 * enriched with configuration and host terminal details, and then passes the subscriptions stack
 * to Main.Run. Logs go to an HTTP endpoint, to Sentry with host tags and to a further sink. On
 * disposal, Main.Stop runs first. Then the subscriptions are popped and disposed, with each
 * failure logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.EvbeNor;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Sentry;
using Sentry.Serilog;
using Serilog;
using Serilog.Events;
using PluginContext = Resto.Front.Api.PluginContext;

#pragma warning disable CA1707
namespace Plugin
#pragma warning restore CA1707
{
    [PluginLicenseModuleId(61040018)]
    #pragma warning disable CA1515
    public sealed class EntryPoint : IFrontPlugin
    #pragma warning restore CA1515
    {
        /// <summary>
        /// Because this is a stack, Dispose releases subscriptions in the reverse of the order in
        /// which they were pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public EntryPoint()
        {
            try
            {
                // The logger must be set up before Main.Run so that any code it starts can write
                // through Log.Logger.
                this.InitializeComponents();
                Main.Run(this.subscriptions);
            }
            catch (Exception exception)
            {
                // This goes to the host log, because Serilog may not be configured when
                // initialisation itself fails.
                PluginContext.Log.Error(exception.Message, exception);
                // Rethrowing lets the host see that construction failed.
                throw;
            }
        }

        private void InitializeComponents()
        {
            InitializeLogger();
        }

        private static void InitializeLogger()
        {
            // The token comes from configuration loaded for the current release type and is
            // attached both as a log property and as a Sentry tag.
            var token = BeInTouchConfigHelper.Load(Consts.ReleaseType).Token;
            // When the host reports no terminal, the null-conditional leaves TerminalId null.
            var terminalId = PluginContext.Operations.GetHostTerminal()?.Id.ToString();

            Log.Logger = new LoggerConfiguration()
                .Enrich.WithProperty("Token", token)
                .Enrich.WithProperty("TerminalId", terminalId)
                .Enrich.WithProperty("ProjectName", Consts.ProjectName)
                .Enrich.WithProperty("SourceName", Consts.SourceName)
                .Enrich.WithProperty("ReleaseVersion", Consts.ReleaseVersion)
                .Enrich.WithProperty("ReleaseType", Consts.ReleaseType)
                .WriteTo.Http(
                    requestUri: "https://logs.example",
                    queueLimitBytes: null
                )
                .WriteTo.Sentry(item =>
                {
                    item.Dsn = "SENTRY_DSN_PLACEHOLDER";
                    item.SendDefaultPii = true;
                    item.StackTraceMode = StackTraceMode.Enhanced;
                    item.MaxBreadcrumbs = 200;
                    item.Environment = Consts.ReleaseType;
                    item.Release = Consts.ReleaseVersion;
                    item.MinimumBreadcrumbLevel = LogEventLevel.Information;
                    // Information and higher entries are kept only as breadcrumbs, while Warning
                    // and higher become Sentry events.
                    item.MinimumEventLevel = LogEventLevel.Warning;
                    item.DefaultTags.Add("Token", token);
                    AddIikoTags(item);
                })
                .WriteTo.IikoSink(null)
                .CreateLogger();
        }

        /// <summary>
        /// Each tag value is null when the matching host object is missing.
        /// </summary>
        private static void AddIikoTags(SentrySerilogOptions item)
        {
            var terminal = PluginContext.Operations.GetHostTerminal();
            item.DefaultTags.Add("TerminalId", terminal?.Id.ToString());
            item.DefaultTags.Add("TerminalName", terminal?.Name);

            var terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            item.DefaultTags.Add("TerminalsGroupId", terminalsGroup?.Id.ToString());
            item.DefaultTags.Add("TerminalsGroupName", terminalsGroup?.Name);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            item.DefaultTags.Add("RestaurantName", restaurant?.Name);
            item.DefaultTags.Add("DepartmentCode", restaurant?.DepartmentCode);
            item.DefaultTags.Add("CompanyName", restaurant?.CompanyName);
            item.DefaultTags.Add("DepartmentId", restaurant?.DepartmentId.ToString());
        }

        /// <inheritdoc />
        public void Dispose()
        {
            try
            {
                // Main.Stop has its own try so that a failure here still lets every subscription
                // be disposed.
                Main.Stop();
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }

            while (this.subscriptions.Any())
            {
                var subscription = this.subscriptions.Pop();
                try
                {
                    // Catching per item keeps the loop draining the stack after a failing Dispose.
                    subscription.Dispose();
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error(exception.Message, exception);
                }
            }

            // This goes to the host log rather than Serilog.
            PluginContext.Log.Info("Plugin stopped.");
        }
    }
}
