/*
 * Keeps a bonus payment limit on an order as external data and refreshes it from the POS wallet
 * service. UpdatePaymentLimits reloads the order and skips all work when POS is disabled.
 * Otherwise it fetches the wallet for the configured WalletId under a retry-inside-timeout policy,
 * stores the guest's matching wallet balance when the customer has a main phone, and then stores
 * the limit through SetMainPaymentLimit. Any failure except AuthenticationException stores a zero
 * limit instead, so readers of GetMainPaymentLimit see MaxSum 0 rather than an old value.
 */
using System;
using System.Linq;
using System.Threading;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Models;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Методы расширения для заказа. Предназначены для работы с бонусными лимитами в поролонном чеке.
    /// </summary>
    public static class OrderMainPaymentLimitExtensions
    {
        /// <summary>
        /// Этот ключ используется для сохранения информации по бонусам в поролонном чеке.
        /// </summary>
        private const string MainPaymentLimitKey = "MainPaymentLimit";
        
        /// <summary>
        /// Позволяет подставить бонусные лимиты в поролонный чек.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <param name="paymentLimit">Бонусные лимиты</param>
        /// <param name="operationService">Сервис операций</param>
        /// <returns>Поролонный чек с дополнительными данными, если операция завершается неуспешно, то вернется поролонный чек, который поступил на вход метода.</returns>
        public static IOrder SetMainPaymentLimit(this IOrder order, PaymentLimit paymentLimit, IOperationService operationService)
        {
            // A null operationService falls back to PluginContext.Operations.
            return order.TrySetExternalData(MainPaymentLimitKey, paymentLimit, operationService ?? PluginContext.Operations);
        }

        /// <summary>
        /// Позволяет прочитать данные по бонусам из поролонного чека.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <returns>Бонусы из поролонного чека, если операция завершается неуспешно, то возвращается null.</returns>
        public static PaymentLimit GetMainPaymentLimit(this IOrder order)
        {
            // Any read error is logged and becomes null; CalcPointsReserve then treats the missing
            // limit as a maximum of 0.
            try
            {
                return order.GetExternalData<PaymentLimit>(MainPaymentLimitKey);
            }
            catch (Exception x)
            {
                Log.Error(x, x.Message);
                
                return null;
            }
        }

        /// <summary>
        /// Позволяет обновить бонусные лимиты для заказа.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <param name="operationService">Сервис операций</param>
        /// <returns>Поролонный чек с дополнительными данными, если операция завершается неуспешно, то вернется поролонный чек, который поступил на вход метода.</returns>
        public static IOrder UpdatePaymentLimits(this IOrder order, IOperationService operationService)
        {
            // Retries the wallet lookup up to 10 times, 500 ms apart, when it throws
            // WalletIdNotFoundException or a PaymentLimitNotFoundException matched through
            // OrInner, and logs each attempt.
            var retryPolicy =
                Policy
                    .Handle<WalletIdNotFoundException>()
                    .OrInner<PaymentLimitNotFoundException>()
                    .WaitAndRetry(10, _ => TimeSpan.FromMilliseconds(500),
                        (ex, timeSpan, retryNumber, context) =>
                        {
                            Log.Information("Get limits failed. Error: {Error}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. ",
                                ex.GetType().Name,
                                timeSpan,
                                retryNumber);
                        });
            // Pessimistic timeout: after 3 seconds the caller gets TimeoutRejectedException even
            // if the wrapped call does not observe cancellation.
            var timeoutPolicy =
                Policy
                    .Timeout(3, Polly.Timeout.TimeoutStrategy.Pessimistic);

            try
            {
                // Works on the latest order version; once reloaded, the catch blocks also log and
                // write against this version.
                order = order.GetCurrentVersion();

                // IsEnabled is nullable, so both null and false skip the POS and leave any earlier
                // stored limit untouched.
                if (PluginContext.PosConfig?.IsEnabled != true)
                {
                    Log.Information("Обращение к POS пропущено так как POS отключен в конфигурации плагина.");
                    return order; 
                }

                var walletId = PluginContext.PosConfig?.WalletId;

                if (walletId != null)
                {
                    // This one-second pause blocks the calling thread and is not counted in the
                    // 3-second timeout.
                    Thread.Sleep(TimeSpan.FromSeconds(1));

                    Log.Information("Для поиска будет использован WalletId со значением: {WalletId}", walletId);
                    // Timeout is the outer policy, so it bounds all retries together: ten 500 ms
                    // waits alone would need 5 s, so the 3 s limit ends the sequence before the
                    // retries run out.
                    var result =
                        timeoutPolicy
                            .Wrap(retryPolicy)
                            .Execute(() => order.GetWallet(walletId.Value));

                    var name = result.ProgramName;
                    var limit = result.PaymentLimit;

                    var phone = order
                        .GetCustomer()
                        ?.Phones
                        .FirstOrDefault(item => item.IsMain)
                        ?.Value;

                    // With no customer or no main phone, the balance step is skipped and only the
                    // limit is stored.
                    if (!string.IsNullOrWhiteSpace(phone))
                    {
                        // Picks the guest wallet whose name equals the program name, ignoring
                        // case; no wallets or no match gives a balance of 0.
                        var balance =
                            PluginContext
                                .GuestClient
                                .GetWallets(phone)
                                .Data
                                .Wallets
                                ?.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                                ?.Balance ?? 0.0m;

                        order
                            .SetClientBalance(balance, operationService);
                    }

                    order
                        .SetMainPaymentLimit(limit, operationService);
                }

                return order;
            }
            catch (AuthenticationException)
            {
                // An authentication failure returns without writing a limit, unlike the other
                // failures below.
                return order;
            }
            catch (Polly.Timeout.TimeoutRejectedException)
            {
                // Timeout, wallet-not-found and limit-not-found each log at Information level and
                // store MaxSum and MinSum of 0.
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(Polly.Timeout.TimeoutRejectedException));

                SetMainPaymentLimit(order, new PaymentLimit
                {
                    MaxSum = 0.0m,
                    MinSum = 0.0m
                }, operationService);
            }
            catch (WalletIdNotFoundException)
            {
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(WalletIdNotFoundException));

                SetMainPaymentLimit(order, new PaymentLimit
                {
                    MaxSum = 0.0m,
                    MinSum = 0.0m
                }, operationService);
            }
            catch (PaymentLimitNotFoundException)
            {
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(PaymentLimitNotFoundException));

                SetMainPaymentLimit(order, new PaymentLimit
                {
                    MaxSum = 0.0m,
                    MinSum = 0.0m
                }, operationService);
            }
            catch (Exception x)
            {
                // Any other exception is logged as a warning with its message and also gets a zero
                // limit.
                Log.Warning(x, "Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ErrorMessage}", order.Number, order.Id, x.Message);

                SetMainPaymentLimit(order, new PaymentLimit
                {
                    MaxSum = 0.0m,
                    MinSum = 0.0m
                }, operationService);
            }

            // Returns the order as read at the start of the try, not the value SetMainPaymentLimit
            // returned; callers read the stored limit back with GetMainPaymentLimit.
            return order;
        }
    }
}
