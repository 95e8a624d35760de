/*
 * Order extension data is checked through the test front: a new order takes its own id as parent
 * id, and the points reserve, main payment limit and without-bonuses flag read back after being
 * written.
 */
using System;
using Plugin.EvbeNor.App.Extensions.Order;
using Xunit;
using Context = Plugin.EvbeNor.PluginContext;
using PosPaymentLimit = Clients.IikoCard.Pos.Models.PaymentLimit;

namespace Plugin.BeInTouch.Tests
{
    public class OrderDataTests
    {
        [Fact]
        public void EveryNewOrderGetsItsOwnIdAsParentOrderId()
        {
            var order = Front.Terminal.CreateOrder(100);

            // Polling through Front.WaitFor, instead of reading once, lets a parent id that is set
            // after creation still pass.
            Assert.True(Front.WaitFor(() => Front.Terminal.TryGetOrderById(order.Id).GetParentId() == order.Id));
        }

        [Fact]
        public void ExternalDataRoundTripsThroughTheOrder()
        {
            var order = Front.Terminal.CreateOrder(100);

            Assert.Null(order.GetPointsReserve());
            order.SetPointsReserve(12.5m, Context.Operations);
            order.SetMainPaymentLimit(new PosPaymentLimit { MaxSum = 40, MinSum = 1 }, Context.Operations);
            order.AsWithoutBonuses();

            Assert.Equal(12.5m, order.GetPointsReserve());
            Assert.Equal(40, order.GetMainPaymentLimit().MaxSum);
            Assert.False(order.CheckWithBonuses());
            // The stored order's revision is past that of the object CreateOrder returned, so the
            // writes reached the terminal as edits.
            Assert.True(Front.Terminal.TryGetOrderById(order.Id).Revision > order.Revision);
        }
    }
}
