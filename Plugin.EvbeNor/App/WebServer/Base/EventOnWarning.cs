namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary>Обработчик предупреждений сервера</summary>
    public delegate void EventOnWarning(object sender, InfoEventArgs args);
}
