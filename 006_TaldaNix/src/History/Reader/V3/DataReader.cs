/*
 * Binary reader for the V3 history format, where values are stored as compact deltas from a base
 * that the caller passes by ref and keeps between reads. A marker value in the delta (0xFFFF or
 * -128) means an absolute value follows. The int and DateTime readers move the base only on such a
 * reset, while the long reader moves it on every read.
 */
using System;
using System.IO;
using TaldaNix.History.Internals;

namespace TaldaNix.History.Reader.V3
{
	internal sealed class DataReader : BinaryReader
	{
		public DataReader(Stream stream)
			: base(stream)
		{
		}

		public DateTime ReadDateTime(ref DateTime baseDateTime)
		{
			// 0xFFFF means a full tick count follows and becomes the new base. Any other value is
			// a millisecond offset from the base, and the base stays unchanged.
			int diff = ReadUInt16();
			if (diff == 0xFFFF)
				return baseDateTime = new DateTime(ReadInt64());
			else
				return baseDateTime.AddMilliseconds(diff);
		}

		public int ReadRelative(ref int baseValue)
		{
			sbyte diff = ReadSByte();
			if (diff == -128)
				return baseValue = ReadInt32();
			else
				return baseValue + diff;
		}

		/// <summary>
		/// The high bits of the first byte give the number of extra bytes. For example, 0x41 has
		/// bit 6 set but not bit 5, so r=(1)&lt;&lt;8=256, and a next byte of 2 gives 258.
		/// </summary>
		public int ReadPackInt()
		{
			int b = ReadByte();
			int l, r;
			if ((b & 120) == 120)
			{
				l = 4;
				r = b & 7;
			}
			else if ((b & 112) == 112)
			{
				l = 3;
				r = (b & 15) << 24;
			}
			else if ((b & 96) == 96)
			{
				l = 2;
				r = (b & 31) << 16;
			}
			else if ((b & 64) == 64)
			{
				l = 1;
				r = (b & 63) << 8;
			}
			else
			{
				l = 0;
				r = b & 127;
			}

			for (int i = 0; i < l; i++)
				r |= ReadByte() << (i << 3);


			// Bit 7 stores negatives as complements, so 0x85 decodes to ~5, which is -6.
			if ((b & 128) == 128)
				r = ~r;

			return r;
		}

		/// <summary>
		/// Both branches assign, so each read chains from the last decoded value. The absolute
		/// value is read with Leb128.Read straight from the underlying stream.
		/// </summary>
		public long ReadRelative(ref long lastValue)
		{
			sbyte diff = ReadSByte();
			if (diff == -128)
				return lastValue = Leb128.Read(BaseStream);
			else
				return lastValue = lastValue + diff;
		}
	}
}
