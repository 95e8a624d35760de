using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Workers;
using Xunit;
using Context = Plugin.EvbeNor.PluginContext;

namespace Plugin.BeInTouch.Tests
{
    public class BeInTouchTests
    {
        /// <summary>
        /// Takes the last message on the cable channel. Its data field holds the reply as a JSON
        /// string, so it is parsed a second time to reach action, args and ErrorMessage.
        /// </summary>
        private static JObject LastReply()
        {
            var frame = JObject.Parse(Front.Service.ReceivedOn("cable").Last());
            return JObject.Parse((string) frame["data"]);
        }

        /// <summary>
        /// A guest with 300 points checks in on an order of 1000. The reserve is bounded by the
        /// balance, so 300 is expected both on the order and in the reply's BonusesSpend. The bonus
        /// limit and guest messages must each name the order id.
        /// </summary>
        [Fact]
        public void CheckInAddsTheGuestReservesPointsSendsLimitAndGuestAndReplies()
        {
            var phone = Front.Guest(300);
            var order = Front.Terminal.CreateOrder(1000);

            Front.Service.PushCheckIn(order.Id, phone);

            var current = Front.Terminal.TryGetOrderById(order.Id);
            Assert.Equal(Front.Terminal.TryGetClientByPhone(null, phone).Id, current.CustomerIds.Single());
            Assert.Equal(300, current.GetPointsReserve());
            Assert.Equal("check_in", (string) LastReply()["action"]);
            Assert.Equal(300, (decimal) LastReply()["args"]["Data"]["BonusesSpend"]);
            Assert.Contains(Front.Service.ReceivedOn("bonus_limit"), body => body.Contains(order.Id.ToString()) && body.Contains("300"));
            Assert.Contains(Front.Service.ReceivedOn("guest"), body => body.Contains(order.Id.ToString()) && body.Contains(phone));
        }

        /// <summary>
        /// The second part waits until the plug-in reports the new order as its own parent before
        /// splitting it. It then pushes bonuses spend on the parent id and expects every child
        /// returned by Split to be marked.
        /// </summary>
        [Fact]
        public void BonusesSpendMarksTheOrderOrItsSplitChildrenAndReplies()
        {
            var order = Front.Terminal.CreateOrder(100);
            Front.Service.PushBonusesSpend(order.Id);
            Assert.True(order.CheckWithBonuses());
            Assert.Equal("bonuses_spend", (string) LastReply()["action"]);
            Assert.Null(LastReply()["ErrorMessage"]);

            var parent = Front.Terminal.CreateOrder(200);
            Assert.True(Front.WaitFor(() => parent.GetParentId() == parent.Id));
            var children = Front.Terminal.Split(parent);
            Front.Service.PushBonusesSpend(parent.Id);
            Assert.All(children, child => Assert.True(child.CheckWithBonuses()));
            Assert.Null(LastReply()["ErrorMessage"]);
        }

        /// <summary>
        /// A random Guid matches no order. Both commands must still reply under their own action,
        /// with an error containing not found.
        /// </summary>
        [Fact]
        public void CommandsForAnUnknownOrderReplyWithTheError()
        {
            Front.Service.PushCheckIn(Guid.NewGuid(), Front.Guest(10));
            Assert.Equal("check_in", (string) LastReply()["action"]);
            Assert.Contains("not found", (string) LastReply()["ErrorMessage"]);

            Front.Service.PushBonusesSpend(Guid.NewGuid());
            Assert.Equal("bonuses_spend", (string) LastReply()["action"]);
            Assert.Contains("not found", (string) LastReply()["ErrorMessage"]);
        }

        /// <summary>
        /// The POS config is shared by every test, so the finally block pushes the working password
        /// back even when an assertion fails. The last assertion shows the analysis reaches the POS
        /// server again after that.
        /// </summary>
        [Fact]
        public void UpdatePosDataReplacesThePosConfigThatTheChecksUse()
        {
            try
            {
                Front.Service.PushUpdatePosData("127.0.0.1", 7001, "pos-login", "wrong-password");
                Assert.Equal("wrong-password", Context.PosConfig.Password);
                Assert.Contains("| Доступ к POS-серверу     | False", NecessaryComponentsAnalysisHelpers.RunAnalysis());
            }
            finally
            {
                Front.Service.PushUpdatePosData("127.0.0.1", 7001, "pos-login", "pos-password");
            }
            Assert.Contains("| Доступ к POS-серверу     | True", NecessaryComponentsAnalysisHelpers.RunAnalysis());
        }

