using System;

namespace TaldaNix.Data
{
	/// <summary>
	/// Ответ трейдера на заявку; передается через событие TraderReplyHandler.
	/// </summary>
	public abstract class TraderReply
	{
	}

	/// <summary>Заявка принята: ей присвоен номер <see cref="OrderId"/>.</summary>
	public sealed class AcceptanceReply : TraderReply
	{
		public readonly int TransactionId;
		public readonly long OrderId;

		public AcceptanceReply(int transactionId, long orderId)
		{
			TransactionId = transactionId;
			OrderId = orderId;
		}
	}

	/// <summary>
	/// Заявка отвергнута или снята с ошибкой; для неудачного снятия номер транзакции -1.
	/// </summary>
	public sealed class RejectionReply : TraderReply
	{
		public readonly int TransactionId;
		public readonly string Text;

		public RejectionReply(int transactionId, string text)
		{
			TransactionId = transactionId;
			Text = text;
		}
	}

	/// <summary>
	/// Состояние заявки: остаток и исполненное количество (со знаком: покупка положительна).
	/// При <see cref="Incremental"/> Filled - исполненное с прошлого ответа, иначе всего.
	/// </summary>
	public sealed class OrderUpdateReply : TraderReply
	{
		public readonly int TransactionId;
		public readonly long OrderId;
		public readonly int Rest;
		public readonly int Filled;
		public readonly bool Incremental;

		public OrderUpdateReply(int transactionId, long orderId, int rest, int filled, bool incremental)
		{
			TransactionId = transactionId;
			OrderId = orderId;
			Rest = rest;
			Filled = filled;
			Incremental = incremental;
		}
	}

	/// <summary>
	/// Состояние стоп-заявки; при срабатывании <see cref="OrderId"/> - номер выставленной заявки.
	/// </summary>
	public sealed class StopOrderReply : TraderReply
	{
		public readonly int TransactionId;
		public readonly long StopOrderId;
		public readonly int State;
		public readonly long OrderId;

		public StopOrderReply(int transactionId, long stopOrderId, int state, long orderId)
		{
			TransactionId = transactionId;
			StopOrderId = stopOrderId;
			State = state;
			OrderId = orderId;
		}
	}

	/// <summary>
	/// Собственная сделка; цена в тиках, количество со знаком (покупка положительна).
	/// </summary>
	public sealed class OwnTradeReply : TraderReply
	{
		public readonly OwnTradeSource Source;
		public readonly DateTime DateTime;
		public readonly long TradeId;
		public readonly long OrderId;
		public readonly int Price;
		public readonly int Quantity;

		public OwnTradeReply(OwnTradeSource source, DateTime dateTime, long tradeId, long orderId,
			int price, int quantity)
		{
			Source = source;
			DateTime = dateTime;
			TradeId = tradeId;
			OrderId = orderId;
			Price = price;
			Quantity = quantity;
		}
	}
}
