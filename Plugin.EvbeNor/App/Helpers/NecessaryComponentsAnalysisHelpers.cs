/*
 * Checks that the plugin's prerequisites are in place and reports the outcome as a text table.
 * RunAnalysis runs the credential check and the bonus payment type check, adds the POS-server
 * check only when that server is enabled in the POS configuration, then logs the table and returns
 * it. Each check catches its own exceptions, logs the reason and reports False, so one failing
 * check never stops the others.
 */
namespace Plugin.EvbeNor.App.Helpers
{
    using System;
    using System.Collections.Generic;
    using Clients.IikoCard.Pos.Enum;
    using ConsoleTables;
    using Extensions;
    using Serilog;

    /// <summary>
    /// Помощник для анализа необходимых компонентов.
    /// </summary>
    public static class NecessaryComponentsAnalysisHelpers
    {
        /// <summary>
        /// Запустить анализ работо-способности тест-контекста.
        /// </summary>
        /// <returns>Результат 'рентгена'.</returns>
        public static string RunAnalysis()
        {
            // EnableCount makes the table text end with a row count, so the report shows two or
            // three rows depending on whether the POS check ran.
            ConsoleTable consoleTable = new ConsoleTable(new ConsoleTableOptions
            {
                Columns = new List<string>
                {
                    "Имя теста", "Результат теста"
                },
                EnableCount = true
            });

            // Each cell holds the check's bool converted with ToString, True or False; the details
            // of a failure go only to the log.
            consoleTable.AddRow("Пользователь для плагина", CredentialsAnalysis().ToString())
                        .AddRow("Бонусный тип", BonusTypeAnalysis().ToString());

            if (PluginContext.PosConfig.IsEnabled == true)
            {
                consoleTable.AddRow("Доступ к POS-серверу", PosAnalysis().ToString());
            }

            Log.Information(consoleTable.ToString());

            return consoleTable.ToString();
        }

        /// <summary>
        /// Выполнить анализ наличия и работоспособности данных о пользователе под тестовым Pin-кодом.
        /// </summary>
        /// <returns>Наличие и работоспособность полученного пользователя.</returns>
        private static bool CredentialsAnalysis()
        {
            try
            {
                if (PluginContext.Credentials == null)
                {
                    // The missing-credentials case is thrown so that it reaches the same catch and
                    // log entry as any error from reading PluginContext.Credentials.
                    throw new InvalidOperationException("Пользователь с пин кодом PIN_CODE не найден.");
                }

                Log.Information("Доступ к пользователю используя пин код удалось получить.");

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить доступ к функционалу API по пин коду {PinCode} в связи с проблемой: {ErrorMessage}.", "PIN_CODE", ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Выполнить анализ наличия бонусного типа.
        /// </summary>
        /// <returns>Наличие бонусного типа.</returns>
        private static bool BonusTypeAnalysis()
        {
            try
            {
                if (PluginContext.Operations.GetBonusPaymentType() == null)
                {
                    // Before failing, the payment types the plugin can see are logged, which shows
                    // what was available when the bonus type is not found.
                    Log.Information("Доступные плагину типы оплаты: {@PaymentTypes}", PluginContext.Operations.GetPaymentTypes());

                    throw new InvalidOperationException("Бонусный тип с нужным названием не найден.");
                }

                Log.Information("Бонусный тип оплаты удалось установить.");

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось найти бонусный тип оплаты по причине: {ErrorMessage}.", ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Выполнить анализ доступа к POS-серверу.
        /// </summary>
        /// <returns>Доступ к POS-серверу.</returns>
        private static bool PosAnalysis()
        {
            try
            {
                // The request uses a new random order id and the response content is never read;
                // only its ErrorException decides the outcome.
                var paymentsResponse = PluginContext.PaymentClient.GetPayments(Guid.NewGuid(), DiscountsMode.WithDiscounts);

                if (paymentsResponse.ErrorException != null)
                {
                    // An error carried in the response is rethrown so the catch below logs it and
                    // returns false.
                    throw paymentsResponse.ErrorException;
                }

                Log.Information("Доступ к POS-серверу успешно получен.");

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить доступ к POS-серверу по причине: {ErrorMessage}.", ex.Message);

                return false;
            }
        }
    }
}
