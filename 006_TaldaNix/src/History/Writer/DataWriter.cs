using System;
using System.IO;
using TaldaNix.History.Internals;

namespace TaldaNix.History.Writer
{
	/// <summary>
	/// Запись файла истории версии 4: заголовки кадров и числа LEB128, которые читает
	/// Reader.V4.DataReader. Строки и прочие числа - как у BinaryWriter.
	/// </summary>
	sealed class DataWriter : BinaryWriter
	{
		long lastMilliseconds;

		public DataWriter(Stream stream)
			: base(stream)
		{
		}

		/// <summary>Время последнего записанного кадра.</summary>
		public DateTime LastDateTime { get; private set; }

		/// <summary>Количество записанных кадров.</summary>
		public int RecordCount { get; private set; }

		/// <summary>
		/// Заголовок кадра: номер потока байтом, затем время в миллисекундах приращением от
		/// предыдущего кадра (WriteGrowing).
		/// </summary>
		public void WriteRecHeader(int sid, DateTime dateTime)
		{
			Write((byte)sid);
			WriteGrowing(DateTimeHelper.ToMs(dateTime), ref lastMilliseconds);
			LastDateTime = dateTime;
			RecordCount++;
		}

		public void WriteLeb128(long value)
		{
			Leb128.Write(OutStream, value);
		}

		/// <summary>
		/// Приращение от lastValue беззнаковым LEB128; отрицательное или слишком большое -
		/// маркером 0x0FFFFFFF и знаковым LEB128 (см. Reader.V4.DataReader.ReadGrowing).
		/// lastValue становится value.
		/// </summary>
		public void WriteGrowing(long value, ref long lastValue)
		{
			long offset = value - lastValue;
			if (offset >= 0 && offset < 0x0FFFFFFF)
				ULeb128.Write(OutStream, (uint)offset);
			else
			{
				ULeb128.Write(OutStream, 0x0FFFFFFFu);
				Leb128.Write(OutStream, offset);
			}
			lastValue = value;
		}
	}
}
