using System;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.History.Internals;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V4
{
	/// <summary>
	/// Воспроизводит свои сделки одного инструмента в позиции подписанных запросов. Запись (см.
	/// Writer.OwnTradesStream): время (мс, ReadGrowing), приращения номера сделки, номера заявки
	/// и цены, объем.
	/// </summary>
	sealed class OwnTradesStream : QshReaderStream
	{
		OwnTradeRequestWrapper[] requests;
		long lastMilliseconds;
		long lastTradeId;
		long lastOrderId;
		int lastPrice;

		public OwnTradesStream(DataReader dr) : base(QshStreamType.OwnTrades, dr)
		{
			Security = new Security(dr.ReadString());
			requests = new OwnTradeRequestWrapper[0];
		}

		public override void Subscribe(StreamDataRequest request)
		{
			LocalDataRequest ldr = request as LocalDataRequest;
			if (ldr != null && ldr.LocalDataType == LocalDataType.OwnTrade)
				ArrayUtils.AddItem(ref requests, new OwnTradeRequestWrapper(request));
		}

		public override void Unsubscribe(StreamDataRequest request)
		{
			for (int i = 0; i < requests.Length; i++)
				if (requests[i].Request == request)
				{
					OwnTradeRequestWrapper orw = requests[i];
					ArrayUtils.RemoveItem(ref requests, i);
					orw.Dispose();
					break;
				}
		}

		public override void Read(bool push, DateTime received)
		{
			// Все поля читаются и без push: база приращений должна оставаться верной.
			lastMilliseconds = dr.ReadGrowing(lastMilliseconds);
			lastTradeId += dr.ReadLeb128();
			lastOrderId += dr.ReadLeb128();
			lastPrice += (int)dr.ReadLeb128();
			int quantity = (int)dr.ReadLeb128();

			if (push)
			{
				OwnTradeReply reply = new OwnTradeReply(OwnTradeSource.History,
					DateTimeHelper.FromMs(lastMilliseconds), lastTradeId, lastOrderId, lastPrice, quantity);
				foreach (OwnTradeRequestWrapper i in requests)
					i.Position.ProcessReply(i.Request, reply);
			}
		}
	}
}
