namespace Plugin.EvbeNor.App.Helpers.Config
{
    using System.IO;
    using System.Reflection;
    using System.Text;
    using Extensions;
    using Models;

    /// <summary>
    /// Помощник конфигурации для выполнения запросов к POS-серверу.
    /// </summary>
    internal static class PosConfigHelper
    {
        /// <summary>
        /// Имя базового файла конфигурации плагина.
        /// </summary>
        private const string BaseConfigFileName = "base.pos_config.xml";

        /// <summary>
        /// Имя файла конфигурации плагина.
        /// </summary>
        private const string PluginConfigFileName = "pos_config.xml";

        /// <summary>
        /// Загрузить конфигурацию плагина.
        /// </summary>
        /// <returns>Конфигурация плагина.</returns>
        public static PosConfig Load()
        {
            // Lookup follows the same order as the plugin config: the configs directory copy
            // first, then the base file beside the assembly, then PosConfig.Default.
            var configFilePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);
            var result = PosConfig.Default;

            // Если файл конфигурации существует в обычном месте, тогда просто его загружаем и возвращаем.
            if (File.Exists(configFilePath))
            {
                result = File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<PosConfig>();

                return result;
            }

            // Пробуем поискать конфиг рядом с плагином.
            configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);
            if (File.Exists(configFilePath))
            {
                result = File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<PosConfig>();

                // From this point the configs directory copy takes priority. Later edits to the
                // base file have no effect while that copy exists.
                Save(result);

                return result;
            }

            // Не смогли найти в обычном месте и рядом с плагином, значит формируем базовый конфиг.
            Save(result);

            return result;
        }

        /// <summary>
        /// Сохранить файл конфигурации.
        /// </summary>
        /// <param name="config">Данные конфигурации.</param>
        private static void Save(PosConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml(), Encoding.UTF8);
        }
    }
}
