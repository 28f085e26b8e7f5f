/*
 * Base for history stream readers. It stores the stream type, the shared DataReader and a Security
 * that stays Security.Empty until a subclass sets it, usually from the stream header. Subclasses
 * supply subscription handling and the per-record Read.
 */
using TaldaNix.Data;

namespace TaldaNix.History.Reader.V4
{
    internal abstract class QshReaderStream : IQshReaderStream
    {
        /// <summary>
        /// Shared zero-length array that subclasses can use in place of allocating their own.
        /// </summary>
        protected static StreamDataRequest[] EmptyRequests = new StreamDataRequest[0];
        protected readonly DataReader dr;

        public QshStreamType Type { get; private set; }
        public Security Security { get; protected set; }

        protected QshReaderStream(QshStreamType type, DataReader dr)
        {
            this.Type = type;
            this.Security = Security.Empty;
            this.dr = dr;
        }

        public abstract void Subscribe(StreamDataRequest request);
        public abstract void Unsubscribe(StreamDataRequest request);
        public abstract void Read(bool push, System.DateTime received);
    }
}
