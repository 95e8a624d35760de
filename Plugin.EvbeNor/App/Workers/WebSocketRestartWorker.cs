/*
 * Keeps a WebSocketHandlerOld running by stopping and restarting it every interval. The
 * constructor creates the handler and runs the first restart at once, so the socket starts without
 * waiting one interval.
 */
using Awesome.Worker.Base;
using Plugin.EvbeNor.App.Handlers;
using System;

namespace Plugin.EvbeNor.App.Workers
{
    public class WebSocketRestartWorker : BaseWorker
    {
        WebSocketHandlerOld WebSocketHandler { get; set; }

        public WebSocketRestartWorker(TimeSpan interval, bool isRun = true)
            : base("WebSocketRestartWorker", interval, isRun, Serilog.Log.Logger)
        {
            try
            {
                WebSocketHandler = new WebSocketHandlerOld();
                Elapsed();
            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }

        public override void Elapsed()
        {
            try
            {
                if (WebSocketHandler is null) return;
                
                try
                {
                    // A failed Stop is only logged, so Start still runs.
                    WebSocketHandler.Stop();
                }
                catch (Exception e)
                {
                    Logger.Error(e, e.Message);
                }
                
                // Start returns the handler to keep. If Start throws, the old instance stays and
                // the next tick retries; if it returns null, later ticks return early.
                WebSocketHandler = WebSocketHandler.Start();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }
    }
}
