/*
 * Reads one security's aux info stream from a V4 file. The constructor reads the security entry
 * from the stream header. Subscribe keeps only AuxInfo requests. Read decodes one record and, when
 * push is set, gives each subscriber its own AuxInfo object.
 */
using System;
using TaldaNix.Data;
using TaldaNix.History.Internals;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V4
{
	/// <summary>
	/// Вспомогательная информация одного инструмента. Запись (см. Writer.AuxInfoStream): время
	/// (мс, ReadGrowing), цена, объемы на продажу и покупку, открытый интерес, лимиты цены.
	/// </summary>
	sealed class AuxInfoStream : QshReaderStream
	{
		StreamDataRequest[] requests;
		/// <summary>
		/// The exchange time runs from record to record within this stream only, separate from the
		/// file's frame time.
		/// </summary>
		long lastMilliseconds;

		public AuxInfoStream(DataReader dr) : base(QshStreamType.AuxInfo, dr)
		{
			Security = new Security(dr.ReadString());
			requests = EmptyRequests;
		}

		public override void Subscribe(StreamDataRequest request)
		{
			if (request.Type == StreamDataRequestType.AuxInfo)
				ArrayUtils.AddItem(ref requests, request);
		}

		public override void Unsubscribe(StreamDataRequest request)
		{
			ArrayUtils.RemoveItem(ref requests, request);
		}

		/// <summary>
		/// Every field is read even when push is false, so the data reader stays at the start of
		/// the next frame.
		/// </summary>
		public override void Read(bool push, DateTime received)
		{
			lastMilliseconds = dr.ReadGrowing(lastMilliseconds);
			// Unlike the time, the remaining values are stored whole, not as increments, and each
			// Leb128 value is narrowed to int.
			int price = (int)dr.ReadLeb128();
			int askTotal = (int)dr.ReadLeb128();
			int bidTotal = (int)dr.ReadLeb128();
			int oi = (int)dr.ReadLeb128();
			int hiLimit = (int)dr.ReadLeb128();
			int loLimit = (int)dr.ReadLeb128();

			if (push)
				foreach (StreamDataRequest r in requests)
					r.PutData(new AuxInfo(r, received, DateTimeHelper.FromMs(lastMilliseconds),
						price, askTotal, bidTotal, oi, hiLimit, loLimit));
		}
	}
}
