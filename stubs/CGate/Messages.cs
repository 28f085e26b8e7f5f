// Stand-in for the CGate message types (ru.micexrts.cgate.message), written from qsc.Plaza2's calls only:
// the message kinds a listener's handler gets, data messages built by a publisher, field values.
using System;
using System.Globalization;
using ru.micexrts.cgate;

namespace ru.micexrts.cgate.message
{
	public enum MessageType
	{
		MSG_OPEN,
		MSG_CLOSE,
		MSG_DATA,
		MSG_STREAM_DATA,
		MSG_TN_COMMIT,
		MSG_P2REPL_ONLINE,
		MSG_P2REPL_LIFENUM,
		MSG_P2MQ_TIMEOUT
	}

	public class Message : IDisposable
	{
		public readonly MessageType Type;

		internal Message(MessageType type) { Type = type; }

		public void Dispose() { }
	}

	/// <summary>One field of a message, typed by its description.</summary>
	public sealed class Value
	{
		readonly FieldDesc desc;
		internal object Data;

		internal Value(FieldDesc desc, object data) { this.desc = desc; Data = desc.Convert(data); }

		public void set(string v) { Data = desc.Convert(v); }
		public void set(int v) { Data = desc.Convert(v); }
		public void set(long v) { Data = desc.Convert(v); }

		public int asInt() { return Convert.ToInt32(Data, CultureInfo.InvariantCulture); }
		public long asLong() { return Convert.ToInt64(Data, CultureInfo.InvariantCulture); }
		public sbyte asSByte() { return Convert.ToSByte(Data, CultureInfo.InvariantCulture); }
		public byte asByte() { return Convert.ToByte(Data, CultureInfo.InvariantCulture); }
		public double asDouble() { return Convert.ToDouble(Data, CultureInfo.InvariantCulture); }
		public string asString() { return Convert.ToString(Data, CultureInfo.InvariantCulture); }
		public DateTime asDateTime() { return Convert.ToDateTime(Data, CultureInfo.InvariantCulture); }

		internal static Value[] Make(MessageDesc desc, Func<string, object> get)
		{
			var v = new Value[desc.Fields.Length];
			for (int i = 0; i < v.Length; i++) v[i] = new Value(desc.Fields[i], get(desc.Fields[i].Name));
			return v;
		}
	}

	/// <summary>A message of a publisher or a reply: id, name and fields by its scheme.</summary>
	public class DataMessage : Message
	{
		internal readonly MessageDesc Desc;

		public uint MsgId { get { return Desc.Id; } }
		internal string MsgName { get { return Desc.Name; } }
		public uint UserId { get; set; }
		public readonly Value[] Fields;

		internal DataMessage(MessageDesc desc, Func<string, object> get) : base(MessageType.MSG_DATA)
		{
			Desc = desc;
			Fields = Value.Make(desc, get);
		}

		public Value this[string name]
		{
			get
			{
				int i = Desc.IndexOf(name);
				if (i < 0) throw new CGateException(ErrorCode.NotFound, "Нет поля " + name + " в " + Desc.Name);
				return Fields[i];
			}
		}

		internal object Get(string name)
		{
			int i = Desc.IndexOf(name);
			return i < 0 ? null : Fields[i].Data;
		}
	}

	/// <summary>A row of a replication stream, laid out by the listener's scheme.</summary>
	public sealed class StreamDataMessage : Message
	{
		public readonly Value[] Fields;

		internal StreamDataMessage(MessageDesc desc, Func<string, object> get) : base(MessageType.MSG_STREAM_DATA)
		{
			Fields = Value.Make(desc, get);
		}
	}

	/// <summary>No reply came within the publisher's timeout.</summary>
	public sealed class P2MQTimeOutMessage : Message
	{
		public readonly uint UserId;

		internal P2MQTimeOutMessage(uint userId) : base(MessageType.MSG_P2MQ_TIMEOUT) { UserId = userId; }
	}
}
