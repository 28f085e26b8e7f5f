/*
 * Reads one security's deal stream from a V4 file. The constructor takes the security from the
 * stream header. Subscribe keeps only Deals requests. Read rebuilds each deal from running values
 * and, when push is set, gives every subscriber its own Deal.
 */
using System;
using TaldaNix.Data;
using TaldaNix.History.Internals;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V4
{
	/// <summary>
	/// Тики сделок одного инструмента. Запись (см. Writer.DealsStream): время (мс, ReadGrowing),
	/// номер (ReadGrowing), приращение цены, объем, тип байтом, приращение открытого интереса.
	/// </summary>
	sealed class DealsStream : QshReaderStream
	{
		StreamDataRequest[] requests;
		long lastMilliseconds;
		/// <summary>
		/// The time, id, price and open interest accumulate across records, so correct values need
		/// every record read from the start of the stream. This is why Read decodes a record even
		/// when push is false.
		/// </summary>
		long lastId;
		int lastPrice;
		int lastOI;

		public DealsStream(DataReader dr) : base(QshStreamType.Deals, dr)
		{
			Security = new Security(dr.ReadString());
			requests = EmptyRequests;
		}

		public override void Subscribe(StreamDataRequest request)
		{
			if (request.Type == StreamDataRequestType.Deals)
				ArrayUtils.AddItem(ref requests, request);
		}

		public override void Unsubscribe(StreamDataRequest request)
		{
			ArrayUtils.RemoveItem(ref requests, request);
		}

		public override void Read(bool push, DateTime received)
		{
			lastMilliseconds = dr.ReadGrowing(lastMilliseconds);
			lastId = dr.ReadGrowing(lastId);
			// Price is an increment on the previous deal: with lastPrice at 10000, an increment of
			// -5 gives 9995, and a following +10 gives 10005.
			lastPrice += (int)dr.ReadLeb128();
			int volume = (int)dr.ReadLeb128();
			// The byte is cast straight to DealType: 0 Unknown, 1 Buy, 2 Sell.
			DealType type = (DealType)dr.ReadByte();
			// Open interest accumulates the same way as price; volume is stored whole.
			lastOI += (int)dr.ReadLeb128();

			if (push)
				foreach (StreamDataRequest r in requests)
					r.PutData(new Deal(r, received, DateTimeHelper.FromMs(lastMilliseconds),
						lastId, lastPrice, volume, type, lastOI));
		}
	}
}
