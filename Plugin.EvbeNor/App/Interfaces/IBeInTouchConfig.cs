using Clients.BeInTouch.Models;

namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary>
    /// Интерфейс для работы с конфигурацией BeInTouch.
    /// </summary>
    public interface IBeInTouchConfig
    {
        /// <summary>
        /// Адрес сервера.
        /// </summary>
        string Server { get; set; }
        
        /// <summary>
        /// Токен сеанса, используемый для авторизации.
        /// </summary>
        string Token { get; set; }

        /// <summary>
        /// Метод для преобразования конфига в модель с которой работает Клиент BeInTouch.
        /// </summary>
        /// <returns>Модель с которой работает клиент BeInTouch.</returns>
        BeInTouchSettings ToBeInTouchSettings();
    }
}
