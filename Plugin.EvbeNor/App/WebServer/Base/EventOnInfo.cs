namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary>Событие обработки обычных сообщений сервера</summary>
    public delegate void EventOnInfo(object sender, InfoEventArgs args);
}
