using System;

namespace TaldaNix.AppService
{
	/// <summary>
	/// Ответ сервиса приложения. Заполнены только поля, о которых сообщили флаги ответа;
	/// Error не null, если запрос не удался.
	/// </summary>
	public sealed class AppServiceReply
	{
		/// <summary>Текст ошибки запроса или null.</summary>
		public string Error;

		/// <summary>Сообщение для пользователя и его номер.</summary>
		public int MessageId;
		public string Message;

		/// <summary>Новый лицензионный ключ.</summary>
		public string LicenseKey;

		/// <summary>Отметки времени состояния сервиса.</summary>
		public DateTime State1;
		public DateTime State2;

		/// <summary>Сервис просит вернуть ключ.</summary>
		public bool KeyBack;
	}
}
