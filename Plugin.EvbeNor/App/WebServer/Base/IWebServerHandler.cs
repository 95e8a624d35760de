using System.Net;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary>
    /// Интерфейс обработчика событий веб-сервера
    /// </summary>
    public interface IWebServerHandler
    {
        /// <summary>
        /// Web-сервер
        /// </summary>
        WebServerEngine WebServer { get; set; }
        
        /// <summary>
        /// IP-адрес последнего подключённого клиента
        /// </summary>
        IPAddress LastAddress { get; set; }
        
        /// <summary>
        /// Порт последнего подключённого клиента
        /// </summary>
        int LastPort { get; set; }

        /// <summary>
        /// Метод, обеспечивающий новый запуск веб-сервера
        /// </summary>
        /// <param name="address">IP-адрес компьютера, на котором запускается веб-сервер</param>
        /// <param name="port">Порт, который используется на сервере</param>
        /// <exception cref="IPluginExceptions">Ошибка нового запуска веб-сервера</exception>
        void Start(IPAddress address, int port = 9002);

        /// <summary>
        /// Метод, обеспечивающий приостановку процесса обработки подключения к веб-серверу
        /// </summary>
        /// <exception cref="IPluginExceptions">Ошибка остановки обработки веб-сервера</exception>
        void Stop();

        /// <summary>
        /// Метод, обеспечивающий повторный запуск веб-сервера
        /// </summary>
        /// <param name="address">IP-адрес компьютера, на котором запускается веб-сервер</param>
        /// <param name="port">Порт, который используется на сервере</param>
        /// <exception cref="IPluginExceptions">Ошибка повторного запуска веб-сервера</exception>
        void Restart(IPAddress address = null, int? port = null);
    }
}
