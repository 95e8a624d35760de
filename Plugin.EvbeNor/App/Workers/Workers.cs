/*
 * Groups three timed workers into one CompositeDisposable on the subscription stack: order sending
 * every 5 seconds, web server restart hourly and closed orders every 2 hours. Disposing that one
 * entry disposes all three.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace Plugin.EvbeNor.App.Workers
{
    public static class Workers
    {
        public static void Initialize(Stack<IDisposable> subscriptions)
        {
            subscriptions
                .Push(
                    new CompositeDisposable
                    {
                        new SendOrdersToBitWorker(TimeSpan.FromSeconds(5)),
                        new WebServerRestartWorker(TimeSpan.FromHours(1)),
                        new LoadClosedOrdersWorker(TimeSpan.FromHours(2))
                    }
                );
        }
    }
}
