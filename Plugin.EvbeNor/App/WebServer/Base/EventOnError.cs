namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary>Обработчик ошибок сервера</summary>
    public delegate void EventOnError(object sender, ErrorEventArgs args);
}
