/*
 * Writes own-order records into a history stream. The constructor writes the stream type and the
 * security entry. Each Write then adds a record header and one flags byte and, except for cleaner
 * orders, the order id, price and quantity as LEB128 values.
 */
using System;
using TaldaNix.Data;

namespace TaldaNix.History.Writer
{
sealed class OwnOrdersStream : IQshWriterStream
	{
		readonly DataWriter dw;
		readonly int sid;

		public OwnOrdersStream (DataWriter dw, int sid, Security s)
			{
			this.dw = dw;
			this.sid = sid;

			dw.Write ((byte)QshStreamType.OwnOrders);
			dw.Write (s.Entry);                // Security entry
			}

		public void Write (DateTime dateTime, StreamData data)
			{
			OwnOrder o = (OwnOrder)data;

			dw.WriteRecHeader (sid, dateTime);

			// Order type
			if (o.Type == OwnOrderType.Cleaner)
				{
				// Cleaner
				dw.Write ((byte)Internals.OrderFlags.DropAll);
				// Cleaner records end after the DropAll flags byte, with no id, price or quantity.
				return;
				}

			Internals.OrderFlags f;
			switch (o.Type)
				{
				case OwnOrderType.Regular:
					f = Internals.OrderFlags.Active; break;

				case OwnOrderType.Stop:
					f = Internals.OrderFlags.Active | Internals.OrderFlags.Stop;
					break;

				default:
					f = Internals.OrderFlags.None; break;
				}

			// A positive id adds the External flag; for example, a Stop order with id 5 writes
			// Active|Stop|External, and an unknown type with id 0 writes None.
			if (o.Id > 0)
				{
				// If external order
				f |= Internals.OrderFlags.External;
				}

			dw.Write ((byte)f);

			dw.WriteLeb128 (o.Id);
			dw.WriteLeb128 (o.Price);
			dw.WriteLeb128 (o.Quantity);
			}
		}
	}
