namespace Plugin.EvbeNor.App.Interfaces
{
	/// <summary>
	/// Интерфейс для работы с конфигурацией плагина.
	/// </summary>
	public interface IPluginConfig
	{
		/// <summary>
		/// Ключ для сохранения/чтения.
		/// </summary>
		string Key { get; set; }
		
		/// <summary>
		/// Код ресторана.
		/// </summary>
		string RestaurantCode { get; set; }
		
		/// <summary>
		/// Ссылка на добавление ресторана в систему BeInTouch.
		/// </summary>
		string JoinUsUrl { get; set; }

		/// <summary>
		/// Пин-код пользователя, от имени которого работает плагин.
		/// </summary>
		string Pin { get; set; }
	}
}
