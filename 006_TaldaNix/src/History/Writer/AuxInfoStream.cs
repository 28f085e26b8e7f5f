using System;
using TaldaNix.Data;
using TaldaNix.History.Internals;

namespace TaldaNix.History.Writer
{
	/// <summary>
	/// Пишет вспомогательную информацию одного инструмента. Запись: время (мс, WriteGrowing),
	/// затем цена, объемы на продажу и покупку, открытый интерес, верхний и нижний лимиты цены
	/// целыми значениями LEB128.
	/// </summary>
	sealed class AuxInfoStream : IQshWriterStream
	{
		readonly DataWriter dw;
		readonly int sid;
		long lastMilliseconds;

		public AuxInfoStream(DataWriter dw, int sid, Security s)
		{
			this.dw = dw;
			this.sid = sid;

			dw.Write((byte)QshStreamType.AuxInfo);
			dw.Write(s.Entry);
		}

		public void Write(DateTime dateTime, StreamData data)
		{
			AuxInfo a = (AuxInfo)data;

			dw.WriteRecHeader(sid, dateTime);
			dw.WriteGrowing(DateTimeHelper.ToMs(a.DateTime), ref lastMilliseconds);
			dw.WriteLeb128(a.Price);
			dw.WriteLeb128(a.AskTotal);
			dw.WriteLeb128(a.BidTotal);
			dw.WriteLeb128(a.OI);
			dw.WriteLeb128(a.HiLimit);
			dw.WriteLeb128(a.LoLimit);
		}
	}
}
