using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Методы расширения для поролонного чека. Предназначены для работы с резервом баллов.
    /// </summary>
    public static class OrderPointsReserveExtensions
    {
        /// <summary>
        /// Этот ключ используется для сохранения информации по резерву баллов в поролонном чеке.
        /// </summary>
        private const string PointsReserveKey = "PointsReserve";

        /// <summary>
        /// Метод позволяет подставить резерв баллов для поролонного чека.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <param name="value">Резерв баллов</param>
        /// <param name="operationService">Сервис операций</param>
        /// <returns>Поролонный чек с дополнительными данными, если операция завершается неуспешно, то вернется поролонный чек, который поступил на вход метода.</returns>
        public static IOrder SetPointsReserve(this IOrder order, decimal? value, IOperationService operationService)
        {
            // A null value is allowed and is used to clear a reserve.
            return order.TrySetExternalData(PointsReserveKey, value, operationService ?? PluginContext.Operations);
        }

        /// <summary>
        /// Позволяет прочитать даныее по резерву баллов из поролонного чека.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <returns>Резерв баллов, если операция завершается неуспешно, то возвращается null.</returns>
        public static decimal? GetPointsReserve(this IOrder order)
        {
            // Read errors are logged and treated as no reserve, so sums count them as zero.
            try
            {
                return order.GetExternalData<decimal?>(PointsReserveKey);
            }
            catch (Exception x)
            {
                Log.Error(x, x.Message);

                return null;
            }
        }

        /// <summary>
        /// Метод позволяет рассчитать резерв баллов для поролонного чека.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <param name="operationService">Сервис операций</param>
        /// <returns>Резерв баллов</returns>
        public static decimal CalcPointsReserve(this IOrder order, IOperationService operationService)
        {
            var resultSum = order.ResultSum;
            var processedPaymentsSum = order.ProcessedPaymentsSum;

            // Unpaid remainder, e.g. ResultSum 1000 minus 300 already paid gives 700. A fully paid
            // order reserves nothing.
            var leftSum = resultSum - processedPaymentsSum;
            if (leftSum <= 0.0m)
            {
                return 0.0m;
            }

            // Limits are refreshed before MaxSum is read, and later steps use the refreshed order.
            order = order.UpdatePaymentLimits(operationService);

            var maximumAmount = 
                order
                    .GetMainPaymentLimit()
                    ?.MaxSum ?? 0.0m;
            if (maximumAmount <= 0.0m)
            {
                return 0.0m;
            }

            // Open orders (New or Bill) of the same customer, excluding this order and its parent.
            var ordersWithRefreshReserve =
                PluginContext
                    .Operations
                    .GetOrders(false)
                    .Where(item => item.Id != order.Id && item.Id != order.GetParentId())
                    .Where(item => item.Status == OrderStatus.New || item.Status == OrderStatus.Bill)
                    .Where(item => item.GetCustomer() != null && item.GetCustomer().Id == order.GetCustomer()?.Id)
                    .ToList();

            // Side effect: the stored reserve is cleared on sibling orders that share this order's
            // parent and hold the same reserve as this order.
            ordersWithRefreshReserve
                .ForEach(item =>
                {
                    // Если чек является дочерним, но у него общий родитель с текущим чеком.
                    if (item.GetParentId() != null && item.GetParentId() == order.GetParentId())
                    {
                        if (GetPointsReserve(item) == GetPointsReserve(order))
                        {
                            Log.Information("Была произведена корректировака при расчете общего резерва так как резервы дочерних заказов совпали.");
                            SetPointsReserve(item, null, operationService);
                        }
                    }
                });
            
            var otherFreezedBonuses = ordersWithRefreshReserve
                .Sum(item => GetPointsReserve(item) ?? 0.0m);

            var balance = order.GetGuestBalance();

            // If the other reserves already exceed the balance, nothing is reserved.
            if (balance < otherFreezedBonuses)
            {
                Log.Warning("Общий резерв баллов превысил баланс гостя! Вероятно не удалось запросить баланс гостя. Order:{OrderNum}:{OrderId}", order.Number, order.Id);
                return 0.0m;
            }

            // Result is the smallest of balance minus other reserves, MaxSum and the remainder.
            // For example, balance 500 and other reserves 200 give 300, which MaxSum 250 caps to
            // 250, and a remainder of 700 leaves it at 250.
            var result = balance - otherFreezedBonuses;
            result = result <= maximumAmount ? result : maximumAmount;

            if (result > leftSum)
            {
                result = leftSum;
            }

            return result;
        }
    }
}
