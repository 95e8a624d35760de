// Stand-in for iikoFront's entities (part of the host, not rebuilt): plain records behind the API's interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace StandIns.Front
{
    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new Guid[0];
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new IOrderRootItem[0];
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new IPaymentItem[0];
        /// <summary>
        /// ResultSum here is only the sum of Amount × Price over the product items, so with one
        /// item of 1 × 250 it is 250; modifiers, discounts and surcharges, which iikoFront counts
        /// in an order's result sum, play no part.
        /// </summary>
        public decimal ResultSum => Items.OfType<IOrderProductItem>().Sum(item => item.Amount * item.Price);
        public decimal ProcessedPaymentsSum => Payments.OfType<PaymentItem>().Where(item => item.IsProcessed).Sum(item => item.Sum);
        public Guid? StornedOrderId { get; set; }

        public Order Copy(int revision)
        {
            var copy = (Order) MemberwiseClone();
            copy.Revision = revision;
            return copy;
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public IClient Client { get; set; }
        public string Phone { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public OrderItemStatus Status { get; set; } = OrderItemStatus.NotPrinted;
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new IOrderModifierItem[0];

        public ProductItem Copy(decimal price) => new ProductItem { Product = Product, Amount = Amount, Price = price };

        public ProductItem Printed()
        {
            var copy = (ProductItem) MemberwiseClone();
            copy.Status = OrderItemStatus.Printed;
            return copy;
        }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
    }

    public class Phone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public IReadOnlyList<IPhone> Phones { get; set; }
    }

    public class User : IUser, ICredentials
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class CafeSession : ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
    }
}
