/*
 * Every tick, finds orders whose current revision has not been sent yet and posts each one as JSON
 * through OrdersClient.SetOrder. A revision is remembered only after a send that returns a
 * non-zero status, so failed sends are retried on later ticks. After a successful send, the guest
 * phone and, when POS integration is on, a bonus limit are pushed for the same order. Errors are
 * caught per order, so one failing order does not stop the rest.
 */
using Awesome.Worker.Base;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.EvbeNor.App.Extensions;
using Serilog;

namespace Plugin.EvbeNor.App.Workers
{
    public class SendOrdersToBitWorker : BaseWorker
    {
        /// <summary>
        /// Holds revision numbers that were already sent or were present at the first tick;
        /// membership is by revision number alone, not by order id.
        /// </summary>
        private List<int> _sentRevisions;
        public SendOrdersToBitWorker(TimeSpan interval, bool isRun = true)
            : base("SendOrdersToBitWorker", interval, isRun, Serilog.Log.Logger) { }

        private void SendOrder(IOrder order)
        {
            IClient client;
            var phone = string.Empty;
            // Delivery orders carry their own client and phone. Other orders use the first
            // customer id and that client's main phone, or an empty phone when either is missing.
            if (order is IDeliveryOrder deliveryOrder)
            {
                SendOrder(deliveryOrder, deliveryOrder.Client, deliveryOrder.Phone);
                return;
            }
            client = PluginContext.Operations.TryGetClientById(order.CustomerIds?.FirstOrDefault() ?? Guid.Empty);
            phone = client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? string.Empty;

            SendOrder(order, client, phone);
        }

        void SuccessSentOrderAction(IOrder order, string phone)
        {
            try
            {
                // An empty phone skips the guest step. The '+' is stripped, so "+123" is sent as
                // "123". A failure here is only logged and does not block the bonus step below.
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    PluginContext.OrdersClient.SetGuest(order.Id, phone.Replace("+", ""));

                    Serilog.Log.Information(
                        "Guest number {GuestNumber} for order {OrderId} with revision {Revision} has been sent.",
                        phone,
                        order.Id,
                        order.Revision
                    );
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            try
            {
                if (PluginContext.PosConfig?.IsEnabled is true && order != null && order.CustomerIds.Any())
                {
                    var maxPrice = 0m;

                    // An existing points reserve wins when it is positive; otherwise the main
                    // payment limit's MaxSum is used, or 0 when neither exists. For example, a
                    // reserve of 150 sends 150, and a reserve of 0 with MaxSum 300 sends 300.
                    var existReserve = order.GetPointsReserve() ?? 0.0m;
                    if (existReserve > 0.0m)
                    {
                        maxPrice = existReserve;
                    }
                    else
                    {
                        maxPrice = order.GetMainPaymentLimit()?.MaxSum ?? 0.0m;
                    }
                    PluginContext.OrdersClient.SetBonusLimit(order.Id, maxPrice);

                    Serilog.Log.Information(
                        "Bonus limit maxSum {MaxSum} for order {OrderId} with revision {Revision} has been sent.",
                        maxPrice,
                        order.Id,
                        order.Revision
                    );
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Information(e, "Не удалось получить бонусные лимиты для отправки из-за ошибки: {ErrorMessage}", e.Message);
            }
        }
        void SendOrder(IOrder order, IClient client, string phone)
        {

            var result = PluginContext.OrdersClient.SetOrder(order.ToJson(client));

            // A null result or a status code of 0 leaves the revision unrecorded, so the next tick
            // tries that order again.
            if (result != null && result.StatusCode != 0)
            {
                Serilog.Log.Information("Order {OrderId} with revision {Revision} has been sent.", order.Id, order.Revision);
                _sentRevisions.Add(order.Revision);
                SuccessSentOrderAction(order, phone);
            }
        }

        public override void Elapsed()
        {
            try
            {
                // The first tick seeds the list with every current revision, so orders already
                // present at start are not sent.
                if (_sentRevisions == null)
                {
                    _sentRevisions = PluginContext.Operations.GetOrders(false, false).Select(item => item.Revision).ToList();
                }

                // Orders opened less than 20 seconds ago wait for a later tick. ToList fixes the
                // set of orders before any sending starts.
                PluginContext.Operations
                    .GetOrders(false, false)
                    .Where(item => !_sentRevisions.Contains(item.Revision))
                    .Where(item => item.OpenTime.AddSeconds(20) < DateTime.Now)
                    .ToList()
                    .ForEach(order =>
                    {
                        try
                        {
                            Logger.Information("Найдена не отправленная версия ({Revision}) заказа {OrderNum}:{OrderId}", order.Revision, order.Number, order.Id);
                            SendOrder(order);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(
                                e,
                                "Отправка информации резервным методом о заказа завершилась ошибкой: {ErrorMessage}\n Order Id: {OrderId}\n Order Revision: {OrderRevision}",
                                e.Message,
                                order.Id,
                                order.Revision
                            );
                        }
                    });
            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }
    }
}
