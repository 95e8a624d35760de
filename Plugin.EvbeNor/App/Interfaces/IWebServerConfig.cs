namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary>
    /// Интерфейс конфигурации веб-сервера
    /// </summary>
    public interface IWebServerConfig
    {
        /// <summary>
        /// IP-адрес компьютера, на котором запускается веб-сервер
        /// </summary>
        string DemoIp { get; set; }
        
        /// <summary>
        /// IP-адреса для ограничения доступа к веб-серверу
        /// </summary>
        string[] Ips { get; set; }
        
        /// <summary>
        /// Статус, указывающий, активирован обработчик демо-данных на сервере
        /// </summary>
        bool EnabledDemo { get; set; }
        
        /// <summary>
        /// Порт, который используется на сервере
        /// </summary>
        int Port { get; set; }
    }
}
