/*
 * Decodes message records from a history stream and hands them to subscribed requests. Subscribe
 * keeps only local requests of the message type in an array, and Read builds one Message per
 * subscriber.
 */
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V3
{
    sealed class MessagesStream : QshReaderStream
    {
        StreamDataRequest[] requests;

        public MessagesStream(DataReader dr)
            : base(QshStreamType.Messages, dr) {
            requests = EmptyRequests;
        }

        public override void Subscribe(StreamDataRequest request) {
            var ldr = request as LocalDataRequest;
            if (ldr != null && ldr.LocalDataType == LocalDataType.Message)
                ArrayUtils.AddItem(ref requests, request);
        }

        public override void Unsubscribe(StreamDataRequest request) {
            ArrayUtils.RemoveItem(ref requests, request);
        }

        public override void Read(bool push, System.DateTime received) {
            // The timestamp, type byte and text are read even when push is false, so the reader
            // stays at the start of the next record.
            var timestamp = new System.DateTime(dr.ReadInt64());
            var type = (MessageType)dr.ReadByte();
            var text = dr.ReadString();

            if (push)
                foreach (var r in requests)
                    r.PutData(new Message(r, timestamp, type, text));
        }
    }
}
