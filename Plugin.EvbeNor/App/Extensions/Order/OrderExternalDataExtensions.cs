/*
 * Persists typed values in an order's external data as JSON wrappers, with an in-memory cache as a
 * fallback store. Writes go through an edit session under a retry policy. When the order stays
 * locked the value is cached instead, and a successful write clears the cached entry. Reads check
 * the cache first and only then the stored external data, so a cached value shadows the stored one
 * until it is cleared or expires.
 */
using System;
using System.Runtime.Remoting;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Plugin.EvbeNor.App.Models;
using static Plugin.EvbeNor.App.Extensions.Order.OrderExtensions;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderExternalDataExtensions
    {
        /// <summary>
        /// Entries are keyed as key-orderId. A null wrapper removes the entry; otherwise the entry
        /// is kept with a two-day sliding expiration. Cache errors are logged and swallowed.
        /// </summary>
        private static IOrder SetExternalDataToCache<T>(this IOrder order, string key, OrderExternalData<T> data, IAppCache appCache)
        {
            try
            {
                if(data == null)
                    appCache.Remove($"{key}-{order.Id}");
                else
                    appCache.Add($"{key}-{order.Id}", data, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromDays(2) });

            }
            catch (Exception e)
            {
                Log.Error(e, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, data, e.Message);
            }

            return order;
        }

        private static OrderExternalData<T> GetExternalDataFromCache<T>(this IOrder order, string key, IAppCache appCache)
        {
            try
            {
                // Returns null on a miss or on any error, which makes GetExternalData fall through
                // to the stored data.
                return appCache.Get<OrderExternalData<T>>($"{key}-{order.Id}");

            }
            catch (Exception e)
            {
                Log.Error(e, "External data not get from order {OrderNum}:{OrderId} key:{Key}: {ErrorMessage}", order.Number, order.Id, key, e.Message);
                return null;
            }
        }

        public static IOrder TrySetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            if (order == null)
                return order;

            var externalData = new OrderExternalData<T> { Data = data };
            // Lock and modification conflicts are retried up to five more times, 200 ms apart.
            // Other exceptions pass straight through.
            var policy = Policy
                .Handle<EntityAlreadyInUseException>()
                .Or<EntityModifiedException>()
                .WaitAndRetry(
                    retryCount: 5,
                    sleepDurationProvider: item => TimeSpan.FromMilliseconds(200),
                    onRetry: (ex, timeSpan, retryNumber, context) =>
                    {
                        Log.Information("Set external data failed. ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}.",
                            ex.GetType(), ex.Message, timeSpan, retryNumber);
                    });

            try
            {
                policy.Execute(() =>
                {
                    externalData = order.SetExternalData(key, data, operationService);
                });
                // Clearing the cache after a successful write keeps a stale cached value from
                // shadowing the newly stored one.
                _ = order.SetExternalDataToCache<T>(key, null, PluginContext.AppCache);
            }
            catch (RemotingException)
            {
                // A remoting failure on the given service is retried through
                // PluginContext.Operations. Exceptions other than EntityAlreadyInUseException from
                // this fallback leave the method without the logging below, because sibling catch
                // clauses do not cover a catch block.
                try
                {
                    policy.Execute(() =>
                    {
                        externalData = order.SetExternalData(key, data, PluginContext.Operations);
                    });
                    _ = order.SetExternalDataToCache<T>(key, null, PluginContext.AppCache);
                }
                catch (EntityAlreadyInUseException)
                {
                    _ = order.SetExternalDataToCache(key, externalData, PluginContext.AppCache);
                }
            }
            catch (EntityAlreadyInUseException)
            {
                // When the order is still locked after all retries, the value is kept only in the
                // cache so that reads still see it.
                _ = order.SetExternalDataToCache(key, externalData, PluginContext.AppCache);
            }
            catch (Exception e)
            {
                Log.Error(e, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, e.Message);
                // This also catches an EntityModifiedException that remains after the retries run
                // out; it is logged and rethrown.
                throw;
            }

            return order;
        }

        public static OrderExternalData<T> SetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            if (order == null)
                return null;

            // The latest revision is fetched first so the edit session works on the current order.
            order = order.GetCurrentVersion();

            var externalData = new OrderExternalData<T> { Data = data };
            var json = externalData.ToJson(Formatting.None);
            try
            {
                var editSession = operationService.CreateEditSession();
                editSession.AddOrderExternalData(key, json, true, order);
                editSession.SubmitChanges(operationService);
            }
            catch (RemotingException e)
            {
                // On a remoting failure the same change is resubmitted through
                // PluginContext.Operations. A second failure propagates to the caller.
                Log.Information(e.Message);
                var editSession = PluginContext.Operations.CreateEditSession();
                editSession.AddOrderExternalData(key, json, true, order);
                editSession.SubmitChanges(PluginContext.Operations);
            }

            Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", order.Number, order.Id, key, externalData);

            return externalData;
        }

        public static T GetExternalData<T>(this IOrder order, string key)
        {
            var cacheOrderData = order.GetExternalDataFromCache<T>(key, PluginContext.AppCache);
            if (cacheOrderData == null)
            {
                try
                {
                    // A missing key reads as the empty JSON object, giving a wrapper whose Data
                    // the JSON leaves unset. An EntityNotFoundException yields default(T).
                    var orderData = (PluginContext.Operations.TryGetOrderExternalDataByKey(order, key) ?? "{}").FromJson<OrderExternalData<T>>();
                    return orderData.Data;
                }
                catch (EntityNotFoundException)
                {
                    return default;
                }
            }
            return cacheOrderData.Data;
        }
    }
}
