/*
 * Turns the own-orders replication stream into per-trader order updates and fill reports. Traders
 * register through Subscribe: the first one attaches this stream to the shared Plaza2 connection,
 * the last one detaches it, and every registered trader receives the connection status. When the
 * scheme opens, OnOpen resolves each needed field's column index once. OnStreamData then reads
 * every row by those indexes, signs quantities by direction, and sends an order update to each
 * trader whose instrument and client code match the row, plus a trade report when the row is a new
 * deal.
 */
using System;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Shared;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	sealed class OwnOrders : P2Listener, IConnectionConsumer
	{
		const string msgName = "orders_log";

		const string fnIdOrd = "id_ord";
		const string fnClientCode = "client_code";
		const string fnMoment = "moment";
		const string fnAction = "action";
		const string fnIsinId = "isin_id";
		const string fnDir = "dir";
		const string fnAmount = "amount";
		const string fnAmountRest = "amount_rest";
		const string fnComment = "comment";
		const string fnExtId = "ext_id";
		const string fnIdDeal = "id_deal";
		const string fnDealPrice = "deal_price";

		readonly Plaza2 plaza2;

		/// <summary>
		/// Column indexes into each orders_log row, set by OnOpen; -1 means the field was not
		/// found.
		/// </summary>
		int fIdOrd;
		int fClientCode;
		int fMoment;
		int fAction;
		int fIsinId;
		int fDir;
		int fAmount;
		int fAmountRest;
		int fComment;
		int fExtId;
		int fIdDeal;
		int fDealPrice;

		/// <summary>
		/// Non-null exactly while the stream reports connected. It holds the text handed to late
		/// subscribers and makes repeated Connected or Disconnected events no-ops.
		/// </summary>
		string connectedText;
		Trader[] traders = new Trader[0];
		/// <summary>
		/// Highest deal id already reported. All traders of this stream share it, and it starts at
		/// 0, so only deals with a larger id produce a trade report.
		/// </summary>
		long lastDealId;

		public OwnOrders(Plaza2 plaza2)
		{
			this.plaza2 = plaza2;
		}

		public void Dispose()
		{
			plaza2.Detach(this);
		}

		void IConnectionConsumer.OnConnected()
		{
			Start();
		}

		void IConnectionConsumer.OnDisconnected(bool cleanup)
		{
			Stop();
		}

		void IConnectionConsumer.OnError(string text)
		{
		}

		protected override void OnConnected(string text)
		{
			if (connectedText == null)
			{
				connectedText = text;
				foreach (var trader in traders)
					trader.PutOwnOrdersStatus(StatusType.Connected, text);
			}
		}

		protected override void OnDisconnected(string text)
		{
			if (connectedText != null)
			{
				connectedText = null;
				foreach (var trader in traders)
					trader.PutOwnOrdersStatus(StatusType.Disconnected, text);
			}
		}

		protected override void OnError(string text)
		{
			foreach (var trader in traders)
				trader.PutOwnOrdersStatus(StatusType.Error, text);
		}

		public void Subscribe(Trader trader)
		{
			// A late subscriber immediately gets the current Connected status; the first subscriber
			// attaches this stream to the connection.
			ArrayUtils.AddItem(ref traders, trader);
			if (connectedText != null)
				trader.PutOwnOrdersStatus(StatusType.Connected, connectedText);

			if (traders.Length == 1)
				plaza2.Attach(this);
		}

		public void Unsubscribe(Trader trader)
		{
			ArrayUtils.RemoveItem(ref traders, trader);
			// The removed trader is told it is disconnected only if the stream was connected,
			// since otherwise it already holds that status.
			if (connectedText != null)
				trader.PutOwnOrdersStatus(StatusType.Disconnected, @"Подписка отменена");
			if (traders.Length == 0)
				plaza2.Detach(this);
		}

		void Start()
		{
			Start(plaza2, "OwnOrders", "FORTS_FUTTRADE_REPL", false);
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			fIdOrd = -1;
			fClientCode = -1;
			fMoment = -1;
			fAction = -1;
			fIsinId = -1;
			fDir = -1;
			fAmount = -1;
			fAmountRest = -1;
			fComment = -1;
			fExtId = -1;
			fIdDeal = -1;
			fDealPrice = -1;

			if (schemeDesc != null)
			{
				foreach (var md in schemeDesc.Messages)
				{
					// Any message other than orders_log makes the scheme unacceptable.
					if (md.Name != msgName)
						return false;

					for (int i = 0; i < md.Fields.Length; i++)
					{
						switch (md.Fields[i].Name)
						{
							case fnIdOrd: fIdOrd = i; break;
							case fnClientCode: fClientCode = i; break;
							case fnMoment: fMoment = i; break;
							case fnAction: fAction = i; break;
							case fnIsinId: fIsinId = i; break;
							case fnDir: fDir = i; break;
							case fnAmount: fAmount = i; break;
							case fnAmountRest: fAmountRest = i; break;
							case fnComment: fComment = i; break;
							case fnExtId: fExtId = i; break;
							case fnIdDeal: fIdDeal = i; break;
							case fnDealPrice: fDealPrice = i; break;
						}
					}
				}
			}
			// The scheme is accepted only if all twelve fields were found, so OnStreamData can
			// index rows without checks.
			return fIdOrd >= 0 && fClientCode >= 0 && fMoment >= 0 && fAction >= 0 && fIsinId >= 0 && fDir >= 0 &&
				fAmount >= 0 && fAmountRest >= 0 && fComment >= 0 && fExtId >= 0 && fIdDeal >= 0 && fDealPrice >= 0;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			var clientCode = msg.Fields[fClientCode].asString();
			var isinId = msg.Fields[fIsinId].asInt();
			var extId = msg.Fields[fExtId].asInt();
			var idOrd = msg.Fields[fIdOrd].asLong();
			var action = msg.Fields[fAction].asSByte();
			var rest = msg.Fields[fAmountRest].asInt();

			// Only a Deal row carries a filled quantity; other actions report the remaining
			// quantity with a zero change.
			int diff;
			if (action == Enums.Action.Deal)
				diff = msg.Fields[fAmount].asInt();
			else
				diff = 0;

			int dir = msg.Fields[fDir].asSByte();
			// Sell quantities are negated so the sign gives the direction: a sell deal of amount 3
			// with 5 left yields diff -3 and rest -5.
			if (dir == Enums.Dir.Sell)
			{
				diff = -diff;
				rest = -rest;
			}

			var ts = msg.Fields[fMoment].asDateTime();
			var dealPrice = msg.Fields[fDealPrice].asDouble();

			foreach (var trader in traders)
			{
				if (trader.Security.Id == isinId && trader.ClientCode == clientCode)
					trader.PutTraderReply(new OrderUpdateReply(extId, idOrd, rest, diff, true));
			}

			if (action == Enums.Action.Deal)
			{
				var idDeal = msg.Fields[fIdDeal].asLong();
				// Deals whose id is not above the last reported one are skipped, so a replayed row
				// does not report the same fill twice.
				if (lastDealId < idDeal)
				{
					foreach (var trader in traders)
					{
						if (trader.Security.Id == isinId && trader.ClientCode == clientCode)
							trader.PutTraderReply(new OwnTradeReply(OwnTradeSource.Feed, ts, idDeal, idOrd,
								trader.Security.GetTicks(dealPrice), diff));
					}
					lastDealId = idDeal;
				}
			}
		}
	}
}
