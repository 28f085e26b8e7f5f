/*
 * Reads history stream values, including values stored as unsigned LEB128 offsets from the
 * previous value.
 */
using System.IO;
using TaldaNix.History.Internals;

namespace TaldaNix.History.Reader.V4
{
sealed class DataReader : BinaryReader
	{
		public DataReader (Stream stream) : base (stream) {}

		public long ReadGrowing (long lastValue)
			{
			uint offset = ULeb128.Read (BaseStream);

			// The reserved marker means a signed LEB128 delta follows, which lets the value go
			// down as well as up.
			if (offset == 0x0FFFFFFFu)
				// Negative offset
				return lastValue + Leb128.Read (BaseStream);

			return lastValue + offset;
			}

		public long ReadLeb128()
			{
			return Leb128.Read (BaseStream);
			}
		}
	}
