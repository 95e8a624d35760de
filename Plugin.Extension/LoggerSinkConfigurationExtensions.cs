/*
 * Adds a WriteTo.IikoSink() extension so Serilog configuration can register IikoSink; the optional
 * format provider passes through to message rendering, where null leaves Serilog's default
 * formatting.
 */
using System;
using Plugin.Extension.LogEventSinks;
using Serilog;
using Serilog.Configuration;

namespace Plugin.Extension
{
    public static class LoggerSinkConfigurationExtensions
    {
        /// <summary>
        /// Отправка логов в IIKO sentry
        /// </summary>
        public static LoggerConfiguration IikoSink(
            this LoggerSinkConfiguration loggerConfiguration,
            IFormatProvider formatProvider = null)
        {
            return loggerConfiguration.Sink(new IikoSink(formatProvider));
        }
    }
}
