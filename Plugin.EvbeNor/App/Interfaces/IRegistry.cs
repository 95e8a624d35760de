using Microsoft.Win32;

namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary>
    /// Загрузчик реестра Windows
    /// </summary>
    public interface IRegistry
    {
        /// <summary>
        /// Получить значение параметра
        /// </summary>
        /// <param name="key">Параметр значения</param>
        /// <param name="value">Значение</param>
        /// <returns>Значение, полученное из параметра</returns>
        object ReadRegistryValue(string key, object value);
        
        /// <summary>
        /// Получить значение параметра
        /// </summary>
        /// <param name="key">Параметр значения</param>
        /// <param name="value">Значение</param>
        /// <returns>Значение, полученное из параметра</returns>
        string ReadRegistryValue(string key, string value);
        
        /// <summary>
        /// Записать значение в параметре
        /// </summary>
        /// <param name="key">Параметр значения</param>
        /// <param name="value">Значение</param>
        /// <returns>Значение записывается в указанном параметре</returns>
        void WriteRegistryValue(string key, object value, RegistryValueKind kind);
        
        /// <summary>
        /// Записать значение в параметре
        /// </summary>
        /// <param name="key">Параметр значения</param>
        /// <param name="value">Значение</param>
        /// <returns>Значение записывается в указанном параметре</returns>
        void WriteRegistryValue(string key, string value);
    }
}
