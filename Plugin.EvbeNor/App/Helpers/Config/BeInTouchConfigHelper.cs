namespace Plugin.EvbeNor.App.Helpers.Config
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using Extensions;
    using Serilog;

    /// <summary>
    /// Помощник конфигурации для плагина 'BeInTouch'.
    /// </summary>
    public static class BeInTouchConfigHelper
    {
        /// <summary>
        /// Сервер продуктивной среды.
        /// </summary>
        public const string ProdServer = "https://api.bonus-service.example";

        /// <summary>
        /// Сервер dev среды.
        /// </summary>
        public const string DevServer = "https://api.dev.bonus-service.example";

        /// <summary>
        /// Имя базового файла конфигурации плагина.
        /// </summary>
        private const string BaseConfigFileName = "base.bit_plugin_config.xml";

        /// <summary>
        /// Имя файла конфигурации плагина.
        /// </summary>
        private const string PluginConfigFileName = "bit_plugin_config.xml";

        /// <summary>
        /// Загрузить конфигурацию плагина.
        /// </summary>
        /// <returns>Конфигурация плагина.</returns>
        public static Models.BeInTouchConfig Load(string releaseType)
        {
            // Lookup order: the existing plugin file, then a registry token, then the base file
            // next to the assembly, then built-in defaults. Every branch after the first writes
            // the plugin file.
            var configFilePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);
            var result = Models.BeInTouchConfig.Default;

            // Если файл существует, то конфигурация плагина будет читаться из него.
            if (File.Exists(configFilePath))
            {
                result = File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<Models.BeInTouchConfig>();
                // Server is never taken from the file. It is always recomputed from releaseType,
                // so editing it in the file has no effect.
                result.Server = GetServerFromReleaseType(releaseType);

                return result;
            }

            // Если файла нет, то ищем в ветке реестра для плагина параметры.
            try
            {
                var registryToken = PluginContext.Registry.ReadRegistryValue("token", string.Empty);

                if (!string.IsNullOrWhiteSpace(registryToken))
                {
                    // Only Token and Server come from the registry; every other field keeps its
                    // default. Saving lets the next start take the file branch.
                    result.Token = registryToken;
                    result.Server = GetServerFromReleaseType(releaseType);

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
                Log.Error(ex, ex.Message);
            }

            // Если файла нет, то берем его из каталога плагина.
            configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);
            if (File.Exists(configFilePath))
            {
                // Here Server is kept as the base file gives it and is not derived from
                // releaseType.
                result = File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<Models.BeInTouchConfig>();
            }

            // Also runs when falling back to defaults. A write failure is not caught here and
            // reaches the caller.
            Save(result);

            return result;
        }

        /// <summary>
        /// Сохранить файл конфигурации.
        /// </summary>
        /// <param name="config">Данные конфигурации.</param>
        private static void Save(Models.BeInTouchConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml(), Encoding.UTF8);
        }

        /// <summary>
        /// Получить адрес сервера по типу релизу плагина.
        /// </summary>
        /// <param name="releaseType">Тип релизу плагина.</param>
        /// <returns>Адрес сервера.</returns>
        private static string GetServerFromReleaseType(string releaseType)
        {
            // releaseType must not be null. Only "dev", in any case, selects the dev server; every
            // other value selects production.
            if (releaseType.Equals("dev", StringComparison.OrdinalIgnoreCase))
            {
                return DevServer;
            }

            return ProdServer;
        }
    }
}
