namespace TaldaNix.AppService
{
	/// <summary>
	/// Вид запроса к сервису приложения; передается числом в строке запроса.
	/// </summary>
	public enum RequestType
	{
		/// <summary>Сообщение о критической ошибке, текст - описание ошибки.</summary>
		Error
	}
}
