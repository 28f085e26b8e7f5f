/*
 * Wraps an existing named memory-mapped file with a cursor-based reader and writer. Each read and
 * write works at Offset and then advances it by the bytes used, so callers set Offset once and
 * read fields in sequence. Strings are stored as a four-byte length followed by code page 1251
 * bytes.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace qsc.Quik
{
	internal class ShMemory : IDisposable
	{
		private readonly MemoryMappedFile mmf;
		public readonly MemoryMappedViewAccessor Accessor;

		public int Offset { get; set; }

		public ShMemory(string name, bool allowWrite = false)
		{
			if (allowWrite)
			{
				mmf = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
				// A size of 0 maps the view from offset 0 to the end of the file.
				Accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
			}
			else
			{
				mmf = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
				Accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
			}
		}

		#region Read

		public int ReadInt32()
		{
			int o = Offset;
			Offset += sizeof(int);
			return Accessor.ReadInt32(o);
		}

		public long ReadInt64()
		{
			int o = Offset;
			Offset += sizeof(long);
			return Accessor.ReadInt64(o);
		}

		public double ReadDouble()
		{
			int o = Offset;
			Offset += sizeof(double);
			return Accessor.ReadDouble(o);
		}

		static readonly Encoding win1251 = Encoding.GetEncoding(1251);

		public string ReadString()
		{
			int len = Accessor.ReadInt32(Offset);
			Offset += sizeof(int);
			// A zero or negative length returns an empty string, and the cursor moves past only
			// the four-byte prefix.
			if (len > 0)
			{
				byte[] s = new byte[len];
				Accessor.ReadArray(Offset, s, 0, len);
				Offset += len;
				return win1251.GetString(s);
			}
			else
				return String.Empty;
		}

		/// <summary>
		/// Fixed-width field: a length prefix, then a slot of maxLength bytes. The cursor always
		/// skips the whole slot, e.g. maxLength 28 moves 4 + 28 = 32 bytes whatever the text
		/// length.
		/// </summary>
		public string ReadString(int maxLength)
		{
			int len = Accessor.ReadInt32(Offset);
			Offset += sizeof(int);
			byte[] s = new byte[len];
			Accessor.ReadArray(Offset, s, 0, len);
			Offset += maxLength;
			return win1251.GetString(s);
		}

		#endregion Read

		#region Write

		public void Write(int value)
		{
			Accessor.Write(Offset, value);
			Offset += sizeof(int);
		}

		public void Write(long value)
		{
			Accessor.Write(Offset, value);
			Offset += sizeof(long);
		}

		public void Write(double value)
		{
			Accessor.Write(Offset, value);
			Offset += sizeof(double);
		}

		public void Write(string str)
		{
			// Code page 1251 maps each char to one byte, so the char count equals the byte count.
			// For example, "ABC" writes 3 and then 3 bytes, moving Offset by 7.
			Accessor.Write(Offset, str.Length);
			Offset += sizeof(int);
			Accessor.WriteArray(Offset, win1251.GetBytes(str), 0, str.Length);
			Offset += str.Length;
		}

		#endregion Write

		#region IDisposable implementation

		public virtual void Dispose()
		{
			Accessor.Dispose();
			mmf.Dispose();
		}
		#endregion IDisposable implementation
	}
}
