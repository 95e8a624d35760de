// Stand-in for the maker's BeInTouch client library (Clients.BeInTouch, not served): the clients
// deliver each call to the BeInTouch service stand-in registered at BeInTouchSettings.BaseUri.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clients.BeInTouch.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using Serilog;
using StandIns;

namespace Clients.BeInTouch.Models
{
    public class BeInTouchSettings
    {
        public string AuthToken { get; set; }
        public Uri BaseUri { get; set; }
    }

    public class Credentials
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }

    public class PaymentLimit
    {
        public decimal MaxSum { get; set; }
        public decimal MinSum { get; set; }
    }

    public class ConnectResponse
    {
        public bool IsSuccess { get; set; }
        public string RestaurantCode { get; set; }
        public string JoinUsUrl { get; set; }
        public string Key { get; set; }
        public bool? PosEnabled { get; set; }
        public string PosAddress { get; set; }
        public int? PosPort { get; set; }
        public Guid? WalletId { get; set; }
        public string CredentialsString { get; set; }
        public Credentials Credentials { get; set; }
    }

    public class OrderItem
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>An order in the form BeInTouch takes it.</summary>
    public class Order
    {
        public Order(IOrder order)
        {
            Id = order.Id;
            Number = order.Number;
            Revision = order.Revision;
            Status = order.Status.ToString();
            OpenTime = order.OpenTime;
            CloseTime = order.CloseTime;
            Sum = order.ResultSum;
            PaidSum = order.ProcessedPaymentsSum;
            Items = order.Items.OfType<IOrderProductItem>()
                .Select(item => new OrderItem { Name = item.Product.Name, Amount = item.Amount, Price = item.Price })
                .ToList();
        }

        public Guid Id { get; set; }
        public int Number { get; set; }
        public int Revision { get; set; }
        public string Status { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public decimal Sum { get; set; }
        public decimal PaidSum { get; set; }
        public List<OrderItem> Items { get; set; }
        public string BillCode { get; set; }
        public bool IsBonusesSpend { get; set; }
        public PaymentLimit PaymentLimit { get; set; }
        public IClient Client { get; set; }
        public string Phone { get; set; }
    }

    public class DeliveryOrder : Order
    {
        public DeliveryOrder(IDeliveryOrder order) : base(order)
        {
            Client = order.Client;
            Phone = order.Phone;
        }
    }
}

namespace Clients.BeInTouch.Clients
{
    public interface IAuthClient
    {
        ConnectResponse Connect(string[] ips, int port, Version version, bool isMainTerminal);
        void Disconnect();
    }

    public interface IOrdersClient
    {
        IRestResponse SetOrder(string orderJson);
        IRestResponse SetGuest(Guid orderId, string phone);
        IRestResponse SetBonusLimit(Guid orderId, decimal maxSum);
        IRestResponse DeleteOrder(Guid orderId);
        IRestResponse SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operationService, bool isDeleted, bool deletedWithWriteoff);
    }

    public class AuthClient : IAuthClient
    {
        private readonly ILogger logger;
        private readonly BeInTouchSettings settings;

        public AuthClient(ILogger logger, BeInTouchSettings settings)
        {
            this.logger = logger;
            this.settings = settings;
        }

        public ConnectResponse Connect(string[] ips, int port, Version version, bool isMainTerminal)
        {
            try
            {
                return Network.Find<BeInTouchService>(settings.BaseUri).Connect(settings.AuthToken, ips, port, version, isMainTerminal);
            }
            catch (WebException e)
            {
                logger.Error(e, "BeInTouch connect failed: {ErrorMessage}", e.Message);
                return new ConnectResponse();
            }
        }

        public void Disconnect()
        {
            try
            {
                Network.Find<BeInTouchService>(settings.BaseUri).Disconnect(settings.AuthToken);
            }
            catch (WebException e)
            {
                logger.Error(e, "BeInTouch disconnect failed: {ErrorMessage}", e.Message);
            }
        }
    }

    public class OrdersClient : IOrdersClient
    {
        private readonly ILogger logger;
        private readonly BeInTouchSettings settings;

        public OrdersClient(ILogger logger, BeInTouchSettings settings)
        {
            this.logger = logger;
            this.settings = settings;
        }

        public IRestResponse SetOrder(string orderJson) => Post("orders", orderJson);

        public IRestResponse SetGuest(Guid orderId, string phone)
            => Post("guest", JsonConvert.SerializeObject(new { order_id = orderId, phone }));

        public IRestResponse SetBonusLimit(Guid orderId, decimal maxSum)
            => Post("bonus_limit", JsonConvert.SerializeObject(new { order_id = orderId, max_sum = maxSum }));

        public IRestResponse DeleteOrder(Guid orderId)
            => Post("delete_order", JsonConvert.SerializeObject(new { order_id = orderId }));

        public IRestResponse SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operationService, bool isDeleted, bool deletedWithWriteoff)
            => Post("order_groups", JsonConvert.SerializeObject(orders.Select(order => order is IDeliveryOrder delivery
                ? new DeliveryOrder(delivery)
                : new Models.Order(order) { Client = operationService.TryGetClientById(order.CustomerIds.FirstOrDefault()) })));

        private IRestResponse Post(string route, string body)
        {
            var response = new RestResponse { ResponseStatus = ResponseStatus.Completed };
            try
            {
                response.StatusCode = Network.Find<BeInTouchService>(settings.BaseUri).Receive(settings.AuthToken, route, body);
            }
            catch (WebException e)
            {
                logger.Error(e, "BeInTouch {Route} failed: {ErrorMessage}", route, e.Message);
                response.ResponseStatus = ResponseStatus.Error;
                response.ErrorException = e;
                response.ErrorMessage = e.Message;
            }
            return response;
        }
    }
}
