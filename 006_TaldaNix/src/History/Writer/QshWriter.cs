using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TaldaNix.History.Writer
{
	/// <summary>
	/// Пишет файл истории (qsh) версии 4. Файл: сигнатура, байт версии, имя программы,
	/// комментарий, время записи (тики), число потоков байтом, заголовки потоков, затем кадры
	/// (см. DataWriter.WriteRecHeader). Со сжатием весь файл пишется в формате gzip, QshReader
	/// распознает его по первым байтам. Потоки создаются сразу после конструктора, ровно
	/// streamCount штук, в порядке номеров.
	/// </summary>
	sealed class QshWriter : IDisposable
	{
		public const string Signature = "TaldaNix history";
		public const byte Version = 4;

		readonly FileStream fs;
		readonly DataWriter dw;
		int streams;

		public QshWriter(string fileName, bool compress, string appName, string comment,
			DateTime recDateTime, int streamCount)
		{
			fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
			try
			{
				dw = new DataWriter(compress ? (Stream)new GZipStream(fs, CompressionMode.Compress) : fs);
				dw.Write(Encoding.ASCII.GetBytes(Signature));
				dw.Write(Version);
				dw.Write(appName);
				dw.Write(comment);
				dw.Write(recDateTime.Ticks);
				dw.Write((byte)streamCount);
			}
			catch
			{
				fs.Dispose();
				throw;
			}
		}

		public DateTime LastDateTime { get { return dw.LastDateTime; } }
		public int RecordCount { get { return dw.RecordCount; } }
		public long FileSize { get { return fs.Length; } }

		public IQshWriterStream CreateQuotesStream(Security s)
		{
			return new QuotesStream(dw, streams++, s);
		}

		public IQshWriterStream CreateDealsStream(Security s)
		{
			return new DealsStream(dw, streams++, s);
		}

		public IQshWriterStream CreateAuxInfoStream(Security s)
		{
			return new AuxInfoStream(dw, streams++, s);
		}

		public IQshWriterStream CreateOwnOrdersStream(Security s)
		{
			return new OwnOrdersStream(dw, streams++, s);
		}

		public IQshWriterStream CreateOwnTradesStream(Security s)
		{
			return new OwnTradesStream(dw, streams++, s);
		}

		public IQshWriterStream CreateMessagesStream()
		{
			return new MessagesStream(dw, streams++);
		}

		public void Dispose()
		{
			dw.Dispose();
		}
	}
}
