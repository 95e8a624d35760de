/*
 * When an order moves to the payment screen, rebuilds its bonus-points payment if the order uses
 * bonuses and has a customer. The constructor ties the handler to that notification and Dispose
 * drops it. The handler removes the order's payments when a bonus payment is already there,
 * settles the points reserve, then adds one bonus payment for that amount keyed by the customer's
 * phone; errors are only logged.
 */
using System;
using System.Linq;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    public class NavigatingScreenHandler : IDisposable
    {
        private readonly IDisposable _subscriptions;

        internal NavigatingScreenHandler()
        {
            _subscriptions = new System.Reactive.Disposables.CompositeDisposable
                             {
                                 PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen)
                             };
        }

        /// <summary>
        /// arg.Item3 is the operation service delivered with the event; reserve calculation,
        /// reserve storage and the payment addition go through it, whereas the deletion uses
        /// PluginContext.Operations.
        /// </summary>
        private void OnNavigatingToPaymentScreen((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Organization.IPointOfSale pos, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext) arg)
        {
            try
            {
                if (arg.order.CheckWithBonuses())
                {
                    var iikoCard = PluginContext.Operations.GetBonusPaymentType();

                    if (arg.order.GetCustomer() != null)
                    {
                        try
                        {
                            // Если тип оплаты баллами уже добавлен, удаляем оплаты из заказа.
                            if (arg.order.Payments.Any(item => item.Type.Id == iikoCard.Id))
                            {
                                var editSession = PluginContext.Operations.CreateEditSession();

                                // Every payment item of the order is deleted, not only the bonus
                                // one, in a single edit session submitted with the plugin
                                // credentials.
                                arg.order.Payments.ToList()
                                   .ForEach(item => editSession.DeletePaymentItem(item, arg.order));

                                PluginContext.Operations.SubmitChanges(PluginContext.Credentials, editSession);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed deletion is only logged at information level; the handler
                            // still goes on to settle the reserve and add the payment.
                            Log.Information("Попытка удаления бонусов закончилась ошибкой: {ErrorMessage}", ex.Message);
                        }

                        var pointsDebitItogSum = 0m;

                        var pointsDebit = arg.order.GetPointsReserve();

                        var calculatedPointsDebit = arg.order.CalcPointsReserve(arg.Item3);

                        // The smaller value wins, and a value is stored only when it replaces the
                        // old one: stored 300 and calculated 250 gives 250 and writes it back;
                        // stored 200 and calculated 250 keeps 200 and writes nothing; with no
                        // stored reserve the calculated value is written and used.
                        if (pointsDebit == null || calculatedPointsDebit < pointsDebit)
                        {
                            pointsDebitItogSum = calculatedPointsDebit;

                            arg.order.SetPointsReserve(calculatedPointsDebit, arg.Item3);
                        }
                        else
                        {
                            pointsDebitItogSum = pointsDebit.Value;
                        }

                        // Если сумма не больше 0, пропускаем, так как размер добавляемого типа оплаты должен быть больше 0.
                        if (pointsDebitItogSum <= 0)
                        {
                            // A zero or negative reserve ends the handler here, even if payments
                            // were deleted above.
                            return;
                        }

                        // Sorting by IsMain descending puts a main phone first, so it is preferred
                        // and any other phone is the fallback.
                        var phone = arg.order.GetCustomer().Phones.OrderByDescending(item => item.IsMain).FirstOrDefault();

                        var iikoCardPaymentItemAdditionalData = new IikoCard51PaymentItemAdditionalData
                                                                {
                                                                    Credential = phone.Value,
                                                                    SearchScope = IikoCard51SearchScope.Local
                                                                };

                        // The duplicate check and AddPaymentItem work on the order version
                        // GetCurrentVersion returns, not on the order object passed with the
                        // event.
                        var currentVersionOrder = arg.order.GetCurrentVersion();

                        // Если типа оплаты бонусы еще нет в заказе, то добавляем.
                        if (!currentVersionOrder.Payments.Any(item => item.Type.Id == iikoCard.Id))
                        {
                            var paymentSum = pointsDebitItogSum;

                            if (paymentSum > 0)
                            {
                                var editSession = arg.Item3.CreateEditSession();

                                editSession.AddPaymentItem(paymentSum, iikoCardPaymentItemAdditionalData, iikoCard, currentVersionOrder);

                                arg.Item3.SubmitChanges(PluginContext.Credentials, editSession);
                            }
                            else
                            {
                                Log.Information("Оплата баллами не была добавлена так как расчет суммы баллов составил: {CurrentSum}", paymentSum);
                            }
                        }
                        else
                        {
                            Log.Information("Оплата баллами не была добавлена, так как в заказе {OrderNum}:{OrderId} уже добавлен этот тип оплаты.", arg.order.Number, arg.order.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the reserve calculation, the phone lookup or submitting the edit
                // end here and are logged, not rethrown to the notification source.
                Log.Error(ex, ex.Message);
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _subscriptions?.Dispose();
            }
        }

        ~NavigatingScreenHandler()
        {
            Dispose(false);
        }

        #endregion
    }
}
