/*
 * Restarts the shared web server handler once per interval (hourly, as set in Workers) and logs
 * any exception instead of throwing it.
 */
using Awesome.Worker.Base;
using System;

namespace Plugin.EvbeNor.App.Workers
{
    public class WebServerRestartWorker : BaseWorker
    {
        public WebServerRestartWorker(TimeSpan interval, bool isRun = true)
            : base("WebServerRestartWorker", interval, isRun, Serilog.Log.Logger) { }

        public override void Elapsed()
        {
            try
            {
                PluginContext.WebServerHandler.Restart();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }
    }
}
