using System;
using System.Linq;
using System.Threading;

using TaldaNix.Shared;

namespace qsc.Transaq {
	/// <summary>
	/// TRANSAQ communication channel
	/// </summary>
	abstract class TnChannel : IConnectionConsumer {
		/// <summary>
		/// Internal connector
		/// </summary>
		protected readonly ConnectorCore Core;

		/// <summary>
		/// Event signaling data loading is finished
		/// </summary>
		protected readonly EventWaitHandle Done = new EventWaitHandle(false, EventResetMode.AutoReset);

		/// <summary>
		/// Error information
		/// </summary>
		private string error;

		/// <summary>
		/// Returns if the channel is connected
		/// </summary>
		protected bool IsConnected { get; private set; }

		/// <summary>
		/// Initializes a new instance of TnChannel class with specified parameters
		/// </summary>
		/// <param name="core">Internal connector</param>
		protected TnChannel(ConnectorCore core) {
			Core = core;
		}

		#region IConnectionConsumer Members

		/// <summary>
		/// Called on connect to TRANSAQ server
		/// </summary>
		void IConnectionConsumer.OnConnected() {
			IsConnected = true;
			Done.Set();
		}

		/// <summary>
		/// Called on disconnect from TRANSAQ server
		/// </summary>
		/// <param name="cleanup">From TaldaNix.Connector cleanup flag</param>
		void IConnectionConsumer.OnDisconnected(bool cleanup) {
			IsConnected = false;
			OnError("Соединение потеряно");
		}

		#endregion

		/// <summary>
		/// Called on error
		/// </summary>
		/// <param name="text">Error text</param>
		public void OnError(string text) {
			error = text;
			Done.Set();
		}

		/// <summary>
		/// Requests data from TRANSAQ
		/// </summary>
		protected abstract void RequestData();

		/// <summary>
		/// Data timeout, in ms
		/// </summary>
		protected virtual int DataTimeout {
			get { return 60000; }
		}

		/// <summary>
		/// Called when data loading is finished
		/// </summary>
		protected virtual void OnFinished() { }

		/// <summary>
		/// Requests data from TRANSAQ and returns it as XML string
		/// </summary>
		/// <returns>Raw XML data as a String or null</returns>
		public string GetData() {
			// Attach leads to OnConnected or OnError, and either one sets Done. Until then the
			// wait below has no timeout.
			Core.Attach(this);
			Done.WaitOne();
			// A non-null error means the connection failed, so no request is sent.
			if (error == null) {
				try {
					// RequestData must set Done itself, or fail through OnError; otherwise the
					// wait runs the full DataTimeout.
					RequestData();
					if (!Done.WaitOne(DataTimeout)) error = "Превышено время ожидания данных";
				}
				catch (Exception exc) {
					error = exc.Message;
				}
				// OnFinished runs even after a request error or timeout. Its own failure is
				// appended to any earlier error rather than replacing it.
				try {
					OnFinished();
				}
				catch (Exception exc) {
					if (error != null) error += "; " + exc.Message;
					else error = exc.Message;
				}
			}
			// Null means success; otherwise this holds the error text. It is read before Detach.
			string retval = error;
			Core.Detach(this);
			return retval;
		}
	}
}
