using System;
using System.Collections.Generic;

using ru.micexrts.cgate.message;

using TaldaNix;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.Plaza2
{
	/// <summary>
	/// Rebuilds each subscribed instrument's order book from the order log by summing the volume at
	/// each price tick, and publishes a snapshot on the last record of each batch.
	/// </summary>
	internal sealed class QuotesOrdLog : StmProvider
	{
		private const string

			msgName = "orders_log",
			fnReplID = "replID",
			fnReplRev = "replRev",
			fnReplAct = "replAct",
			fnIdOrd = "id_ord",
			fnSessId = "sess_id",
			fnMoment = "moment",
			fnStatus = "status",
			fnAction = "action",
			fnIsinId = "isin_id",
			fnDir = "dir",
			fnPrice = "price",
			fnAmount = "amount",
			fnAmountRest = "amount_rest",
			fnIdDeal = "id_deal",
			fnDealPrice = "deal_price";

		private sealed class QuotesBundle : RequestBundle
		{
			public readonly RawQuotes RawQuotes;
			public int SessId;
			public DateTime LastPush;
			public bool Pending;

			public QuotesBundle(StreamDataRequest request) : base(request)
			{
				RawQuotes = new RawQuotes();
			}
		}

		private TimeSpan pushInterval;

		private int

			fReplID,
			fReplRev,
			fReplAct,

			fIdOrd,				// uint64
			fSessId,			// uint32
			fMoment,			// datetime
			fStatus,			// byte
			fAction,			// byte
			fIsinId,			// int32
			fDir,				// char(1)
			fPrice,				// double
			fAmount,            // Int32
			fAmountRest,		// int32
			fIdDeal,			// uint64
			fDealPrice;			// double
		
		public QuotesOrdLog(Plaza2 plaza2) : base(plaza2) { }

		protected override void Start()
		{
			// Если агрегированный поток не используется,
			// запускаем при первом запросе
			if(Plaza2.Settings.UseOrdLog)
				Start(Plaza2, "OrdLog", "FORTS_ORDLOG_REPL", false);
		}

		protected override int GetKey(Security security) { return security.Id; }
		
		protected override RequestBundle GetRequestBundle(StreamDataRequest request)
		{
			// Detaches first and reattaches only while requests exist, so the stream runs only
			// while someone is subscribed.
			Plaza2.Detach(this);
			if(Requests.Count > 0) Plaza2.Attach(this);
			return new QuotesBundle(request);
		}

		protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
		{
			// Until the stream is online, snapshots go out at most every 100 ms, which throttles
			// the initial replay; OnOnline drops this to 5 ms.
			pushInterval = new TimeSpan(0, 0, 0, 0, 100);
			
			foreach(QuotesBundle b in Requests.Values)
			{
				b.SessId = 0;
				b.LastPush = DateTime.MinValue;
			}

			fReplID = fReplRev = fReplAct = -1;
			fIdOrd = fSessId = fMoment = fStatus = fAction = fIsinId = fDir = -1;
			fPrice = fAmount = fAmountRest = -1;
			fIdDeal = fDealPrice = -1;

			if(schemeDesc != null)
			foreach(ru.micexrts.cgate.MessageDesc m in schemeDesc.Messages)
			{
				// Any message other than orders_log makes the scheme unusable, and the open fails.
				if(m.Name != msgName) return false;
				
				for(int i = 0; i < m.Fields.Length; i++)
					switch(m.Fields[i].Name)
					{
						// Для подсчета rev
						case fnReplID: fReplID = i; break;
						case fnReplRev: fReplRev = i; break;
						case fnReplAct: fReplAct = i; break;

						// Для определения изменений
						case fnIdOrd: fIdOrd = i; break;
						case fnSessId: fSessId = i; break;
						case fnMoment: fMoment = i; break;
						case fnStatus: fStatus = i; break;
						case fnAction: fAction = i; break;
						case fnIsinId: fIsinId = i; break;
						case fnDir: fDir = i; break;
						case fnPrice: fPrice = i; break;
						case fnAmount: fAmount = i; break;
						case fnAmountRest: fAmountRest = i; break;
						case fnIdDeal: fIdDeal = i; break;
						case fnDealPrice: fDealPrice = i; break;
					}
			}

			// Opening succeeds only if every field was found, so no later read uses index -1.
			return
				fReplID != -1 &&
				fReplRev != -1 &&
				fReplAct != -1 &&
				fIdOrd != -1 &&
				fSessId != -1 &&
				fMoment != -1 &&
				fStatus != -1 &&
				fAction != -1 &&
				fIsinId != -1 &&
				fDir != -1 &&
				fPrice != -1 &&
				fAmount != -1 &&
				fAmountRest != -1 &&
				fIdDeal != -1 &&
				fDealPrice != -1;
		}

		protected override void OnOnline()
		{
			pushInterval = new TimeSpan(0, 0, 0, 0, 5);
			foreach(QuotesBundle qb in Requests.Values) Push(qb, TimeSpan.MinValue);
		}

		protected override void OnTnCommit()
		{
			foreach(QuotesBundle qb in Requests.Values) Push(qb, pushInterval);
		}

		/// <summary>
		/// Publishes the book once its batch has ended and interval has passed since its last push;
		/// a batch end held back goes out on a later commit, or at once when the stream goes online.
		/// LastPush starts at MinValue after open, so the first batch is always published.
		/// </summary>
		private static void Push(QuotesBundle qb, TimeSpan interval)
		{
			DateTime now = DateTime.UtcNow;
			if(qb.Pending && now - qb.LastPush > interval)
			{
				qb.Pending = false;
				qb.LastPush = now;
				qb.Request.PutData(qb.RawQuotes.GetQuotes(qb.Request, now));
			}
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			RequestBundle b;
			if(Requests.TryGetValue(msg.Fields[fIsinId].asInt(), out b))
			{
				QuotesBundle qb = (QuotesBundle)b;

				// Предварительная проверка
				if(msg.Fields[fReplAct].asLong() != 0)
				{
					qb.Request.PutStatus(StatusType.Error, "ReplAct != 0");
					return;
				}

				int s = msg.Fields[fStatus].asInt();
				// Bit 4 of status marks a record that is skipped.
				if((s & 4) != 0) return; // Пропускаем строго обезличенные записи

				// Определяем ID сессии
				int sessId = msg.Fields[fSessId].asInt();
				// A new session id invalidates the rebuilt book, so it is cleared before this
				// record is applied.
				if(qb.SessId != sessId)
				{
					qb.SessId = sessId;
					qb.RawQuotes.Clear();
				}

				// Читаем данные из записи
				int price = qb.Request.Security.GetTicks(msg.Fields[fPrice].asDouble());
				int amount = msg.Fields[fAmount].asInt();
				int action = msg.Fields[fAction].asByte();
				int ptAmount = 0;

				// If the price is not in the book yet, ptAmount stays 0.
				qb.RawQuotes.TryGetValue(price, out ptAmount);

				// Изменяем объем на цене
				switch(msg.Fields[fDir].asSByte())
				{
					case 1:
						ptAmount += action == 1 ? -amount : amount;
						break;
					case Enums.Dir.Sell:
						ptAmount += action == 1 ? amount : -amount;
						break;
					default:
						qb.Request.PutStatus(StatusType.Error, "Неверный тип котировки");
						return;
				}

				// Zero volume removes the price level, so empty levels never remain in the book.
				if(ptAmount == 0) qb.RawQuotes.Remove(price);
				else qb.RawQuotes[price] = ptAmount;

				// Последнее сообщение пачки - посылаем данные
				// (a book within a batch is not whole, so it is not pending then).
				qb.Pending = (s & 4096) != 0;
				// Регулируем частоту выдачи
				Push(qb, pushInterval);
			}
		}
	}
}
