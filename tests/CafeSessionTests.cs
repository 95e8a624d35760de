/*
 * Checks the table of necessary components that the plug-in logs and returns from its analysis. It
 * covers both the opening of a cafe session and a terminal lacking the plug-in's requirements.
 */
using Plugin.EvbeNor.App.Helpers;
using StandIns.Front;
using Xunit;

namespace Plugin.BeInTouch.Tests
{
    public class CafeSessionTests
    {
        [Fact]
        public void CafeSessionOpeningLogsTheCheckTable()
        {
            // Counts the rows already in the shared output, since earlier tests may have logged
            // the table too.
            var tables = Front.Output.Count("| Пользователь для плагина | True");

            Front.Terminal.OpenCafeSession();

            Assert.Equal(tables + 1, Front.Output.Count("| Пользователь для плагина | True"));
            Assert.Contains("| Бонусный тип             | True", Front.Output.Text);
        }

        [Fact]
        public void AnalysisFailsWithoutThePluginUserOrTheBonusPaymentType()
        {
            var front = Front.Terminal;
            try
            {
                // A fresh terminal on the temp folder replaces the shared one. It is restored in
                // finally so later tests get the shared terminal back.
                Resto.Front.Api.PluginContext.Operations = new Terminal(System.IO.Path.GetTempPath(), new LogWriter());

                var table = NecessaryComponentsAnalysisHelpers.RunAnalysis();

                Assert.Contains("| Пользователь для плагина | False", table);
                Assert.Contains("| Бонусный тип             | False", table);
            }
            finally
            {
                Resto.Front.Api.PluginContext.Operations = front;
            }
        }
    }
}
