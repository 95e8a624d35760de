namespace Plugin.EvbeNor.App.Helpers.Config
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using Extensions;
    using Models;
    using Serilog;

    /// <summary>
    /// Помощник конфигурации для web-сервера.
    /// </summary>
    internal static class WebServerConfigHelper
    {
        /// <summary>
        /// Имя базового файла конфигурации плагина.
        /// </summary>
        private const string BaseConfigFileName = "base.web_server_config.xml";

        /// <summary>
        /// Имя файла конфигурации плагина.
        /// </summary>
        private const string PluginConfigFileName = "web_server_config.xml";

        /// <summary>
        /// Загрузить конфигурацию для web-сервера.
        /// </summary>
        /// <returns>Конфигурация web-сервера.</returns>
        public static WebServerConfig Load()
        {
            // Lookup order: the configs directory file, then the registry value "demo_ip", then
            // the base file beside the assembly, then WebServerConfig.Default. Ips is never kept
            // from a file: every path replaces it with this machine's current IPv4 addresses.
            var configFilePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);
            var result = WebServerConfig.Default;

            // Если файл конфигурации существует в обычном месте, тогда просто его загружаем и возвращаем.
            if (File.Exists(configFilePath))
            {
                result = File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<WebServerConfig>();
                // This file is not saved back, so the refreshed Ips exist only in memory.
                result.Ips = GetHostAddressList();

                // Here the registry can only turn demo on. A false, missing or unreadable "demo"
                // value keeps whatever the file says.
                if (GetEnabledDemo())
                {
                    result.EnabledDemo = true;
                }

                return result;
            }

            try
            {
                // The registry path applies only when demo_ip is non-blank. The saved file then
                // carries the registry values over the defaults.
                var registryDemoIp = PluginContext.Registry.ReadRegistryValue("demo_ip", string.Empty);

                if (!string.IsNullOrWhiteSpace(registryDemoIp))
                {
                    result.Ips = GetHostAddressList();
                    result.DemoIp = registryDemoIp;
                    // Unlike the file path, the registry flag here sets EnabledDemo both ways.
                    result.EnabledDemo = GetEnabledDemo();

                    Save(result);
                    return result;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Для Front 6.0 установленного под ограниченной учетной записью пользователя Windows вызывается исключение при обращении к реестру:
                // System.UnauthorizedAccessException
                // Access to the registry key 'HKEY_LOCAL_MACHINE\SOFTWARE\iiko\Plugin.EvbeNor' is denied.
                // В связи с этим реализована следующая логика:
                // 1. При запуске приложения с правами администратора Windows, плагин считает настройки из реестра и создаёт конфигурационный файл в каталоге конфигураций на основе считанных параметров.
                // 2. Приложение, запущенное не от имени администратора, перезаписывает/создаёт конфигурационный файл на основе базового конфигурационного файла, но не может получить параметры из реестра.
                // 3. Поэтому запуск приложения с правами администратора с последующим запуском с ограниченными правами учетной записи позволит создать корректный файл конфигурации.
                // 4. Если же конфигурационный файл создать не удается, плагин использует базовые параметры конфигурации.
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and loading falls through to the base file.
                Log.Error(ex, ex.Message);
            }

            // Пробуем поискать конфиг рядом с плагином.
            configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);
            // Without a base file the defaults are saved. On this path the registry demo flag is
            // not consulted.
            if (File.Exists(configFilePath))
            {
                result = File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<WebServerConfig>();
            }

            result.Ips = GetHostAddressList();

            Save(result);

            return result;
        }

        /// <summary>
        /// Сохранить файл конфигурации.
        /// </summary>
        /// <param name="config">Данные конфигурации.</param>
        private static void Save(WebServerConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml(), Encoding.UTF8);
        }

        /// <summary>
        /// Вручную включить demo.
        /// </summary>
        /// <returns>Признак включения demo.</returns>
        private static bool GetEnabledDemo()
        {
            try
            {
                // A missing value reads as "False", and an unparsable value also yields false.
                if (bool.TryParse(PluginContext.Registry.ReadRegistryValue("demo", "False"), out var enabledDemo))
                {
                    return enabledDemo;
                }

                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Для Front 6.0 установленного под ограниченной учетной записью пользователя Windows вызывается исключение при обращении к реестру:
                // System.UnauthorizedAccessException
                // Access to the registry key 'HKEY_LOCAL_MACHINE\SOFTWARE\iiko\Plugin.EvbeNor' is denied.
                // В связи с этим реализована следующая логика:
                // 1. При запуске приложения с правами администратора Windows, плагин считает настройки из реестра и создаёт конфигурационный файл в каталоге конфигураций на основе считанных параметров.
                // 2. Приложение, запущенное не от имени администратора, перезаписывает/создаёт конфигурационный файл на основе базового конфигурационного файла, но не может получить параметры из реестра.
                // 3. Поэтому запуск приложения с правами администратора с последующим запуском с ограниченными правами учетной записи позволит создать корректный файл конфигурации.
                // 4. Если же конфигурационный файл создать не удается, плагин использует базовые параметры конфигурации.

                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Получить список ip адресов на текущей машине.
        /// </summary>
        /// <returns>Список ip адресов.</returns>
        private static string[] GetHostAddressList()
        {
            // Only IPv4 addresses are kept. The result is an empty array when the host has none.
            return Dns.GetHostEntry(Dns.GetHostName())
                      .AddressList
                      .Where(i => i.AddressFamily == AddressFamily.InterNetwork)
                      .Select(item => item.ToString())
                      .ToArray();
        }
    }
}
