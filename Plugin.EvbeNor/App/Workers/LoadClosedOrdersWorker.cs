/*
 * On each tick, collects closed orders opened within the last 24 hours and passes them to
 * OrdersClient.SetOrderGroups, then logs the window and the count; any error is logged and the
 * tick ends.
 */
using Awesome.Worker.Base;
using System;
using System.Linq;

namespace Plugin.EvbeNor.App.Workers
{
    public class LoadClosedOrdersWorker : BaseWorker
    {
        public LoadClosedOrdersWorker(TimeSpan interval, bool isRun = true)
            : base("LoadClosedOrdersWorker", interval, isRun, Serilog.Log.Logger) { }

        public override void Elapsed()
        {
            try
            {
                var to = DateTime.Now;
                // The window is measured by open time, not close time. With the two-hour interval
                // set in Workers, an order stays in the window for about twelve runs and is passed
                // on each time.
                var from = to.AddDays(-1);

                var orders = PluginContext.Operations
                    .GetOrders(false, false)
                    .Where(item => item.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed)
                    .Where(x => x.OpenTime >= from && x.OpenTime <= to);

                PluginContext.OrdersClient.SetOrderGroups(orders, PluginContext.Operations, false, false);

                Serilog.Log.Information(
                    "Send orders: [ {From}, {To} ]\n  Orders count: {OrdersCount}",
                    from,
                    to,
                    orders.Count()
                );
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }
    }
}
