// Stand-in for iikoFront's plug-in API (Resto.Front.Api, the host program's own assembly, not served):
// the types and members the plug-in uses. The in-memory terminal behind them is Terminal.cs.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>What iikoFront hands to its plug-ins; the host sets it before it creates one.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
        public static IServiceProvider Services { get; set; }
    }

    public interface ILicensingService
    {
    }

    public interface IReceiptPrinter
    {
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationService
    {
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IRestaurant GetHostRestaurant();
        ITerminalSettings GetHostTerminalSettings();
        ICredentials AuthenticateByPin(string pin);
        IReadOnlyList<IOrder> GetOrders(bool isDeleted = false, bool deletedWithWriteoff = false);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IClient GetClientById(Guid clientId);
        IClient TryGetClientById(Guid clientId);
        IClient TryGetClientByPhone(ICredentials credentials, string phone);
        void AddClientToOrder(ICredentials credentials, IOrder order, IClient client);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<ICafeSession> GetCafeSessions();
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items);
        void PrintBillCheque(ICredentials credentials, IOrder order, PrinterSelectionMode printerSelectionMode);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
        BillChequePrintingNotification BillChequePrinting { get; }
        IObservable<(IOrder parentOrder, Guid[] childOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }
        IObservable<(IOrder order, IUser user)> OrderStorned { get; }
        IObservable<(IOrder order, IUser user)> BeforeDeleteOrder { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
    }

    /// <summary>Bill cheque printing asks each subscriber for the markup it adds to the cheque.</summary>
    public class BillChequePrintingNotification
    {
        private readonly List<Func<Guid, BillCheque>> subscribers = new List<Func<Guid, BillCheque>>();

        public IDisposable Subscribe(Func<Guid, BillCheque> handler)
        {
            lock (subscribers) subscribers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (subscribers) subscribers.Remove(handler); });
        }

        public IReadOnlyList<BillCheque> Ask(Guid orderId)
        {
            Func<Guid, BillCheque>[] handlers;
            lock (subscribers) handlers = subscribers.ToArray();
            return Array.ConvertAll(handlers, handler => handler(orderId));
        }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IRestaurant
    {
        string Name { get; }
        string DepartmentCode { get; }
        string CompanyName { get; }
        Guid DepartmentId { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface ICafeSession
    {
        int Number { get; }
        DateTime OpenTime { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        NotPrinted,
        Printed
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        OrderItemStatus Status { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        Guid? StornedOrderId { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        IClient Client { get; }
        string Phone { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public abstract class PaymentItemAdditionalData
    {
    }

    public enum IikoCard51SearchScope
    {
        Local,
        Global
    }

    public class IikoCard51PaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string Credential { get; set; }
        public IikoCard51SearchScope SearchScope { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public enum PrinterSelectionMode
    {
        None
    }

    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class BeforeDoCheckActionResult
    {
        public List<Document> AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid? OrderId { get; set; }
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.Editors
{
    public interface ISubmittedEntities
    {
    }

    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
        void AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, Type type) : base($"{type.Name} '{id}' not found.") { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }
}
