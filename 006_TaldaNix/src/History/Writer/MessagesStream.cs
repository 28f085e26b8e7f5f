/*
 * Writes a message stream. The constructor emits the stream type byte once. Each Write then emits
 * a record header for stream id sid, followed by the message's own ticks, its type as a byte, and
 * its text.
 */
using TaldaNix.Data;

namespace TaldaNix.History.Writer
{
    internal sealed class MessagesStream : IQshWriterStream
    {
        private readonly DataWriter dw;
        private readonly int sid;

        public MessagesStream(DataWriter dw, int sid)
        {
            this.dw = dw;
            this.sid = sid;

            dw.Write((byte)QshStreamType.Messages);
        }

        public void Write(System.DateTime dateTime, StreamData data)
        {
            // Any data that is not a Message throws InvalidCastException here.
            Message m = (Message)data;

            dw.WriteRecHeader(sid, dateTime);
            // The message's own time is written separately from the record time passed to the
            // header.
            dw.Write(m.DateTime.Ticks);
            dw.Write((byte)m.Type);
            dw.Write(m.Text);
        }
    }
}
