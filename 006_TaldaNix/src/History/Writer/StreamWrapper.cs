/*
 * Forwards each real-time StreamData raised by a DataRequest to a writer stream, stamped with the
 * current UTC time. Writes hold a lock on a shared object, and write failures go to the error
 * handler as message text.
 */
using System;
using TaldaNix.Data.Requests;

namespace TaldaNix.History.Writer
{
	sealed class StreamWrapper : IDisposable
	{
		private readonly Object sync;
		private readonly DataRequest request;
		private readonly IQshWriterStream stream;
		private readonly Data.StatusTextHandler errorHandler;

		public StreamWrapper(Object sync, DataRequest request, IQshWriterStream stream,
			Data.StatusTextHandler errorHandler)
		{
			this.sync = sync; this.request = request; this.stream = stream;
			this.errorHandler = errorHandler;
			request.RealTimeHandler += Write;
		}

		/// <summary>
		/// Until this detaches Write, the request keeps invoking it.
		/// </summary>
		public void Dispose() { request.RealTimeHandler -= Write; }

		private void Write(Data.StreamData data)
		{
			try
			{
				System.Threading.Monitor.Enter(sync);
				stream.Write(DateTime.UtcNow, data);
			}
			catch (Exception e)
			{
				errorHandler(e.Message);
			}
			finally
			{
				System.Threading.Monitor.Exit(sync);
			}
		}
	}
}
