using System;
using TaldaNix.Data;
using TaldaNix.History.Internals;

namespace TaldaNix.History.Writer
{
	/// <summary>
	/// Пишет тики сделок одного инструмента. Запись: время сделки (мс, WriteGrowing), номер
	/// (WriteGrowing), приращение цены, объем, тип байтом, приращение открытого интереса.
	/// </summary>
	sealed class DealsStream : IQshWriterStream
	{
		readonly DataWriter dw;
		readonly int sid;
		long lastMilliseconds;
		long lastId;
		int lastPrice;
		int lastOI;

		public DealsStream(DataWriter dw, int sid, Security s)
		{
			this.dw = dw;
			this.sid = sid;

			dw.Write((byte)QshStreamType.Deals);
			dw.Write(s.Entry);
		}

		public void Write(DateTime dateTime, StreamData data)
		{
			Deal d = (Deal)data;

			dw.WriteRecHeader(sid, dateTime);
			dw.WriteGrowing(DateTimeHelper.ToMs(d.DateTime), ref lastMilliseconds);
			dw.WriteGrowing(d.Id, ref lastId);
			dw.WriteLeb128(d.Price - lastPrice);
			lastPrice = d.Price;
			dw.WriteLeb128(d.Volume);
			dw.Write((byte)d.Type);
			dw.WriteLeb128(d.OI - lastOI);
			lastOI = d.OI;
		}
	}
}
