using System;

namespace TaldaNix.Connector
{
	/// <summary>
	/// Является базовым для всех исключений, связанных с коннектором.
	/// </summary>
	public class ConnectorException : Exception
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="ConnectorException"/> с заданным описанием.
		/// </summary>
		/// <param name="message">Описание исключения.</param>
		public ConnectorException(string message)
			: base(message)
		{ }
	}
	/// <summary>
	/// Представляет исключение, генерируемое для
	/// попытки создания нового экземпляра коннектора.
	/// </summary>
	public sealed class MultipleNotSupportedException : ConnectorException
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="MultipleNotSupportedException"/>.
		/// </summary>
		public MultipleNotSupportedException()
			: base("Коннектор не поддерживает создания нескольких экземпляров")
		{ }
	}
	/// <summary>
	/// Представляет исключение, генерируемое для попытки назначить
	/// подключению некорректные параметры.
	/// </summary>
	public sealed class InvalidSettingsException : ConnectorException
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="InvalidSettingsException"/>.
		/// </summary>
		public InvalidSettingsException()
			: base("Заданы некорректные параметры")
		{ }
	}
	/// <summary>
	/// Представляет исключение, генерируемое для запроса, не поддерживаемого
	/// текущей версией коннектора.
	/// </summary>
	public sealed class RequestNotSupportedException : ConnectorException
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="RequestNotSupportedException"/>.
		/// </summary>
		public RequestNotSupportedException()
			: base("Не поддерживается")
		{ }
	}
	/// <summary>
	/// Представляет исключение, генерируемое для попытки отмены отсутствующей подписки.
	/// </summary>
	public sealed class NotSubscribedException : ConnectorException
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="NotSubscribedException"/>.
		/// </summary>
		public NotSubscribedException()
			: base("Подписка отсутствует")
		{ }
	}
	/// <summary>
	/// Представляет исключение, генерируемое для попыток выполнения торговых
	/// операций при отсутствии счета.
	/// </summary>
	public sealed class EmptyAccountException : ConnectorException
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="EmptyAccountException"/>.
		/// </summary>
		public EmptyAccountException()
			: base("Не задан торговый счет")
		{ }
	}
	/// <summary>
	/// Представляет исключение, генерируемое для попыток выполнить
	/// операцию с неверным торговым счетом.
	/// </summary>
	public sealed class InvalidAccountException : ConnectorException
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="InvalidAccountException"/>.
		/// </summary>
		/// <param name="account">Задавемый торговый счет.</param>
		public InvalidAccountException(Account account)
			: base("Задан некорректный торговый счет: " + account.ToFullString())
		{ }
	}
}