        [Fact]
        public void OrdersReachTheServiceWithGuestAndLimitAndEachRevisionOnlyOnce()
        {
            // A worker started by a test before takes every revision as sent at its first pass, 5 s after its start.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(6));
            var phone = Front.Guest(100);
            var order = Front.Terminal.CreateOrder(100);
            Front.Service.PushCheckIn(order.Id, phone);
            var id = order.Id.ToString();

            // Waits up to 40 seconds for the running worker to post the order. It then waits for
            // more than one bonus limit message naming it, beyond the one check-in sends.
            Assert.True(Front.WaitFor(() => Front.Service.ReceivedOn("orders").Any(body => body.Contains(id)), 40));
            Assert.True(Front.WaitFor(() => Front.Service.ReceivedOn("bonus_limit").Count(body => body.Contains(id)) > 1));
            // The guest message carries the phone without its leading plus sign, while the order
            // body's Phone field below keeps the full number.
            Assert.Contains(Front.Service.ReceivedOn("guest"), body => body.Contains(id) && body.Contains(phone.Substring(1)) && !body.Contains(phone));
            // Sleeps past at least one more worker pass, so a revision sent twice would show up as
            // a duplicate in the check below.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(6));

            var revisions = Front.Service.ReceivedOn("orders").Select(JObject.Parse).Where(body => (string) body["Id"] == id).Select(body => (int) body["Revision"]).ToList();
            Assert.Equal(revisions.Distinct().Count(), revisions.Count);
            Assert.Contains(Front.Service.ReceivedOn("orders").Select(JObject.Parse), body => (string) body["Id"] == id && (string) body["Phone"] == phone);

            // An order the service could not be reached for is sent at the next pass.
            var worker = new SendOrdersToBitWorker(TimeSpan.FromSeconds(5), false);
            // This first pass takes every revision already present as sent, so only the order
            // created below is new to this worker.
            worker.Elapsed();
            var service = new Uri(BeInTouchConfigHelper.ProdServer);
            try
            {
                // Registering null for the service address makes it unreachable, so the pass below
                // cannot deliver the new order. The finally block puts the service back for the
                // remaining tests.
                StandIns.Network.Register(service, null);
                order = Front.Terminal.CreateOrder(100);
                Assert.True(Front.WaitFor(() => order.GetParentId() == order.Id));
                ((StandIns.Front.Order) Front.Terminal.TryGetOrderById(order.Id)).OpenTime = DateTime.Now.AddMinutes(-1);
                // Runs a pass while the service is unreachable, after the order's open time has
                // been moved a minute back.
                worker.Elapsed();
            }
            finally
            {
                StandIns.Network.Register(service, Front.Service);
            }
            // With the service registered again, this pass must deliver the order that failed
            // before.
            worker.Elapsed();
            Assert.Contains(Front.Service.ReceivedOn("orders"), body => body.Contains(order.Id.ToString()));
        }

        /// <summary>
        /// A deleted order, a paid one and its storno must each reach delete_order. The
        /// closed-orders worker is then driven once by hand through Elapsed, and the latest order
        /// group must list the paid order.
        /// </summary>
        [Fact]
        public void DeletedAndStornedOrdersAreDeletedThereAndClosedOrdersSentAsAGroup()
        {
            var deleted = Front.Terminal.CreateOrder(100);
            Front.Terminal.Delete(deleted);
            var closed = Front.Terminal.Pay(Front.Terminal.CreateOrder(100));
            var storno = Front.Terminal.Storno(closed);

            foreach (var id in new[] { deleted.Id, closed.Id, storno.Id })
                Assert.True(Front.WaitFor(() => Front.Service.ReceivedOn("delete_order").Any(body => body.Contains(id.ToString()))), id.ToString());

            new LoadClosedOrdersWorker(TimeSpan.FromHours(2), false).Elapsed();
            Assert.Contains(closed.Id.ToString(), Front.Service.ReceivedOn("order_groups").Last());
        }
    }
}
