/*
 * Records the selected market and local data streams into one QSH history file. Start opens the
 * writer under the shared lock and wraps each request in a stream bound to that lock and to
 * SetError, which stops recording when a stream fails. Stop disposes the streams first, then the
 * writer. The progress properties read from the live writer and keep the last values, so they
 * still report after recording stops. Status changes are logged and flagged until read.
 */
using System;
using System.Collections.Generic;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.History.Writer;

namespace TaldaNix.Windows.History.Internals {
	sealed class Recorder {
		readonly object sync;

		string _status;
		StreamWrapper[] streams;
		QshWriter qw;

		DateTime lastDateTime;
		long lastFileSize;
		int lastWritten;

		public DateTime LastDateTime {
			get {
				// The local copy keeps the check and the read on the same writer even if another
				// thread sets the field to null in between.
				var lqw = qw;
				if(lqw != null)
					lastDateTime = lqw.LastDateTime;
				return lastDateTime;
			}
		}

		public int WrittenCount {
			get {
				var lqw = qw;
				if(lqw != null)
					lastWritten = lqw.RecordCount;
				return lastWritten;
			}
		}

		public long FileSize {
			get {
				// Reading the size may throw; in that case the last known size is returned.
				try {
					if(qw != null)
						lastFileSize = qw.FileSize;
				} catch { }
				return lastFileSize;
			}
		}

		public bool IsRecording {
			get { return qw != null; }
		}

		public bool StatusUpdated { get; private set; }
		public string Status {
			get {
				// Reading the status clears the flag, so a poller sees each change only once.
				StatusUpdated = false;
				return _status;
			}
			private set {
				StatusUpdated = true;
				_status = value;
				Program.Log.Put("История торгов: " + value);
			}
		}

		public Recorder() {
			sync = new object();
			Status = "Ожидание начала записи...";
		}

		void SetError(string text) {
			// Stop runs first so that the error text replaces the stopped message it sets.
			Stop();
			this.Status = text;
		}

		public void Start(string fileName, ICollection<MarketDataRequest> externalRequests,
		  ICollection<LocalDataRequest> localRequests) {
			lock(sync) {
				try {
					if(IsRecording) {
						Status = "Запись уже ведется";
						return;
					}

					// There is one stream slot per request; a request whose type matches no switch
					// case leaves its slot null, which Stop skips.
					int sNum = externalRequests.Count + localRequests.Count;
					if(sNum == 0)
						throw new Exception("Не заданы потоки для записи");

					streams = new StreamWrapper[sNum];
					qw = new QshWriter(fileName, Env.Workspace.QshCompression,
						Program.FullName, string.Empty, DateTime.UtcNow, sNum);

					int i = 0;

					foreach(MarketDataRequest md in externalRequests)
						switch(md.Type) {
							case StreamDataRequestType.Quotes:
								streams[i++] = new StreamWrapper(sync, md,
									qw.CreateQuotesStream(md.Security), SetError);
								break;
							case StreamDataRequestType.Deals:
								streams[i++] = new StreamWrapper(sync, md,
									qw.CreateDealsStream(md.Security), SetError);
								break;
							case StreamDataRequestType.AuxInfo:
								streams[i++] = new StreamWrapper(sync, md,
									qw.CreateAuxInfoStream(md.Security), SetError);
								break;
						}

					foreach(LocalDataRequest ld in localRequests)
						switch(ld.LocalDataType) {
							case LocalDataType.OwnOrder:
								streams[i++] = new StreamWrapper(sync, ld,
									qw.CreateOwnOrdersStream(ld.Security), SetError);
								break;
							case LocalDataType.OwnTrade:
								streams[i++] = new StreamWrapper(sync, ld,
									qw.CreateOwnTradesStream(ld.Security), SetError);
								break;
							case LocalDataType.Message:
								streams[i++] = new StreamWrapper(sync, ld,
									qw.CreateMessagesStream(), SetError);
								break;
						}

					Status = "Запись...";
				} catch(Exception ex) {
					SetError(ex.Message);
				}
			}
		}

		public void Stop() {
			lock(sync) {
				if(streams != null) {
					foreach(StreamWrapper wr in streams)
						if(wr != null)
							wr.Dispose();
					streams = null;
				}

				if(qw != null) {
					qw.Dispose();
					qw = null;
					Status = "Запись остановлена";
				}
			}
		}
	}
}
