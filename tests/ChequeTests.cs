/*
 * Checks what the plug-in adds to printed cheques. Bill cheques of orders without a guest get the
 * join-us QR code and code. An empty doc is added when no join-us URL is configured.
 * ChequeTaskProcessor attaches a join block after a fiscal cheque.
 */
using System;
using System.Linq;
using Plugin.EvbeNor.App.Processors;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Xunit;
using Context = Plugin.EvbeNor.PluginContext;

namespace Plugin.BeInTouch.Tests
{
    public class ChequeTests
    {
        /// <summary>
        /// Returns the text after the last PRINT marker in the shared output, that is, the most
        /// recently printed cheque.
        /// </summary>
        private static string LastCheque() => Front.Output.Text.Split(new[] { "PRINT " }, StringSplitOptions.None).Last();

        [Fact]
        public void BillChequeOfAnOrderWithoutGuestCarriesTheJoinUsQrAndCode()
        {
            Front.Terminal.OpenCafeSession();
            var order = Front.Terminal.CreateOrder(250);
            Front.Terminal.PrintBillCheque(Front.Terminal.Cashier, order, PrinterSelectionMode.None);

            var opened = Front.Terminal.GetCafeSessions().Last().OpenTime;
            // For order number 12 in a session opened on day 5 of month 3: 12 + 5 + 300 = 317,
            // formatted as 0317. Taking its digits in the order 1, 3, 0, 2 gives the code 3701.
            var digits = ((order.Number + opened.Day + opened.Month * 100) % 10000).ToString("0000");
            var code = $"{digits[1]}{digits[3]}{digits[0]}{digits[2]}";
            Assert.Contains($"https://join.bonus-service.example/r/4217?order_code=4217{code}</qrcode>", LastCheque());
            Assert.Contains($"<f2>4217#{code}</f2>", LastCheque());
        }

        [Fact]
        public void BillChequeAddsAnEmptyDocWithoutJoinUsUrlAndNothingForAGuest()
        {
            var order = Front.Terminal.CreateOrder(100);
            var joinUsUrl = Context.PluginConfig.JoinUsUrl;
            try
            {
                // An empty JoinUsUrl, restored in finally, must leave an empty doc at the end of
                // the bill.
                Context.PluginConfig.JoinUsUrl = "";
                Front.Terminal.PrintBillCheque(Front.Terminal.Cashier, order, PrinterSelectionMode.None);
                Assert.EndsWith("<doc />", LastCheque().TrimEnd());
            }
            finally
            {
                Context.PluginConfig.JoinUsUrl = joinUsUrl;
            }

            Front.Terminal.PrintBillCheque(Front.Terminal.Cashier, Front.OrderWithGuest(100, Front.Guest(0)), PrinterSelectionMode.None);
            Assert.DoesNotContain("<doc", LastCheque());
        }

        [Fact]
        public void FiscalChequeGetsTheJoinQrOnlyWhenTheOrderHasNoGuest()
        {
            var processor = new ChequeTaskProcessor();

            var result = processor.BeforeDoCheckAction(new ChequeTask { OrderId = Front.Terminal.CreateOrder(100).Id }, null, null, null);
            var markup = result.AfterCheque.Single().Markup.ToString();
            Assert.Contains("ПОДКЛЮЧИТЬСЯ К ПРОГРАММЕ ЛОЯЛЬНОСТИ", markup);
            Assert.Contains($"{Front.Service.JoinUsUrl}</qrcode>", markup);

            var withGuest = Front.OrderWithGuest(100, Front.Guest(0));
            // For an order with a guest, no after-cheque block is returned at all.
            Assert.Null(processor.BeforeDoCheckAction(new ChequeTask { OrderId = withGuest.Id }, null, null, null).AfterCheque);
        }
    }
}
