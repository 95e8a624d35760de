// Stand-in for Serilog.Sinks.Http (not served here): posts each event as JSON to the URI from a
// background queue, and never throws into the logger when the collector can't be reached.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog
{
    public static class HttpLoggerConfigurationExtensions
    {
        public static LoggerConfiguration Http(this LoggerSinkConfiguration sinkConfiguration, string requestUri, long? queueLimitBytes)
            => sinkConfiguration.Sink(new HttpSink(requestUri));
    }

    internal class HttpSink : ILogEventSink
    {
        private readonly string requestUri;
        private readonly BlockingCollection<string> queue = new BlockingCollection<string>();

        public HttpSink(string requestUri)
        {
            this.requestUri = requestUri;
            new Thread(Post) { IsBackground = true, Name = nameof(HttpSink) }.Start();
        }

        public void Emit(LogEvent logEvent)
        {
            var json = new StringWriter();
            new JsonFormatter().Format(logEvent, json);
            queue.Add(json.ToString());
        }

        private void Post()
        {
            foreach (var json in queue.GetConsumingEnumerable())
            {
                try
                {
                    using var client = new WebClient { Encoding = Encoding.UTF8 };
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadString(requestUri, json);
                }
                catch (Exception)
                {
                    // The collector can't be reached: the event is dropped.
                }
            }
        }
    }
}
