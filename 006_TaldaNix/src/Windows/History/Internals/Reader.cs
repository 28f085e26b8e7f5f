/*
 * Wraps a history file for a window: it opens the file at FilePath, builds a list of ReaderStream
 * objects that share one open reader, and exposes file details, progress and the current record
 * time as bindable properties. Any failure while opening, reading or querying goes through
 * SetError, which logs the message, stores it, flags it for notification and closes the reader.
 * Reset can reopen the file; after the first run Streams stays the same collection, and each
 * stream receives the new reader through UpdateSource. The owner must call Refresh to raise
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using TaldaNix.History;
using TaldaNix.History.Reader;

namespace TaldaNix.Windows.History.Internals
{
	sealed class Reader: INotifyPropertyChanged, IDisposable
	{
		const string dateTimeFmt = "dd/MM/yyyy HH:mm:ss.fff";

		/// <summary>
		/// Null while no file is open or after an error; the properties copy it to a local before
		/// testing it.
		/// </summary>
		QshReader qr;
		string error; // Ошибка открытия файла
		bool errorUpdated;
		/// <summary>
		/// Refresh compares this with CurrentDateTime to decide whether StateText and Progress need
		/// to be raised again.
		/// </summary>
		DateTime lastDateTime; // Предыдущее время записи для чтения из файла

		public event PropertyChangedEventHandler PropertyChanged;

		public string FilePath { get; private set; }
		public string FileName { get; private set; }
		public DateTime RecDateTime
		{
			get
			{
				var q = qr;
				return (q != null) ? q.RecDateTime : DateTime.MinValue;
			}
		}

		// Время записи из текущего кадра
		// или DateTime.MaxValue - конец файла
		public DateTime CurrentDateTime
		{
			get
			{
				var q = qr;
				return (q != null) ? q.CurrentDateTime : DateTime.MaxValue;
			}
		}

		// Данные
		// Ограничение - потоки не изменяются в процессе жизни инстанса
		public ReadOnlyCollection<ReaderStream> Streams { get; private set; }


		void PutLog(string text)
		{
			Program.Log.Put("Reader " + FileName + " <" + text + ">");
		}

		/// <summary>
		/// Closing the reader here means that after any error RecDateTime returns MinValue,
		/// CurrentDateTime returns MaxValue and Progress returns 0 until Reset succeeds.
		/// </summary>
		void SetError(string text)
		{
			PutLog(text);
			error = text;
			errorUpdated = true;
			if (qr != null)
			{
				qr.Dispose();
				qr = null;
			}
		}

		/// <summary>
		/// A file that cannot be opened does not make the constructor throw; the message is kept
		/// and shown in InfoText.
		/// </summary>
		public Reader(string fn)
		{
			try
			{
				FilePath = fn;
				FileName = Path.GetFileName(fn);
				Reset();
				PutLog("Файл открыт");
			}
			catch (Exception e)
			{
				SetError(e.Message);
			}
		}

		/// <summary>
		/// Reset sets Streams on its first run, including when opening fails.
		/// </summary>
		public void Dispose()
		{
			foreach (var rs in Streams)
				rs.Dispose();
			if (qr != null)
			{
				qr.Dispose();
				qr = null;
			}
		}

		public void Reset()
		{
			if (qr != null)
			{ // Очистка старого открытого файла
				qr.Dispose();
				qr = null;
			}
			try
			{
				// A cleared error is flagged as changed, so the next Refresh announces InfoText
				// again without the error text.
				if (error != null)
				{
					error = null;
					errorUpdated = true;
				}
				qr = QshReader.Open(FilePath);
				if (Streams == null)
				{ // Первый запуск
					var list = new List<ReaderStream>();
					// For example, a file with a Quotes stream followed by an OrdLog stream gives
					// four entries: Quotes with index 0, then Quotes, Deals and AuxInfo, all with
					// index 1.
					for (int i = 0; i < qr.StreamCount; i++)
					{
						var s = qr[i];
						if (s.Type == QshStreamType.OrdLog)
						{ // Журнал заявок разбиваем на три потока
							list.Add(new ReaderStream(QshStreamType.Quotes, i, qr));
							list.Add(new ReaderStream(QshStreamType.Deals, i, qr));
							list.Add(new ReaderStream(QshStreamType.AuxInfo, i, qr));
						}
						else
							list.Add(new ReaderStream(s.Type, i, qr));
					}
					Streams = list.AsReadOnly();
				}
				else // Обновление
					foreach (var rs in Streams)
						rs.UpdateSource(qr);
			}
			catch (Exception e)
			{
				// When the first run fails, Streams becomes an empty collection so that Dispose
				// and consumers can still iterate it.
				if (Streams == null)
					Streams = new ReadOnlyCollection<ReaderStream>(new ReaderStream[0]);
				SetError(e.Message);
			}
		}

		public void Read(bool push)
		{
			try
			{
				// Read failures are recorded rather than rethrown, which leaves the reader closed.
				qr.Read(push);
			}
			catch (Exception e)
			{
				SetError(e.Message);
			}
		}

		public string InfoText
		{
			get
			{
				var b = new StringBuilder(128);
				b.AppendLine(FilePath);
				if (qr != null)
					try
					{
						// Размер файла
						b.Append("Размер файла: ");
						// Divides the size by 1024 to show kilobytes.
						b.Append((qr.FileSize / 1024).ToString("N", Env.BaseFormat));
						b.Append(" кб");
						b.AppendLine();
						b.AppendLine();
						// Основной заголовок
						b.Append("Записан: ");
						b.AppendLine(qr.RecDateTime.ToLocalTime().ToString(dateTimeFmt));
						b.Append("Программа: ");
						b.Append(qr.AppName);
						if (qr.Comment.Length > 0)
						{
							b.AppendLine();
							b.Append("Комментарий: ");
							b.Append(qr.Comment);
						}
						// Потоки
						if (qr.StreamCount > 0)
						{
							b.AppendLine();
							b.AppendLine();
							b.Append("Данные:");
							for (int i = 0; i < qr.StreamCount; i++)
							{
								var rs = qr[i];
								b.AppendLine();
								b.Append("∙ ");
								switch (rs.Type)
								{
									case QshStreamType.Quotes:
										b.Append("Стакан");
										break;
									case QshStreamType.Deals:
										b.Append("Тики сделок");
										break;
									case QshStreamType.OwnOrders:
										b.Append("Свои заявки");
										break;
									case QshStreamType.OwnTrades:
										b.Append("Свои сделки");
										break;
									case QshStreamType.Messages:
										b.Append("Сообщения");
										break;
									case QshStreamType.AuxInfo:
										b.Append("Вспом. инфо");
										break;
									case QshStreamType.OrdLog:
										b.Append("Журнал заявок");
										break;
									default:
										b.Append(rs.Type);
										break;
								}
								// The security description is appended for every stream type
								// except Messages.
								if (rs.Type != QshStreamType.Messages)
									b.Append(rs.Security.ToString(" c / t a i, s пт"));
							}
						}
					}
					catch (Exception e)
					{
						SetError(e.Message);
					}
				// This check comes after the catch above, so a failure while building the text
				// appears in the same result.
				if (error != null)
				{
					b.AppendLine();
					b.AppendLine();
					b.AppendLine();
					b.Append("Ошибка: ");
					b.Append(error);
				}
				return b.ToString();
			}
		}

		public double Progress
		{
			get
			{
				if (qr != null)
					try
					{
						var fs = qr.FileSize;
						// A zero size returns 0 instead of dividing; for example, position 512 in
						// a 2048-byte file gives 0.25.
						if (fs > 0)
							return (double)qr.FilePosition / fs;
					}
					catch (Exception e) { SetError(e.Message); }
				return 0;
			}
		}

		public string StateText
		{
			get
			{
				// An error takes precedence. CurrentDateTime is MaxValue both at the end of the
				// file and when no reader is open.
				if (error != null)
					return "Ошибка <...>";
				else if (CurrentDateTime == DateTime.MaxValue)
					return "Достигнут конец файла";
				else
					return CurrentDateTime.ToLocalTime().ToString(dateTimeFmt);
			}
		}

		public void Refresh()
		{
			// The handler is copied to a local, so a subscriber removed between the null check and
			// the call cannot cause a null call.
			var handler = PropertyChanged;
			if (handler != null)
			{
				if (errorUpdated)
				{
					errorUpdated = false;
					// Старое время не должно равняться новому,
					// чтобы StateText обновился после InfoText
					lastDateTime = DateTime.MinValue;
					handler(this, new PropertyChangedEventArgs("InfoText"));
				}
				// Progress is raised together with StateText, so it is only refreshed when the
				// record time changes.
				if (lastDateTime != CurrentDateTime)
				{
					lastDateTime = CurrentDateTime;
					handler(this, new PropertyChangedEventArgs("StateText"));
					handler(this, new PropertyChangedEventArgs("Progress"));
				}
			}
		}
	} // класс Reader

} // namespace
