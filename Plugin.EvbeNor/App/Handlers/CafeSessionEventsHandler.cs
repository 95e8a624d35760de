/*
 * Runs the plugin's component self-check each time the front opens a cafe session: the constructor
 * subscribes to that notification, and Dispose removes the subscription so the check no longer
 * runs.
 */
namespace Plugin.EvbeNor.App.Handlers
{
    using System;
    using Helpers;

    public class CafeSessionEventsHandler : IDisposable
    {
        private readonly IDisposable _subscriptions;

        internal CafeSessionEventsHandler()
        {
            _subscriptions = new System.Reactive.Disposables.CompositeDisposable
                             {
                                 PluginContext.Notifications.CafeSessionOpening.Subscribe(OnCafeSessionOpening)
                             };
        }

        private void OnCafeSessionOpening((Resto.Front.Api.IReceiptPrinter, Resto.Front.Api.UI.IViewManager) obj)
        {
            // The report string RunAnalysis returns is ignored here, since the method already
            // writes the same table to the log.
            NecessaryComponentsAnalysisHelpers.RunAnalysis();
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _subscriptions?.Dispose();
            }
        }

        ~CafeSessionEventsHandler()
        {
            Dispose(false);
        }

        #endregion
    }

}
