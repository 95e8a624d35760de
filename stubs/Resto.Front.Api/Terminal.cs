// Stand-in for iikoFront itself (the host program, not rebuilt): a plain in-memory terminal behind
// Resto.Front.Api.PluginContext. It keeps orders, clients, payment types, users, cafe sessions and
// order external data, applies edit sessions, prints to its output and raises the notifications
// outside its lock. Its licence check refuses every cheque task processor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace StandIns.Front
{
    public class Terminal : IOperationService, INotificationService, IPluginIntegrationService, IServiceProvider, ILog,
        ITerminal, ITerminalsGroup, IRestaurant, ITerminalSettings
    {
        private readonly object sync = new object();
        private readonly TextWriter output;
        private readonly string dataFolder;
        private readonly List<Order> orders = new List<Order>();
        private readonly List<Client> clients = new List<Client>();
        private readonly List<PaymentType> paymentTypes = new List<PaymentType>();
        private readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private readonly List<CafeSession> cafeSessions = new List<CafeSession>();
        private readonly Dictionary<Guid, Dictionary<string, string>> externalData = new Dictionary<Guid, Dictionary<string, string>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> beforeOrderBill = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        private readonly Subject<(IOrder, Guid[], IUser)> orderSplitted = new Subject<(IOrder, Guid[], IUser)>();
        private readonly Subject<(IOrder, IUser)> orderStorned = new Subject<(IOrder, IUser)>();
        private readonly Subject<(IOrder, IUser)> beforeDeleteOrder = new Subject<(IOrder, IUser)>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> navigatingToPaymentScreen =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private int revision;
        private int lastNumber;

        public Terminal(string dataFolder, TextWriter output)
        {
            this.dataFolder = dataFolder;
            this.output = TextWriter.Synchronized(output);
            Directory.CreateDirectory(GetConfigsDirectoryPath());
            Directory.CreateDirectory(GetDataStorageDirectoryPath());
            Cashier = AddUser(Guid.NewGuid().ToString(), "Кассир");
        }

        /// <summary>The user at the till, who does what the host's commands do.</summary>
        public User Cashier { get; }

        /// <summary>Sets this terminal into Resto.Front.Api.PluginContext, as iikoFront does before it loads a plug-in.</summary>
        public Terminal Install()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Services = this;
            return this;
        }

        // The host's own side: what the cashier does at the till.

        public User AddUser(string pin, string name)
        {
            lock (sync) return users[pin] = new User { Name = name };
        }

        public IPaymentType AddPaymentType(string name)
        {
            var paymentType = new PaymentType { Name = name };
            lock (sync) paymentTypes.Add(paymentType);
            return paymentType;
        }

        public IClient AddClient(string phone, string name)
        {
            var client = new Client { Name = name, Phones = new[] { new Phone { Value = phone, IsMain = true } } };
            lock (sync) clients.Add(client);
            return client;
        }

        public IOrder CreateOrder(decimal sum, IClient deliveryClient = null)
        {
            var order = deliveryClient == null
                ? new Order()
                : new DeliveryOrder { Client = deliveryClient, Phone = deliveryClient.Phones.FirstOrDefault()?.Value };
            order.Items = new[] { new ProductItem { Product = new Product { Name = "Блюдо" }, Amount = 1, Price = sum } };
            return Change(change => change.Add(order)).Single();
        }

        public void OpenCafeSession()
        {
            lock (sync) cafeSessions.Add(new CafeSession { Number = cafeSessions.Count + 1, OpenTime = DateTime.Now });
            // The printer and view manager are passed as null, where iikoFront hands its handlers
            // the real receipt printer and view manager.
            cafeSessionOpening.OnNext((null, null));
        }

        public IOrder Pay(IOrder order)
        {
            // The point of sale, view manager and operation context are null here; in iikoFront a
            // handler gets real ones.
            navigatingToPaymentScreen.OnNext((GetOrderById(order.Id), null, this, null, null));
            var cash = GetPaymentTypes().First(item => item.Name == "Наличные");
            return Edit(order.Id, item =>
            {
                var rest = item.ResultSum - item.Payments.Sum(payment => payment.Sum);
                if (rest > 0)
                    item.Payments = item.Payments.Append(new PaymentItem { Type = cash, Sum = rest }).ToArray();
                item.Payments = item.Payments.Select(payment => new PaymentItem { Type = payment.Type, Sum = payment.Sum, IsProcessed = true }).ToArray();
                item.Status = OrderStatus.Closed;
                item.CloseTime = DateTime.Now;
            });
        }

        public IOrder Storno(IOrder order)
        {
            var original = GetOrderById(order.Id);
            var storno = new Order
            {
                StornedOrderId = original.Id,
                Status = OrderStatus.Closed,
                CloseTime = DateTime.Now,
                Items = original.Items.OfType<ProductItem>().Select(item => item.Copy(-item.Price)).ToArray()
            };
            var stornoOrder = Change(change => change.Add(storno)).Single();
            orderStorned.OnNext((stornoOrder, Cashier));
            return stornoOrder;
        }

        public void Delete(IOrder order)
        {
            beforeDeleteOrder.OnNext((GetOrderById(order.Id), Cashier));
            Edit(order.Id, item => item.Status = OrderStatus.Deleted);
        }

        /// <summary>Splits the order by cash registers into two child orders that keep its guests and external data; the parent is gone.</summary>
        public IReadOnlyList<IOrder> Split(IOrder order)
        {
            var parent = GetOrderById(order.Id);
            var children = Change(change =>
            {
                orders.RemoveAll(item => item.Id == parent.Id);
                for (var i = 0; i < 2; i++)
                {
                    var child = new Order
                    {
                        CustomerIds = parent.CustomerIds,
                        Items = parent.Items.OfType<ProductItem>().Select(item => item.Copy(item.Price / 2)).ToArray()
                    };
                    externalData[child.Id] = new Dictionary<string, string>(ExternalData(parent.Id));
                    change.Add(child);
                }
            });
            orderSplitted.OnNext((parent, children.Select(item => item.Id).ToArray(), Cashier));
            return children;
        }

        // IOperationService

        public ITerminal GetHostTerminal() => this;
        public ITerminalsGroup GetHostTerminalsGroup() => this;
        public IRestaurant GetHostRestaurant() => this;
        public ITerminalSettings GetHostTerminalSettings() => this;

        public ICredentials AuthenticateByPin(string pin)
        {
            lock (sync) return users.TryGetValue(pin, out var user) ? user : null;
        }

        public IReadOnlyList<IOrder> GetOrders(bool isDeleted = false, bool deletedWithWriteoff = false)
        {
            lock (sync) return orders.Where(item => isDeleted || item.Status != OrderStatus.Deleted).ToArray();
        }

        /// <summary>The current version of the order, or null when there is none (the plug-in answers 404 on null).</summary>
        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId);

        /// <summary>
        /// GetOrderById above shares this lookup, so it also gives null for an unknown id, whereas
        /// iikoFront's GetOrderById throws EntityNotFoundException and only the Try variant returns
        /// null.
        /// </summary>
        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (sync) return orders.FirstOrDefault(item => item.Id == orderId);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (sync) return ExternalData(order.Id).TryGetValue(key, out var value) ? value : null;
        }

        public IClient GetClientById(Guid clientId) => TryGetClientById(clientId) ?? throw new EntityNotFoundException(clientId, typeof(IClient));

        public IClient TryGetClientById(Guid clientId)
        {
            lock (sync) return clients.FirstOrDefault(item => item.Id == clientId);
        }

        public IClient TryGetClientByPhone(ICredentials credentials, string phone)
        {
            lock (sync) return clients.FirstOrDefault(item => item.Phones.Any(known => Digits(known.Value) == Digits(phone)));
        }

        public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client)
        {
            Authorize(credentials);
            Edit(order.Id, item => item.CustomerIds = new[] { client.Id });
        }

        /// <summary>
        /// This never runs the action and always throws, as if no order were open, whereas
        /// iikoFront runs it on the order that is open on screen.
        /// </summary>
        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction)
            => throw new InvalidOperationException("No order is open for editing on this terminal.");

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            Authorize(credentials);
            Change(change => ((EditSession) editSession).Changes.ForEach(item => item.Apply(this, change.Edit(item.OrderId))));
            // This returns a new, empty session rather than the entities just created or changed,
            // which iikoFront returns from SubmitChanges.
            return new EditSession();
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes()
        {
            lock (sync) return paymentTypes.ToArray();
        }

        public IReadOnlyList<ICafeSession> GetCafeSessions()
        {
            lock (sync) return cafeSessions.ToArray();
        }

        public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items)
        {
            Authorize(credentials);
            var ids = items.Select(item => item.Id).ToList();
            Edit(order.Id, item => item.Items = item.Items.OfType<ProductItem>()
                .Select(product => ids.Contains(product.Id) ? product.Printed() : product).ToArray());
            Print($"Сервисный чек заказа {order.Number}: позиций {ids.Count}");
        }

        public void PrintBillCheque(ICredentials credentials, IOrder order, PrinterSelectionMode printerSelectionMode)
        {
            Authorize(credentials);
            beforeOrderBill.OnNext((GetOrderById(order.Id), Cashier, this, null));
            order = Edit(order.Id, item => item.Status = OrderStatus.Bill);
            var cheque = $"Пречек заказа {order.Number}: к оплате {order.ResultSum:0.00}";
            foreach (var billCheque in BillChequePrinting.Ask(order.Id).Where(item => item?.AfterFooter != null))
            {
                cheque += Environment.NewLine + billCheque.AfterFooter;
            }
            Print(cheque);
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
            => throw new LicenseRestrictionException("The plug-in's licence does not allow a cheque task processor on this terminal.");

        // INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill => beforeOrderBill;
        public BillChequePrintingNotification BillChequePrinting { get; } = new BillChequePrintingNotification();
        public IObservable<(IOrder parentOrder, Guid[] childOrderIds, IUser user)> OrderSplittedByCashRegisters => orderSplitted;
        public IObservable<(IOrder order, IUser user)> OrderStorned => orderStorned;
        public IObservable<(IOrder order, IUser user)> BeforeDeleteOrder => beforeDeleteOrder;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening => cafeSessionOpening;
        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => navigatingToPaymentScreen;

        // IPluginIntegrationService, IServiceProvider, ILog

        public string GetConfigsDirectoryPath() => Path.Combine(dataFolder, "configs");
        public string GetDataStorageDirectoryPath() => Path.Combine(dataFolder, "storage");

        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;

        public void Info(string message) => output.WriteLine($"INFO  {message}");
        public void Warn(string message) => output.WriteLine($"WARN  {message}");
        public void Error(string message) => output.WriteLine($"ERROR {message}");
        public void Error(string message, Exception exception) => output.WriteLine($"ERROR {message} {exception}");

        // The host terminal, its group and restaurant.

        public Guid Id { get; } = Guid.NewGuid();
        public string Name => "Касса 1";
        string ITerminalsGroup.Name => "Группа касс";
        string IRestaurant.Name => "Ресторан";
        public string DepartmentCode => "001";
        public string CompanyName => "Компания";
        public Guid DepartmentId { get; } = Guid.NewGuid();
        /// <summary>
        /// This is fixed to true, while in iikoFront it depends on how the terminal is set up.
        /// </summary>
        public bool IsMainTerminal => true;

        private void Print(string text) => output.WriteLine($"PRINT {text}");

        private static string Digits(string phone) => new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());

        private static void Authorize(ICredentials credentials)
        {
            if (!(credentials is User))
                throw new InvalidOperationException("The operation needs the credentials of a terminal user.");
        }

        private Dictionary<string, string> ExternalData(Guid orderId)
            => externalData.TryGetValue(orderId, out var data) ? data : externalData[orderId] = new Dictionary<string, string>();

        private Order Current(Guid orderId)
            => orders.FirstOrDefault(item => item.Id == orderId) ?? throw new EntityNotFoundException(orderId, typeof(IOrder));

        private IOrder Edit(Guid orderId, Action<Order> edit) => Change(change => edit(change.Edit(orderId))).Single();

        /// <summary>Applies a change under the lock; OrderChanged follows outside it for each order changed or added.</summary>
        private IReadOnlyList<IOrder> Change(Action<Transaction> change)
        {
            var transaction = new Transaction(this);
            lock (sync) change(transaction);
            foreach (var order in transaction.Changed)
            {
                orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            }
            return transaction.Changed;
        }

        /// <summary>Orders handed out stay as they were: a change works on a copy that gets the next revision.</summary>
        private class Transaction
        {
            private readonly Terminal terminal;
            public readonly List<Order> Changed = new List<Order>();

            public Transaction(Terminal terminal)
            {
                this.terminal = terminal;
            }

            public Order Edit(Guid orderId)
            {
                var order = Changed.FirstOrDefault(item => item.Id == orderId);
                if (order != null) return order;
                var current = terminal.Current(orderId);
                order = current.Copy(++terminal.revision);
                terminal.orders[terminal.orders.IndexOf(current)] = order;
                Changed.Add(order);
                return order;
            }

            public void Add(Order order)
            {
                order.Number = ++terminal.lastNumber;
                order.Revision = ++terminal.revision;
                terminal.orders.Add(order);
                Changed.Add(order);
            }
        }

        private class EditSession : IEditSession, ISubmittedEntities
        {
            public readonly List<(Guid OrderId, Action<Terminal, Order> Apply)> Changes = new List<(Guid, Action<Terminal, Order>)>();

            /// <summary>
            /// isPublic is ignored, and the value is stored the same either way, unlike iikoFront,
            /// which keeps the flag with the external data.
            /// </summary>
            public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order)
                => Changes.Add((order.Id, (terminal, item) => terminal.ExternalData(item.Id)[key] = value));

            /// <summary>
            /// additionalData is dropped, so a credential or search scope given in
            /// IikoCard51PaymentItemAdditionalData reaches no payment item, while iikoFront keeps
            /// it with the payment. The new item is also not processed until Pay marks every
            /// payment processed.
            /// </summary>
            public void AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order)
                => Changes.Add((order.Id, (terminal, item) => item.Payments = item.Payments.Append(new PaymentItem { Type = paymentType, Sum = sum }).ToArray()));

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
                => Changes.Add((order.Id, (terminal, item) => item.Payments = item.Payments.Where(payment => payment.Id != paymentItem.Id).ToArray()));
        }
    }
}
