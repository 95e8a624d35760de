using System;
using System.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Data.Print;
using Xunit;
using Context = Plugin.EvbeNor.PluginContext;

namespace Plugin.BeInTouch.Tests
{
    public class BonusTests
    {
        /// <summary>
        /// Printing the bill makes the plug-in fetch from the POS the limit of 50 on this order of
        /// 100 and the guest's balance of 80.
        /// </summary>
        [Fact]
        public void BeforeTheBillTheOrderHoldsLimitAndBalanceFromThePos()
        {
            var order = Front.OrderWithGuest(100, Front.Guest(80));

            Front.Terminal.PrintBillCheque(Front.Terminal.Cashier, order, PrinterSelectionMode.None);

            Assert.Equal(50, order.GetMainPaymentLimit().MaxSum);
            Assert.Equal(80, order.GetGuestBalance());
        }

        /// <summary>
        /// Both orders share a guest with 400 points. The first order, of 400, reserves its limit
        /// of 200. That leaves 200 of the balance for the second, of 1000.
        /// </summary>
        [Fact]
        public void CheckInReservesLessWhatOtherOpenOrdersOfTheGuestReserve()
        {
            var phone = Front.Guest(400);
            var first = Front.Terminal.CreateOrder(400);
            var second = Front.Terminal.CreateOrder(1000);

            Front.Service.PushCheckIn(first.Id, phone);
            Front.Service.PushCheckIn(second.Id, phone);

            Assert.Equal(200, first.GetPointsReserve());
            Assert.Equal(200, second.GetPointsReserve());
        }

        /// <summary>
        /// Reserves 30 when the balance is below the limit, 50 when the limit is below the balance,
        /// and 0 on a paid order. In the last case, another open order of the same guest holds a
        /// reserve of 150, more than the balance of 100, so nothing is left.
        /// </summary>
        [Fact]
        public void PointsReserveIsBoundByTheBalanceTheLimitAndWhatIsLeftToPay()
        {
            Assert.Equal(30, Front.OrderWithGuest(100, Front.Guest(30)).CalcPointsReserve(Context.Operations));
            Assert.Equal(50, Front.OrderWithGuest(100, Front.Guest(1000)).CalcPointsReserve(Context.Operations));
            Assert.Equal(0, Front.Terminal.Pay(Front.OrderWithGuest(100, Front.Guest(1000))).CalcPointsReserve(Context.Operations));

            var phone = Front.Guest(100);
            Front.OrderWithGuest(1000, phone).SetPointsReserve(150, Context.Operations);
            Assert.Equal(0, Front.OrderWithGuest(1000, phone).CalcPointsReserve(Context.Operations));
        }

        /// <summary>
        /// A random WalletId matches no wallet at the POS, so the limit drops to zero. The shared
        /// config is restored in finally.
        /// </summary>
        [Fact]
        public void UpdatePaymentLimitsSetsAZeroLimitWhenTheWalletIsNotFound()
        {
            var order = Front.OrderWithGuest(100, Front.Guest(100)).UpdatePaymentLimits(Context.Operations);
            Assert.Equal(50, order.GetMainPaymentLimit().MaxSum);

            var walletId = Context.PosConfig.WalletId;
            try
            {
                Context.PosConfig.WalletId = Guid.NewGuid();
                order.UpdatePaymentLimits(Context.Operations);
                Assert.Equal(0, order.GetMainPaymentLimit().MaxSum);
            }
            finally
            {
                Context.PosConfig.WalletId = walletId;
            }
        }

        /// <summary>
        /// A reserve of 300 on an order of 1000 is paid as 300 in bonuses and 700 in cash.
        /// </summary>
        [Fact]
        public void PayingAnOrderMarkedForBonusesAddsTheBonusPaymentOfTheReserve()
        {
            var phone = Front.Guest(300);
            var order = Front.Terminal.CreateOrder(1000);
            Front.Service.PushCheckIn(order.Id, phone);
            Front.Service.PushBonusesSpend(order.Id);

            var paid = Front.Terminal.Pay(order);

            Assert.Equal(300, paid.Payments.Single(item => item.Type.Name == "Бонусы BeInTouch").Sum);
            Assert.Equal(700, paid.Payments.Single(item => item.Type.Name == "Наличные").Sum);

            // Back on the payment screen with the bonus payment already added: it is added anew.
            order = Front.Terminal.CreateOrder(1000);
            Front.Service.PushCheckIn(order.Id, Front.Guest(300));
            Front.Service.PushBonusesSpend(order.Id);
            var session = Front.Terminal.CreateEditSession();
            session.AddPaymentItem(100, null, Front.Terminal.GetPaymentTypes().Single(item => item.Name == "Бонусы BeInTouch"), order);
            Front.Terminal.SubmitChanges(Front.Terminal.Cashier, session);

            // The 100 already added is not summed with the reserve: a single bonus payment of 300
            // is expected.
            Assert.Equal(300, Front.Terminal.Pay(order).Payments.Single(item => item.Type.Name == "Бонусы BeInTouch").Sum);
        }
    }
}
