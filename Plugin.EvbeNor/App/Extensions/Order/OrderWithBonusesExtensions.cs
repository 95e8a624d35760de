using System;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Методы расширения для поролонного чека. Предназначены для флага использования бонусов.
    /// </summary>
    public static class OrderWithBonusesExtensions
    {
        /// <summary>
        /// Этот ключ используется для сохранения флага оплаты бонусами в поролонном чеке.
        /// </summary>
        private const string WithBonusesKey = "WithBonuses";

        /// <summary>
        /// Метод позволяет оплатить чек баллами.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <returns>Поролонный чек с дополнительными данными, если операция завершается неуспешно, то вернется поролонный чек, который поступил на вход метода.</returns>
        public static Resto.Front.Api.Data.Orders.IOrder AsWithBonuses(this Resto.Front.Api.Data.Orders.IOrder order)
        {
            try
            {
                // Payment limits are refreshed before the flag is set.
                return order
                    .UpdatePaymentLimits(PluginContext.Operations)
                    .TrySetExternalData(WithBonusesKey, true, PluginContext.Operations);
            }
            catch (Exception x)
            {
                // On any failure the order is returned as passed in, without refreshed limits or
                // the flag.
                Log.Error(x, x.Message);

                return order;
            }
        }

        /// <summary>
        /// Метод позволяет отключить оплату чека баллами.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <returns>>Поролонный чек с дополнительными данными, если операция завершается неуспешно, то вернется поролонный чек, который поступил на вход метода.</returns>
        public static Resto.Front.Api.Data.Orders.IOrder AsWithoutBonuses(this Resto.Front.Api.Data.Orders.IOrder order)
        {
            try
            {
                // Disabling does not refresh payment limits, unlike AsWithBonuses.
                return order
                    .TrySetExternalData(WithBonusesKey, false, PluginContext.Operations); 
            }
            catch (Exception x)
            {
                // On any failure the order is returned as passed in.
                Log.Error(x, x.Message);

                return order;
            }
        }

        /// <summary>
        /// Метод позволяет узнать использует ли заказ баллы для оплаты.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <returns>Флаг использования бонусов, если операция завершается неуспешно, то возвращается false.</returns>
        public static bool CheckWithBonuses(this Resto.Front.Api.Data.Orders.IOrder order)
        {
            try
            {
                // Only a stored true counts. A missing value or a read error both give false.
                return order
                    .GetExternalData<bool?>(WithBonusesKey) == true;
            }
            catch(Exception x)
            {
                Log.Error(x, x.Message);

                return false;
            }
        }
    }
}
