/*
 * Stores a client balance decimal in the order's external data under one fixed key and reads it
 * back. Reads return zero when the value is absent or the read fails.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderClientBalanceExtensions
    {
        private const string ClientBalanceKey = "ClientBalance";

        public static IOrder SetClientBalance(this IOrder order, decimal clientBalance, IOperationService operationService)
        {
            // A null service falls back to the plugin-wide PluginContext.Operations.
            return order.TrySetExternalData(ClientBalanceKey, clientBalance, operationService ?? PluginContext.Operations);
        }

        public static decimal GetGuestBalance(this IOrder order)
        {
            try
            {
                return order.GetExternalData<decimal?>(ClientBalanceKey) ?? 0m;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return 0.0m;
            }
        }
    }
}
