using System.IO;

namespace TaldaNix.History.Internals
{
	/// <summary>
	/// Беззнаковое число в формате LEB128: по 7 бит в байте, младшие вперед, старший бит байта
	/// означает, что за ним есть еще байт.
	/// </summary>
	static class ULeb128
	{
		public static uint Read(Stream stream)
		{
			uint value = 0;
			int shift = 0;
			int b;
			do
			{
				b = stream.ReadByte();
				if (b < 0)
					throw new EndOfStreamException();
				value |= (uint)(b & 0x7F) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);
			return value;
		}

		public static void Write(Stream stream, uint value)
		{
			while (value >= 0x80)
			{
				stream.WriteByte((byte)(value | 0x80));
				value >>= 7;
			}
			stream.WriteByte((byte)value);
		}
	}

	/// <summary>
	/// Число со знаком в формате LEB128: как ULeb128, но бит 0x40 последнего байта - знак,
	/// которым дополняются старшие биты.
	/// </summary>
	static class Leb128
	{
		public static long Read(Stream stream)
		{
			long value = 0;
			int shift = 0;
			int b;
			do
			{
				b = stream.ReadByte();
				if (b < 0)
					throw new EndOfStreamException();
				value |= (long)(b & 0x7F) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);
			if (shift < 64 && (b & 0x40) != 0)
				value |= -1L << shift;
			return value;
		}

		public static void Write(Stream stream, long value)
		{
			while (true)
			{
				byte b = (byte)(value & 0x7F);
				value >>= 7;
				if ((value == 0 && (b & 0x40) == 0) || (value == -1 && (b & 0x40) != 0))
				{
					stream.WriteByte(b);
					return;
				}
				stream.WriteByte((byte)(b | 0x80));
			}
		}
	}
}
