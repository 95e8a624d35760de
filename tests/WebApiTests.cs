/*
 * The plugin's HTTP API is driven with tokened GET requests, and the tests check status codes and
 * JSON bodies: 403 for a wrong token, 501 for an unknown route, 404 for an unknown order and 400
 * for a second bill. Payment limits, bonus spending, guest attachment by plain or encrypted phone,
 * order listing and bill status are each checked against the order afterwards.
 */
using System;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Helpers;
using Resto.Front.Api.Data.Orders;
using Xunit;
using Context = Plugin.EvbeNor.PluginContext;

namespace Plugin.BeInTouch.Tests
{
    public class WebApiTests
    {
        /// <summary>
        /// The token is added before any extra query, and the body is parsed as JSON, so only
        /// routes that answer with JSON may use this helper.
        /// </summary>
        private static (int Status, JObject Body) Call(string route, string query = "")
        {
            var (status, body) = Front.Get($"{route}?token={Front.Token}{query}");
            return (status, JObject.Parse(body));
        }

        [Fact]
        public void ApiRefusesAWrongTokenAndAnUnknownRoute()
        {
            Assert.Equal(403, Front.Get("/orders?token=wrong").Status);
            Assert.Equal(501, Call("/v2/unknown").Status);
        }

        [Fact]
        public void ToBillPrintsTheBillAndReturnsTheLimitsThenRefusesASecondBill()
        {
            var order = Front.OrderWithGuest(100, Front.Guest(30));

            var (status, body) = Call("/v1/order/to_bill", $"&order_id={order.Id}");

            Assert.Equal(200, status);
            Assert.Equal((int) OrderStatus.Bill, (int) body["Result"]["Order"]["Status"]);
            Assert.Equal((int) OrderItemStatus.Printed, (int) body["Result"]["Order"]["Items"][0]["Status"]);
            // A guest built with 30 gives a limit of 30 on this 100 order.
            Assert.Equal(30, (decimal) body["Result"]["PaymentLimit"]["Result"]["MaxSum"]);
            // The deposit limit reports the error by name inside a 200 response instead of failing
            // the call.
            Assert.Equal("WalletIdNotFoundException", (string) body["Result"]["DepositPaymentLimit"]["Error"]);
            Assert.Equal(400, Call("/v1/order/to_bill", $"&order_id={order.Id}").Status);
            Assert.Equal(404, Call("/v1/order/to_bill", $"&order_id={Guid.NewGuid()}").Status);
        }

        [Fact]
        public void PaymentLimitAndBonusesSpendAnswerForAKnownOrderOnly()
        {
            var order = Front.OrderWithGuest(100, Front.Guest(1000));

            var limit = Call("/v1/order/payment_limit", $"&order_id={order.Id}");
            Assert.Equal(200, limit.Status);
            // A guest built with 1000 gets a limit of 50 on a 100 order.
            Assert.Equal(50, (decimal) limit.Body["Result"]["PaymentLimit"]["Result"]["MaxSum"]);

            var spend = Call("/bonuses_spend", $"&orderId={order.Id}");
            Assert.Equal(200, spend.Status);
            Assert.True(order.CheckWithBonuses());

            Assert.Equal(404, Call("/v1/order/payment_limit", $"&order_id={Guid.NewGuid()}").Status);
            Assert.Equal(404, Call("/bonuses_spend", $"&orderId={Guid.NewGuid()}").Status);
        }

        [Fact]
        public void AddGuestTakesAPlainPhoneOrOneEncryptedWithTheKey()
        {
            var key = Front.Service.Key.Split(':');
            // Each form gives the phone as plain text, as ciphertext under the service key split
            // at the colon, or as ciphertext under a key sent in the key parameter.
            foreach (var query in new Func<string, string>[]
            {
                phone => $"&guest={phone}",
                phone => $"&guest={Uri.EscapeDataString(Cryptography.Encrypt(phone, key[0], key[1]))}",
                phone => $"&guest={Uri.EscapeDataString(Cryptography.Encrypt(phone, "0123456789abcdef0123456789abcdef", "fedcba9876543210"))}&key=0123456789abcdef0123456789abcdef:fedcba9876543210"
            })
            {
                var phone = Front.Guest(100);
                var order = Front.Terminal.CreateOrder(100);

                Assert.Equal(200, Call("/add_guest", $"&orderId={order.Id}{query(phone)}").Status);
                // The client found by that phone must be the order's first customer.
                Assert.Equal(Front.Terminal.TryGetClientByPhone(null, phone).Id, Front.Terminal.TryGetOrderById(order.Id).CustomerIds[0]);
            }
            Assert.Equal(404, Call("/add_guest", $"&orderId={Guid.NewGuid()}&guest=79990000000").Status);
        }

        [Fact]
        public void OrdersPaymentTypesBonusLimitsAndSetOrderToBill()
        {
            var order = Front.OrderWithGuest(100, Front.Guest(20));
            var closed = Front.Terminal.Pay(Front.Terminal.CreateOrder(10));

            var orders = Front.Get($"/orders?token={Front.Token}").Body;
            Assert.Contains(order.Id.ToString(), orders);
            // A paid order drops out of the order list.
            Assert.DoesNotContain(closed.Id.ToString(), orders);
            Assert.Contains("Бонусы BeInTouch", Front.Get($"/get_payments?token={Front.Token}").Body);
            // The body holds its result under Reqult, whose Status is 505 while the configured
            // deposit wallet is in place.
            Assert.Equal(505, (int) Call("/get_bonus_limits", $"&orderId={order.Id}").Body["Reqult"]["Status"]);
            Assert.Equal(404, Call("/get_bonus_limits", $"&orderId={Guid.NewGuid()}").Status);

            Assert.Equal(200, Call("/set_order_to_bill", $"&orderId={order.Id}").Status);
            Assert.Equal(OrderStatus.Bill, Front.Terminal.TryGetOrderById(order.Id).Status);
            Assert.Equal(400, Call("/set_order_to_bill", $"&orderId={order.Id}").Status);
            Assert.Equal(404, Call("/set_order_to_bill", $"&orderId={Guid.NewGuid()}").Status);

            var depositWalletId = Context.PosConfig.DepositWalletId;
            try
            {
                // The shared config is switched to the front's wallet and restored in finally, so
                // other tests see the earlier value.
                Context.PosConfig.DepositWalletId = Front.WalletId;
                var limits = Call("/get_bonus_limits", $"&orderId={order.Id}").Body["Reqult"];
                Assert.Equal(200, (int) limits["Status"]);
                // With that wallet the limit becomes 20, matching the amount the guest was built
                // with.
                Assert.Equal(20, (decimal) limits["MaxSum"]);
            }
            finally
            {
                Context.PosConfig.DepositWalletId = depositWalletId;
            }
        }
    }
}
