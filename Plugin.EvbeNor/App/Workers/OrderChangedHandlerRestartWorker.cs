/*
 * Once per interval, restarts the order-change handler held in Main.OrderChangedHandler and logs
 * that it did; exceptions are logged rather than thrown.
 */
using System;
using Awesome.Worker.Base;

namespace Plugin.EvbeNor.App.Workers
{
    public class OrderChangedHandlerRestartWorker : BaseWorker
    {
        public OrderChangedHandlerRestartWorker(TimeSpan interval, bool isRun = true)
            : base("OrderChangedHandlerRestartWorker", interval, isRun, Serilog.Log.Logger)
        { }

        public override void Elapsed()
        {
            try
            {
                // The null check covers a tick that runs before Main.Run has set the handler; the
                // log line is still written in that case.
                Main.OrderChangedHandler?.Restart();
                
                Serilog.Log.Information("Order change handler was reloaded according to schedule.");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }
    }
}
