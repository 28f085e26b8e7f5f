/*
 * Reads message records from a history stream. When pushing, it gives each subscribed request its
 * own Message built from the record's timestamp, type and text. Only local data requests for
 * messages are added as subscribers.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.History.Internals;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V4
{
sealed class MessagesStream : QshReaderStream
	{
		StreamDataRequest[] requests;

		public MessagesStream (DataReader dr) : base (QshStreamType.Messages, dr)
			{
			requests = EmptyRequests;
			}

		public override void Subscribe (StreamDataRequest request)
			{
			LocalDataRequest req = request as LocalDataRequest;
			if (req != null && req.LocalDataType == LocalDataType.Message)
				ArrayUtils.AddItem (ref requests, request);
			}

		public override void Unsubscribe (StreamDataRequest request)
			{
			ArrayUtils.RemoveItem (ref requests, request);
			}

		public override void Read (bool push, DateTime received)
			{
			DateTime timestamp = new DateTime (dr.ReadInt64());
			MessageType type = (MessageType)dr.ReadByte();
			string text = dr.ReadString();

			// The record is read in full even when push is false, so the reader stays aligned on
			// the next record.
			if (push)
				{
				foreach (StreamDataRequest req in requests)
					req.PutData (new Message (req, timestamp, type, text));
				}
			}
		}
	}
