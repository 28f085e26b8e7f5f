/*
 * Abstract base for V3 history stream readers. It keeps the stream type and a DataReader, and
 * starts Security as Security.Empty. Subclasses supply subscription and reading.
 */
using TaldaNix.Data;

namespace TaldaNix.History.Reader.V3
{
	abstract class QshReaderStream : IQshReaderStream
	{
		public QshStreamType Type { get; private set; }
		public TaldaNix.Security Security { get; protected set; }
		protected readonly DataReader dr;
		/// <summary>
		/// Shared zero-length array that subclasses can reuse.
		/// </summary>
		protected static StreamDataRequest[] EmptyRequests = new StreamDataRequest[0];

		protected QshReaderStream(QshStreamType type, DataReader dr)
		{
			Type = type;
			Security = Security.Empty;
			this.dr = dr;
		}

		public abstract void Subscribe(StreamDataRequest request);

		public abstract void Unsubscribe(StreamDataRequest request);

		public abstract void Read(bool push, System.DateTime received);
	}
}
