/*
 * Plain carrier that pairs an order's guest phone, status and revision with the order serialized
 * as JSON.
 */
using Resto.Front.Api.Data.Orders;

namespace Plugin.EvbeNor.App.Models
{
    public class OrderForSendingToBeInTouch
    {
        public string GuestPhone { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public int Revision { get; set; }
        public string OrderJsonData { get; set; }
    }
}
