/*
 * Forwards Serilog events to the iiko front API log: each event's message is rendered with the
 * given format provider, then routed by level to Error, Info or Warn on PluginContext.Log.
 */
using System;
using Resto.Front.Api;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Extension.LogEventSinks
{
    public class IikoSink : ILogEventSink
    {
        private readonly IFormatProvider _formatProvider;

        public IikoSink(IFormatProvider formatProvider)
        {
            _formatProvider = formatProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage(_formatProvider);
            // Below Error the log calls take no exception, so its text is appended to the message
            // instead.
            if (logEvent.Level < LogEventLevel.Error && logEvent.Exception != null)
                message += Environment.NewLine + logEvent.Exception;
            // Error and Fatal go to Error; every other level but Information, including Debug and
            // Verbose, lands in Warn.
            if (logEvent.Level >= LogEventLevel.Error && logEvent.Exception != null)
            {
                PluginContext.Log.Error(message, logEvent.Exception);
            }
            else if (logEvent.Level >= LogEventLevel.Error) PluginContext.Log.Error(message);
            else if (logEvent.Level is LogEventLevel.Information)
                PluginContext.Log.Info(message);
            else PluginContext.Log.Warn(message);
        }
    }
}
