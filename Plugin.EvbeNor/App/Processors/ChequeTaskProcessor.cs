/*
 * Hooks into cheque printing on the POS front. For ordinary orders with no guest attached, it
 * prints a loyalty sign-up heading and a QR code of the configured join link after the fiscal
 * cheque. Register hands a new instance to PluginContext.Operations and returns the registration
 * token, or null if registration fails. BeforeDoCheckAction does all the work, and every other
 * cash-register hook is empty. Every error path returns an empty result, so the cheque prints
 * without the extra document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.EvbeNor.App.Processors
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the host call this object through a proxy across
    /// application-domain boundaries.
    /// </summary>
    public sealed class ChequeTaskProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        public bool IsPrimary => false;

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy stays valid for as long
        /// as the host holds the processor.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, Resto.Front.Api.Data.Security.IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, Resto.Front.Api.Data.Security.IUser cashier, IViewManager viewManager)
        {
        }

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, Resto.Front.Api.Data.Security.IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, Resto.Front.Api.Data.Security.IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, Resto.Front.Api.Data.Security.IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// The order is found by the task's order id. Single throws if no order or more than one
        /// order matches, and the general catch turns that into an empty result.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                var order = PluginContext.Operations
                    .GetOrders()
                    .Single(item => item.Id == chequeTask.OrderId);

                // Delivery orders return before the payment-limit update, so they are left
                // untouched.
                if (order is IDeliveryOrder)
                {
                    return new BeforeDoCheckActionResult();
                }

                // Обновление лимитов
                order.UpdatePaymentLimits(PluginContext.Operations);

                // This check runs after the limit update, so orders with a guest still get updated
                // limits but no QR code. The pattern is false for a null list as well as an empty
                // one.
                if (order.CustomerIds is {Count: > 0})
                {
                    return new(); // Если к чеку прикрепили гостя - ничего не надо делать
                }

                // Null, empty and whitespace-only links all skip printing.
                if (string.IsNullOrWhiteSpace(PluginContext.PluginConfig.JoinUsUrl))
                {
                    return new(); // Если ссылка пустая - ничего не надо делать
                }

                var joinUsUri = new UriBuilder(PluginContext.PluginConfig.JoinUsUrl).Uri;
            
                // The doc root holds the print markup in paper order: first the centred heading,
                // then the QR code.
                var markup = new XElement("doc");
                // Печатаем надпись "Присоединиться к программе лояльности"
                markup.Add(new XElement("center", new XElement("f2", "ПОДКЛЮЧИТЬСЯ К ПРОГРАММЕ ЛОЯЛЬНОСТИ")));
                // Печатаем сам QR-код с заданной ссылкой
                markup.Add(new XElement(
                    "qrcode",
                    new XAttribute("size", "medium"),
                    new XAttribute("correction", "medium"),
                    joinUsUri.ToString()
                ));
                
                // Распечатывать будет на фискальном регистраторе на фискальном чеке
                return new BeforeDoCheckActionResult
                {
                    AfterCheque = new List<Document>
                    {
                        new Document
                        {
                            Markup = markup
                        }
                    }
                };
            }
            catch (UriFormatException)
            {
                // If provided wrong link, then it will skip
                return new BeforeDoCheckActionResult();
            }
            catch (Exception e)
            {
                // All other failures, including a missing order, are logged and yield an empty
                // result, so the fiscal cheque still prints unchanged.
                Log.Error(e, e.Message);
                return new BeforeDoCheckActionResult();
            }
        }

        /// <summary>
        /// The caller must keep the returned token and dispose it later to unregister. Null means
        /// registration failed, either from a license restriction or from another error. Both cases
        /// are logged and neither one throws.
        /// </summary>
        public static IDisposable Register()
        {
            const string processorName = nameof(ChequeTaskProcessor);
            IDisposable registrationToken = null;

            try
            {
                registrationToken = PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor());
                Log.Information("{ProcessorName} was registered.", processorName);
            }
            catch (LicenseRestrictionException ex)
            {
                Log.Error(ex, "{ProcessorName} was not registered.", processorName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            return registrationToken;
        }
    }
}
