// Stand-in for Sentry.Serilog (not served here): the sink hands events to the served Sentry SDK's
// static API (breadcrumbs, captured events); it does not initialise the SDK.
using System;
using Sentry;
using Sentry.Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions : SentryOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
    }

    internal class SentrySink : ILogEventSink
    {
        private readonly SentrySerilogOptions options;

        public SentrySink(SentrySerilogOptions options)
        {
            this.options = options;
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            // Unlike Sentry.Serilog, an event that is captured gets no breadcrumb, breadcrumbs are
            // always Info, and a captured exception carries neither the rendered message nor the
            // level mapped from Serilog.
            if (logEvent.Level >= options.MinimumEventLevel)
            {
                if (logEvent.Exception != null) SentrySdk.CaptureException(logEvent.Exception);
                else SentrySdk.CaptureMessage(message, logEvent.Level >= LogEventLevel.Error ? SentryLevel.Error : SentryLevel.Warning);
            }
            else if (logEvent.Level >= options.MinimumBreadcrumbLevel)
            {
                SentrySdk.AddBreadcrumb(message, level: BreadcrumbLevel.Info);
            }
        }
    }
}

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure?.Invoke(options);
            return sinkConfiguration.Sink(new SentrySink(options));
        }
    }
}
