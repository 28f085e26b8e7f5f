using System;

namespace TaldaNix.Data
{
	/// <summary>Тип запроса потоковых данных.</summary>
	public enum StreamDataRequestType
	{
		None = 0,
		Quotes,
		Deals,
		AuxInfo
	}

	/// <summary>Тип запроса локальных данных.</summary>
	public enum LocalDataType
	{
		None = 0,
		Message,
		OwnOrder,
		OwnTrade
	}

	/// <summary>Тип сообщения о состоянии источника данных или трейдера.</summary>
	public enum StatusType
	{
		Connected,
		Disconnected,
		Error,
		Information,
		Success,
		Warning
	}

	/// <summary>Тип котировки в стакане.</summary>
	public enum QuoteType
	{
		Ask,
		Spread,
		Bid,
		BestAsk,
		BestBid
	}

	/// <summary>Направление сделки.</summary>
	public enum DealType
	{
		Unknown,
		Buy,
		Sell
	}

	/// <summary>Тип сообщения; пишется в файлы истории байтом.</summary>
	public enum MessageType : byte
	{
		Info,
		Warning,
		Error
	}

	/// <summary>Тип собственной заявки.</summary>
	public enum OwnOrderType
	{
		None,
		Regular,
		Stop,
		Delete,
		Cleaner
	}

	/// <summary>Действие сделки по отношению к позиции.</summary>
	public enum PositionAction
	{
		Open,
		Upsize,
		Downsize,
		Close
	}

	/// <summary>Флаги элемента лога заявок.</summary>
	[Flags]
	public enum OrdLogFlags
	{
		None = 0
	}

	/// <summary>Источник сведений о собственной сделке; пишется в журнал сделок байтом.</summary>
	public enum OwnTradeSource : byte
	{
		Manual,
		Emulator,
		History,
		Exchange,
		Feed,
		Quote,
		Own,
		Behind
	}

	public delegate void StreamDataHandler(StreamData data);

	public delegate void StatusTextHandler(string text);

	public delegate void QuotesHandler(Quotes quotes);
}
