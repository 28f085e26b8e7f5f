/*
 * Open builds the reader, and the constructor does all the setup: it detects gzip, checks the
 * signature, and picks a V3 or V4 data reader from the version byte. It then reads the header and
 * the stream table and primes the first frame header. After that, each Read passes the pending
 * frame's record to its stream and reads the next header. The frame time state (baseDateTime or
 * lastMilliseconds) is shared by all streams of the file, so frames must be read strictly in
 * order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using TaldaNix.History.Internals;
using TaldaNix.History.Writer;

namespace TaldaNix.History.Reader
{
	/// <summary>
	/// Читает файл истории (qsh) версий 3 и 4, сжатый gzip или нет (формат см. QshWriter).
	/// Кадр: номер потока байтом, время (V3 - DataReader.ReadDateTime, V4 - миллисекунды
	/// ReadGrowing), запись потока. CurrentDateTime - время следующего непрочитанного кадра,
	/// DateTime.MaxValue в конце файла.
	/// </summary>
	sealed class QshReader : IDisposable
	{
		readonly FileStream fs;
		readonly BinaryReader br;
		/// <summary>
		/// Hides the version-specific frame time decoding; both closures update a field, so each
		/// frame time depends on the frame before it.
		/// </summary>
		readonly Func<DateTime> readFrameDateTime;
		readonly IQshReaderStream[] streams;

		DateTime baseDateTime; // V3
		long lastMilliseconds; // V4
		int currentStream;

		public string AppName { get; private set; }
		public string Comment { get; private set; }
		public DateTime RecDateTime { get; private set; }
		public DateTime CurrentDateTime { get; private set; }

		public int StreamCount { get { return streams.Length; } }
		public IQshReaderStream this[int index] { get { return streams[index]; } }

		public long FileSize { get { return fs.Length; } }
		public long FilePosition { get { return fs.Position; } }

		QshReader(FileStream fs)
		{
			this.fs = fs;

			// gzip начинается байтами 1F 8B
			Stream s = fs;
			int b1 = fs.ReadByte(), b2 = fs.ReadByte();
			// Rewinds after peeking so that both the plain path and the GZipStream start at the
			// first byte. A file shorter than two bytes peeks -1 and is treated as uncompressed.
			fs.Position = 0;
			if (b1 == 0x1F && b2 == 0x8B)
				s = new GZipStream(fs, CompressionMode.Decompress);

			byte[] buf = new byte[QshWriter.Signature.Length];
			int n = 0, r;
			// Loops because Read, notably on a GZipStream, may return fewer bytes than asked; a
			// file that ends early leaves n short and is rejected below.
			while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0)
				n += r;
			if (n < buf.Length || Encoding.ASCII.GetString(buf) != QshWriter.Signature)
				throw new FormatException("Файл не является файлом истории");

			// An end of stream here gives -1, which falls to the default case like any unknown
			// version.
			int version = s.ReadByte();
			switch (version)
			{
				case 3:
					var dr3 = new V3.DataReader(s);
					br = dr3;
					readFrameDateTime = () => dr3.ReadDateTime(ref baseDateTime);
					break;
				case 4:
					var dr4 = new V4.DataReader(s);
					br = dr4;
					// The assignment stores the new millisecond count before converting it, so the
					// next frame's ReadGrowing starts from this frame's time.
					readFrameDateTime = () => DateTimeHelper.FromMs(
						lastMilliseconds = dr4.ReadGrowing(lastMilliseconds));
					break;
				default:
					throw new FormatException("Неподдерживаемая версия файла истории: " + version);
			}

			AppName = br.ReadString();
			Comment = br.ReadString();
			// The recording time is stored as DateTime ticks.
			RecDateTime = new DateTime(br.ReadInt64(), DateTimeKind.Utc);

			// The stream count is one byte, so a file has at most 255 streams. Each entry is a
			// type byte followed by that stream's own header, which its constructor reads, so
			// streams must be created in table order.
			streams = new IQshReaderStream[br.ReadByte()];
			for (int i = 0; i < streams.Length; i++)
			{
				var type = (QshStreamType)br.ReadByte();
				// The cast holds because br was set to the data reader of the same version above.
				streams[i] = version == 3 ? CreateV3Stream(type, (V3.DataReader)br)
					: CreateV4Stream(type, (V4.DataReader)br);
			}

			// Priming the first header sets CurrentDateTime before the first Read, and on an empty
			// body sets it to MaxValue at once.
			ReadFrameHeader();
		}

		static IQshReaderStream CreateV3Stream(QshStreamType type, V3.DataReader dr)
		{
			switch (type)
			{
				case QshStreamType.Quotes: return new V3.QuotesStream(dr);
				case QshStreamType.OwnOrders: return new V3.OwnOrdersStream(dr);
				case QshStreamType.OwnTrades: return new V3.OwnTradesStream(dr);
				case QshStreamType.Messages: return new V3.MessagesStream(dr);
			}
			throw new FormatException("Неподдерживаемый тип потока: " + type);
		}

		static IQshReaderStream CreateV4Stream(QshStreamType type, V4.DataReader dr)
		{
			switch (type)
			{
				case QshStreamType.Quotes: return new V4.QuotesStream(dr);
				case QshStreamType.Deals: return new V4.DealsStream(dr);
				case QshStreamType.AuxInfo: return new V4.AuxInfoStream(dr);
				case QshStreamType.OwnOrders: return new V4.OwnOrdersStream(dr);
				case QshStreamType.OwnTrades: return new V4.OwnTradesStream(dr);
				case QshStreamType.Messages: return new V4.MessagesStream(dr);
			}
			throw new FormatException("Неподдерживаемый тип потока: " + type);
		}

		public static QshReader Open(string path)
		{
			// FileShare.ReadWrite lets a file that another process is still writing be opened.
			var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				return new QshReader(fs);
			}
			catch
			{
				// The constructor throws on a bad signature, version or stream type, and the file
				// would stay open unless it is disposed before the rethrow.
				fs.Dispose();
				throw;
			}
		}

		void ReadFrameHeader()
		{
			// The end of data is detected only here, between frames; an end inside a record is not
			// handled by this method.
			int sid = br.BaseStream.ReadByte();
			if (sid < 0)
			{
				// MaxValue is the end marker that Read checks and callers can compare against.
				CurrentDateTime = DateTime.MaxValue;
				return;
			}
			currentStream = sid;
			// Frame times are stored as UTC, so the kind is set explicitly after decoding.
			CurrentDateTime = DateTime.SpecifyKind(readFrameDateTime(), DateTimeKind.Utc);
		}

		/// <summary>
		/// Читает текущий кадр в его поток и заголовок следующего. В конце файла не делает ничего.
		/// </summary>
		public void Read(bool push)
		{
			if (CurrentDateTime == DateTime.MaxValue)
				return;
			// Passes the frame time to the stream as its received time.
			streams[currentStream].Read(push, CurrentDateTime);
			ReadFrameHeader();
		}

		public void Dispose()
		{
			br.Dispose();
			fs.Dispose();
		}
	}
}
