/*
 * Request strings are parsed into a route and typed parameters, and GetParam returns the supplied
 * default for a missing name; the assembly attribute stops parallel runs of every test class,
 * which share the front and plugin context.
 */
using System;
using Plugin.EvbeNor.App.WebServer.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.BeInTouch.Tests
{
    public class RequestParamsTests
    {
        [Fact]
        public void ParseReadsRouteGuidPhoneWithPlusAndFallsBackOnMissingParameter()
        {
            var orderId = Guid.NewGuid();
            var request = RequestParams.Parse($"/add_guest?token=abc&orderId={orderId}&guest=+79991234567");

            Assert.Equal("/add_guest", request.Route);
            Assert.Equal(orderId, request.GetParam("orderId", Guid.Empty));
            // The plus sign survives, where form decoding would turn it into a space.
            Assert.Equal("+79991234567", request.GetParam("guest", string.Empty));
            Assert.Null(request.GetParam("key", (string) null));
            // The query has orderId, not order_id, so the default 7 comes back.
            Assert.Equal(7, request.GetParam("order_id", 7));
        }
    }
}
