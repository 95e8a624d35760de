/*
 * Provides order helpers against the front-end API held in PluginContext. They detect orders
 * marked by a fixed product name, derive a four-digit bill code and refetch orders and their split
 * children. They also look up wallet payment info and customers, run guest check-in that stores a
 * points reserve, and serialize orders to indented JSON through the ToBitOrder and
 * ToBitDeliveryOrder conversions. Order and client lookups go through PluginContext.Operations,
 * and wallet data through PluginContext.PaymentClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.IikoCard.Pos;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Models;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Orders;
using Serilog;
using static Plugin.EvbeNor.App.Extensions.Order.OrderPointsReserveExtensions;
using static Plugin.EvbeNor.App.Extensions.Order.OrderWithBonusesExtensions;
using static Plugin.EvbeNor.App.Extensions.Order.OrderParentOrderIdExtensions;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderExtensions
    {
        /// <summary>
        /// Throws for a null order. Otherwise returns true when any root item passes the fixed
        /// product name check below.
        /// </summary>
        public static bool CanIgnored(this IOrder order)
        {
            if (order != null)
                return order.Items.Any(item => CanIgnored(item));

            throw new ArgumentNullException(nameof(order));
        }

        private static bool CanIgnored(this IOrderRootItem orderItem)
        {
            try
            {
                // An item that is not a product item makes this cast yield null, so the property
                // access throws. That exception is caught and logged, and the item counts as not
                // matching. A match is the fixed name on the product itself or on any assigned
                // modifier, compared ignoring case.
                var productItem = orderItem as IOrderProductItem;
                return productItem.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase) ||
                    productItem.AssignedModifiers.Any(item => item.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                Log.Error(e, "Неудалось получить информацию о позиции: {@Position}", orderItem);
                return false;
            }
        }

        public static string GetOrderCode(this IOrder order)
        {
            try
            {
                // Delivery orders and null orders get no code.
                if (order == null || order is IDeliveryOrder) return null;

                // The date comes from the cafe session with the highest number, or from the
                // current time when there is no session.
                var openDate = PluginContext.Operations.GetCafeSessions().OrderByDescending(item => item.Number).FirstOrDefault()?.OpenTime ?? DateTime.Now;
                var day = openDate.Day;
                var month = openDate.Month * 100;
                // Example: order 57 in a session opened on 14 March gives 57 + 14 + 300 = 371,
                // formatted as 0371. Reordering the digits as positions 1, 3, 0, 2 gives 3107. The
                // modulo keeps the value to four digits.
                var d = ((order.Number + day + month) % 10000).ToString("0000");
                return $"{d[1]}{d[3]}{d[0]}{d[2]}";
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось получить код заказа: {ErrorMessage}", e.Message);
                return String.Empty;
            }
        }

        public static IOrder GetCurrentVersion(this IOrder order)
        {
            // Refetches the order by id. A null order looks up Guid.Empty.
            return PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
        }

        public static IEnumerable<IOrder> GetChildOrders(this Guid orderId)
        {
            // Split children are non-delivery open orders whose stored parent id equals the given
            // id. The Where filters run again on every enumeration of the result.
            return PluginContext.Operations.GetOrders(false, false)
            .Where(item => item is not IDeliveryOrder)
            .Where(item => item.GetParentId() == orderId);
        }

        public static ApplicableMarketingCampaignInfo GetWallet(this IOrder order, Guid walletId)
        {
            // Only infos for the requested wallet are kept. No matching infos gives
            // WalletIdNotFoundException, and none carrying a payment limit gives
            // PaymentLimitNotFoundException. Otherwise the first info with a limit is returned.
            var inf = PluginContext.PaymentClient.GetPayments(order.Id, DiscountsMode.Apply)?.Data?.Infos?.Where(info => info.WalletId == walletId);
            if(inf == null)
                throw new WalletIdNotFoundException();
            if(!inf.Any())
                throw new WalletIdNotFoundException();
            var res = inf.FirstOrDefault(item => item.PaymentLimit != null);
            if(res == null)
                throw new PaymentLimitNotFoundException();
            if(res.PaymentLimit == null)
                throw new PaymentLimitNotFoundException();
            return res;
        }

        public static IClient GetCustomer(this IOrder order)
        {
            if (order is IDeliveryOrder deliveryOrder)
                return deliveryOrder.Client;

            // Non-delivery orders resolve only their first customer id. With no customer ids, null
            // is returned.
            if (order.CustomerIds?.Any() == true)
            {
                var customerId = order.CustomerIds.First();
                return PluginContext.Operations.GetClientById(customerId);
            }

            return null;
        }

        public static void DoCheckIn(this IOrder order, string guestPhone, out decimal outLimit)
        {
            DoCheckIn(order.Id, guestPhone, out outLimit);
        }

        public static void DoCheckIn(this Guid orderIikoId, string guestPhone, out decimal outLimit)
        {
            outLimit = 0;
            var order = PluginContext.Operations.TryGetOrderById(orderIikoId);

            // An id that no longer resolves to an order is treated as a split parent: each child
            // is checked in and their limits are summed. For example, children with limits 100 and
            // 50 give 150. With no children, the id is reported as not found.
            if (order == null)
            {
                var childOrders = GetChildOrders(orderIikoId);
                if (childOrders.Any())
                {
                    foreach (var item in childOrders)
                    {
                        item.DoCheckIn(guestPhone, out decimal limit);
                        outLimit += limit;
                    }

                    Log.Warning("Произведен чекин через приложение гостя (или чат бот) в сплит заказ.\n" +
                        "Id исходного заказа: {ParentOrderId}\n" +
                        "Id дочерних заказов: {childOrderIds}",
                        orderIikoId, childOrders.Select(item => item.Id).ToArray());
                    return;
                }
                else throw new EntityNotFoundException(orderIikoId, typeof(IOrder));
            }

            // The reserve is computed on the current version after the chained calls. It is then
            // written to the order's stored data and returned through outLimit.
            var pointsReserve = order.GetCurrentVersion()
                .AsWithoutBonuses()
                .AddClient(guestPhone)
                .CalcPointsReserve(PluginContext.Operations);
            order.SetPointsReserve(pointsReserve, PluginContext.Operations);
            outLimit = pointsReserve;
        }

        public static string ToJson(this IOrder order, IClient client)
        {
            // Delivery orders ignore the client argument. Both branches log the converted fields
            // before serializing them as indented JSON.
            if (order is IDeliveryOrder deliveryOrder)
            {
                var bitDeliveryOrder = deliveryOrder.ToBitDeliveryOrder();
                Log.Information("Delivery order {OrderNumber}:{OrderId} has been changed.\n" +
                    " BillCode:{BillCode}\n" +
                    " IsBonusesSpend:{IsBonusesSpend}\n" +
                    " Phone:{Phone}\n" +
                    " MaxSum:{MaxSum}\n" +
                    " Status:{Status}\n" +
                    " Revision:{Revision}",
                    order.Number, order.Id,
                    bitDeliveryOrder.BillCode,
                    bitDeliveryOrder.IsBonusesSpend,
                    bitDeliveryOrder.Phone,
                    bitDeliveryOrder.PaymentLimit?.MaxSum,
                    order.Status,
                    order.Revision);

                return bitDeliveryOrder.ToJson(Formatting.Indented);
            }
            else
            {
                var bitOrder = order.ToBitOrder(client);
                Log.Information("Order {OrderNumber}:{OrderId} has been changed.\n" +
                    " BillCode:{BillCode}\n" +
                    " IsBonusesSpend:{IsBonusesSpend}\n" +
                    " Phone:{Phone}\n" +
                    " MaxSum:{MaxSum}\n" +
                    " Status:{Status}\n" +
                    " Revision:{Revision}",
                    order.Number, order.Id,
                    bitOrder.BillCode,
                    bitOrder.IsBonusesSpend,
                    bitOrder.Phone,
                    bitOrder.PaymentLimit?.MaxSum,
                    order.Status,
                    order.Revision);

                return bitOrder.ToJson(Formatting.Indented);
            }
        }
    }
}
