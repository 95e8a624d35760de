namespace Plugin.EvbeNor.App.Interfaces
{
        /// <summary>
        /// Интерфейс обработчика веб-сервера
        /// </summary>
        public interface IWebServerHandler
        {
                /// <summary>
                /// Перезапускает веб-сервер
                /// </summary>
                void Restart();
                
                /// <summary>
                /// Запускает веб-сервер
                /// </summary>
                void Start();
                
                /// <summary>
                /// Останавливает веб-сервер
                /// </summary>
                void Stop();
        }
}
