using System.IO;
using System.Reflection;
using System.Text;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    /// <summary>
    /// Помощник конфигурации для плагина.
    /// </summary>
    internal static class PluginConfigHelper
    {
        /// <summary>
        /// Имя базового файла конфигурации плагина.
        /// </summary>
        private const string BaseConfigFileName = "base.plugin_config.xml";

        /// <summary>
        /// Имя файла конфигурации плагина.
        /// </summary>
        private const string PluginConfigFileName = "plugin_config.xml";

        /// <summary>
        /// Загрузить конфигурацию плагина.
        /// </summary>
        /// <returns>Конфигурация плагина.</returns>
        public static PluginConfig Load()
        {
            // Lookup order: the file in the configs directory, then the base file beside the
            // plugin assembly, then PluginConfig.Default. Both fallbacks write their result into
            // the configs directory, so later loads read that copy instead.
            var configFilePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);
            var result = PluginConfig.Default;

            // Если файл конфигурации существует в обычном месте, тогда просто его загружаем и возвращаем.
            if (File.Exists(configFilePath))
            {
                // A file found here is returned as read and is never rewritten.
                return File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<PluginConfig>();
            }

            // Пробуем поискать конфиг рядом с плагином.
            configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);
            if (File.Exists(configFilePath))
            {
                result = File.ReadAllText(configFilePath, Encoding.UTF8).FromXml<PluginConfig>();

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
        private static void Save(PluginConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml(), Encoding.UTF8);
        }
    }
}
