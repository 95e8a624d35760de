/*
 * Reacts to point-of-sale order notifications. It stamps each order with a parent id, refreshes
 * payment limits before a bill, and deletes orders through the orders client when they are storned
 * or about to be deleted. It also logs splits across cash registers and appends a bonus QR-code
 * footer to bill cheques. All six subscriptions live in one composite disposable built by SetUp
 * and released by Restart or Dispose. The two bill handlers run synchronously, while the others
 * hand their work to Task.Run and log failures instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Xml.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    public class OrderChangedHandler : IDisposable
    {
        /// <summary>
        /// Holds the combined subscription created by SetUp. It is null only between Restart's
        /// dispose and resubscribe.
        /// </summary>
        private IDisposable _subscriptions;

        /// <summary>
        /// Receives ids whose remote deletion succeeded. Writers run on thread-pool tasks, so every
        /// add is done under a lock on this list.
        /// </summary>
        private readonly List<Guid> DeletedOrdersIds;

        internal OrderChangedHandler()
        {
            DeletedOrdersIds = new List<Guid>();

            SetUp();
        }

        /// <summary>
        /// Disposing the old subscriptions before calling SetUp again keeps each notification from
        /// being handled twice.
        /// </summary>
        public void Restart()
        {
            _subscriptions?.Dispose();
            _subscriptions = null;

            SetUp();
        }

        private void SetUp()
        {
            // Disposing this CompositeDisposable releases all six subscriptions at once.
            // OrderStorned and BeforeDeleteOrder both feed OnDeleteOrder with the tuple's first
            // item, which is the order.
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Notifications.OrderChanged.Subscribe(SetParentId),
                PluginContext.Notifications.BeforeOrderBill.Subscribe(OnBeforeOrderBill),
                PluginContext.Notifications.BillChequePrinting.Subscribe(OnBillChequePrinting),
                PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OnOrderSplitByCashRegisters),
                PluginContext.Notifications.OrderStorned.Subscribe(arg => OnDeleteOrder(arg.Item1)),
                PluginContext.Notifications.BeforeDeleteOrder.Subscribe(arg => OnDeleteOrder(arg.Item1))
            };
        }

        /// <summary>
        /// Runs in the background. An EntityNotFoundException is dropped silently, and any other
        /// exception is logged with the handler name.
        /// </summary>
        private void SetParentId(Resto.Front.Api.Data.Common.EntityChangedEventArgs<IOrder> eventArgs)
        {
            Task.Run(() =>
            {
                try
                {
                    // The overload starts its own Task.Run, so this try only sees exceptions
                    // raised before that inner task is queued.
                    SetParentId(eventArgs.Entity);
                }
                catch (EntityNotFoundException)
                {
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                        nameof(SetParentId), e.Message);
                }
            });
        }

        private void SetParentId(IOrder order)
        {
            Task.Run(() =>
            {
                try
                {
                    // Only an order without a parent id is stamped, and it gets its own Id. A
                    // later change therefore never overwrites the first value.
                    // EntityAlreadyInUseException and NotSupportedException are ignored, and
                    // anything else is logged.
                    if (!order.GetParentId().HasValue)
                        order.SetParentId(order.Id, PluginContext.Operations);
                }
                catch (EntityAlreadyInUseException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
            });
        }

        private void OnBeforeOrderBill((IOrder, Resto.Front.Api.Data.Security.IUser, IOperationService, Resto.Front.Api.UI.IViewManager) arg)
        {
            try
            {
                OnBeforeOrderBill(arg.Item1, arg.Item3);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                    nameof(OnBeforeOrderBill), e.Message);
            }
        }

        /// <summary>
        /// Delivery orders are left untouched. For the rest, the parent id is set with the event's
        /// operation service before payment limits are refreshed. A failure in UpdatePaymentLimits
        /// is logged but does not stop the bill, while a failure in SetParentId reaches the
        /// wrapper's catch.
        /// </summary>
        private void OnBeforeOrderBill(IOrder order, IOperationService os)
        {
            if (order is IDeliveryOrder)
                return;

            if (!order.GetParentId().HasValue)
                order.SetParentId(order.Id, os);

            try
            {
                order.UpdatePaymentLimits(os);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        private void OnDeleteOrder(IOrder order)
        {
            Task.Run(() =>
            {
                try
                {
                    // A storno deletes both itself and the order it reverses. For example, a
                    // storno S of order A gives the list [S, A], and each id is sent to
                    // DeleteOrder in that order.
                    var orderIdList = new List<Guid> {order.Id};

                    if (order.StornedOrderId.HasValue)
                        orderIdList.Add(order.StornedOrderId.Value);

                    orderIdList.ForEach(orderId =>
                    {
                        var response = PluginContext.OrdersClient.DeleteOrder(orderId);
                        // Only successful responses are recorded. An unsuccessful response is
                        // neither logged nor retried.
                        if (response.IsSuccessful)
                        {
                            lock (DeletedOrdersIds)
                                DeletedOrdersIds.Add(orderId);
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                        nameof(OnDeleteOrder), e.Message);
                }
            });
        }

        private void OnOrderSplitByCashRegisters((IOrder, Guid[], Resto.Front.Api.Data.Security.IUser) arg)
        {
            Task.Run(() =>
            {
                try
                {
                    OnOrderSplitByCashRegisters(arg.Item1, arg.Item2);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                        nameof(OnOrderSplitByCashRegisters), e.Message);
                }
            });
        }

        private void OnOrderSplitByCashRegisters(IOrder parentOrder, Guid[] childOrderIds)
        {
            Log.Information("Заказ {ParentOrderNum}:{ParentOrderId} был разделен на {ChildOrderIds}",
                parentOrder.Number, parentOrder.Id, childOrderIds);
        }

        /// <summary>
        /// Single throws when the id is missing from GetOrders(false, false) or matches more than
        /// one order. The catch then logs and returns an empty cheque. Delivery orders, and orders
        /// with at least one customer, also get an empty cheque with no extra footer.
        /// </summary>
        private Resto.Front.Api.Data.Cheques.BillCheque OnBillChequePrinting(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrders(false, false)
                    .Single(item => item.Id == orderId);

                if (order is IDeliveryOrder)
                {
                    return new Resto.Front.Api.Data.Cheques.BillCheque();
                }

                if (order.CustomerIds?.Any() == true)
                    return new Resto.Front.Api.Data.Cheques.BillCheque();

                return OnBillChequePrinting(order);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                    nameof(OnBillChequePrinting), e.Message);
                return new Resto.Front.Api.Data.Cheques.BillCheque();
            }
        }

        private Resto.Front.Api.Data.Cheques.BillCheque OnBillChequePrinting(IOrder order)
        {
            var orderCode = order.GetOrderCode();
            // Without an order code, the cheque is empty. Without a join URL, the footer is an
            // empty doc element.
            if (string.IsNullOrWhiteSpace(orderCode))
                return new Resto.Front.Api.Data.Cheques.BillCheque();

            if (string.IsNullOrWhiteSpace(PluginContext.PluginConfig.JoinUsUrl))
            {
                return new Resto.Front.Api.Data.Cheques.BillCheque
                {
                    AfterFooter = new XElement("doc")
                };
            }

            // With RestaurantCode "R1" and order code "123", the URL query carries "R1123", while
            // the printed manual code is "R1#123". The URL form omits '#', which would otherwise
            // start a URI fragment.
            var orderCodeToShow = $"{PluginContext.PluginConfig.RestaurantCode}{orderCode}";
            var orderCodeToScan = $"{PluginContext.PluginConfig.RestaurantCode}#{orderCode}";

            // Setting Query replaces any query string already present in the configured URL.
            var joinUsUri = new UriBuilder(PluginContext.PluginConfig.JoinUsUrl)
            {
                Query = $"order_code={orderCodeToShow}"
            }.Uri;

            // The footer is built in print order: two centred caption lines, a medium QR code of
            // the join URL, an np element, the manual code in f2, and a closing line asking for
            // the code to be used before payment.
            var orderCodeElement = new XElement("doc");
            orderCodeElement.Add(new XElement("center",
                new XElement("f0", "Для получения бонусов")));
            orderCodeElement.Add(new XElement("center",
                new XElement("f0", "Отсканируйте QR-код")));
            orderCodeElement.Add(new XElement("qrcode",
                new XAttribute("size", "medium"),
                new XAttribute("correction", "medium"),
                joinUsUri.ToString()));
            orderCodeElement.Add(new XElement("np"));
            orderCodeElement.Add(new XElement("center",
                new XElement("f0", "Или введите код вручную")));
            orderCodeElement.Add(new XElement("center",
                new XElement("f2", orderCodeToScan)));
            orderCodeElement.Add(new XElement("center",
                new XElement("f0", "ВАЖНО: используйте код до оплаты заказа")));

            return new Resto.Front.Api.Data.Cheques.BillCheque
            {
                AfterFooter = orderCodeElement
            };
        }

        /// <summary>
        /// Logs the given exception. If logging itself throws, that second exception is logged
        /// under this handler's name.
        /// </summary>
        private void OnError(Exception exception)
        {
            try
            {
                Log.Error(exception, exception.Message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                    nameof(OnError), e.Message);
            }
        }

        #region IDisposable Support

        ~OrderChangedHandler()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization avoids a second, redundant Dispose(false) call once
            // resources are released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the subscriptions. The finalizer path does nothing,
        /// because the subscriptions are managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing) { if (_subscriptions != null) { _subscriptions.Dispose(); } }
        }

        #endregion
    }
}
