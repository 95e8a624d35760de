using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Методы расширения для поролонного чека. Предназначены для работы с идентификатором родительского поролонного чека.
    /// </summary>
    public static class OrderParentOrderIdExtensions
    {
        /// <summary>
        /// Этот ключ используется для сохранения идентификатора родительского поролонного чека.
        /// </summary>
        private const string ParentOrderIdKey = "ParentOrderId";

        /// <summary>
        /// Метод добавляет типового клиента с основным номером телефона в поролонный чек.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <param name="guestPhone">Телефон клиента</param>
        /// <returns>Поролонный чек</returns>
        public static IOrder AddClient(this IOrder order, string guestPhone)
        {
            // Reassigned so that both the add and the return use the current version of the order,
            // not the instance passed in.
            order = order.GetCurrentVersion();

            var client = PluginContext.Operations.TryGetClientByPhone(PluginContext.Credentials, guestPhone);
            // An unknown phone number throws rather than returning the order unchanged, so callers
            // must handle InvalidOperationException.
            if (client == null)
            {
                throw new InvalidOperationException("Номер телефона гостя не найден в системе");
            }

            try
            {
                // Adding the client directly fails with EntityAlreadyInUseException when the order
                // is held by an editing session.
                PluginContext.Operations.AddClientToOrder(PluginContext.Credentials, order, client);
            }
            catch (EntityAlreadyInUseException)
            {
                // In that case the client is added through the editor of the currently edited
                // order, supplied as the tuple's second item.
                PluginContext.Operations.TryEditCurrentOrder((tuple) =>
                {
                    tuple.Item2.AddClientToOrder(PluginContext.Credentials, order, client);
                });
            }
            
            // The order is not re-read after the client is added.
            return order;
        }

        /// <summary>
        /// Метод позволяет подставить идентификатор родительского поролонного чека для поролонного чека.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <param name="parentOrderId">Идентификатор родительского поролонного чека</param>
        /// <param name="operationService">Сервис операций</param>
        /// <returns>Поролонный чек с дополнительными данными, если операция завершается неуспешно, то вернется поролонный чек, который поступил на вход метода.</returns>
        public static IOrder SetParentId(this IOrder order, Guid parentOrderId, IOperationService operationService)
        {
            // A null service falls back to PluginContext.Operations.
            return order.TrySetExternalData(ParentOrderIdKey, parentOrderId, operationService ?? PluginContext.Operations);
        }

        /// <summary>
        /// Позволяет прочитать даныее по идентификатору родительского поролонного чека из поролонного чека.
        /// </summary>
        /// <param name="order">Поролонный чек</param>
        /// <returns>Идентификатор родительского поролонного чека, если операция завершается неуспешно, то возвращается null.</returns>
        public static Guid? GetParentId(this IOrder order)
        {
            // Unlike GetPointsReserve, read errors are not caught here and reach the caller.
            return order.GetExternalData<Guid?>(ParentOrderIdKey);
        }
    }
}
