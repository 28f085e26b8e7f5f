// Stand-in for the CGate connection, listener and publisher (ru.micexrts.cgate), written from qsc.Plaza2's
// calls only. A connection "proto://host:port;..." opens to the in-process Router registered at host:port
// (Router.cs); what the router sends is queued on the connection and handed to the listeners' handlers in
// Process, on the caller's thread.
using System;
using System.Collections.Generic;
using System.Threading;
using ru.micexrts.cgate.message;

namespace ru.micexrts.cgate
{
	public sealed class Connection : IDisposable
	{
		struct Item
		{
			public Listener Listener;
			public int Generation;
			public Message Message;
		}

		readonly object sync = new object();
		readonly Queue<Item> queue = new Queue<Item>();
		internal readonly List<Listener> Listeners = new List<Listener>();
		internal readonly List<Publisher> Publishers = new List<Publisher>();
		internal readonly string Address;
		internal Router Router;

		public State State { get; private set; }

		public Connection(string settings)
		{
			if (!CGate.IsOpened) throw new CGateException(ErrorCode.IncorrectState, "CGate не открыт");
			Address = Settings.Get(Settings.Parse(settings), "");
			if (string.IsNullOrEmpty(Address))
				throw new CGateException(ErrorCode.InvalidArgument, "Не задан адрес: " + settings);
			State = State.Closed;
		}

		public void Open()
		{
			if (State != State.Closed) throw new CGateException(ErrorCode.IncorrectState, "Соединение не закрыто");
			State = State.Opening;
		}

		public void Close()
		{
			foreach (var l in Listeners.ToArray()) if (l.State != State.Closed) l.Close();
			foreach (var p in Publishers.ToArray()) if (p.State != State.Closed) p.Close();
			if (Router != null) Router.Detach(this);
			Router = null;
			lock (sync) queue.Clear();
			State = State.Closed;
		}

		public void Dispose()
		{
			if (State != State.Closed) Close();
		}

		/// <summary>Hands one queued message to its listener's handler; TimeOut when none came in time.</summary>
		public ErrorCode Process(uint timeout)
		{
			switch (State)
			{
				case State.Opening:
					// The open completes here: a router must be listening at the address.
					Router = Router.Attach(this);
					State = Router == null ? State.Error : State.Active;
					return ErrorCode.TimeOut;
				case State.Active:
					if (Router.IsDisposed)
					{
						State = State.Error;
						return ErrorCode.TimeOut;
					}
					break;
				default:
					return ErrorCode.IncorrectState;
			}

			Item item;
			lock (sync)
			{
				if (queue.Count == 0) Monitor.Wait(sync, (int)Math.Min(timeout, int.MaxValue));
				if (queue.Count == 0) return ErrorCode.TimeOut;
				item = queue.Dequeue();
			}
			item.Listener.Deliver(this, item.Generation, item.Message);
			return ErrorCode.Ok;
		}

		internal void Enqueue(Listener l, int generation, Message m)
		{
			lock (sync)
			{
				queue.Enqueue(new Item { Listener = l, Generation = generation, Message = m });
				Monitor.Pulse(sync);
			}
		}
	}

	/// <summary>
	/// Listener of a replication stream ("p2repl://STREAM;scheme=..."), of the router's system messages
	/// ("p2sys://;name=...") or of a publisher's replies ("p2mqreply://;ref=publisher name").
	/// </summary>
	public sealed class Listener : IDisposable
	{
		public delegate int MessageHandler(Connection conn, Listener listener, Message msg);

		internal readonly Connection Conn;
		internal readonly string Kind, Target, Ref;
		internal Publisher Publisher;
		int generation;
		bool openDelivered;

		public MessageHandler Handler { get; set; }
		public State State { get; private set; }
		public SchemeDesc Scheme { get; private set; }

		/// <summary>True when opened with "mode=online": the stream's earlier rows are not sent.</summary>
		internal bool OnlineOnly { get; private set; }

		public Listener(Connection conn, string settings)
		{
			var p = Settings.Parse(settings);
			Kind = Settings.Get(p, "://");
			Target = Settings.Get(p, "");
			Ref = Settings.Get(p, "ref");
			if (Kind != "p2repl" && Kind != "p2sys" && Kind != "p2mqreply")
				throw new CGateException(ErrorCode.InvalidArgument, "Неизвестный тип слушателя: " + settings);
			Scheme = SchemeDesc.Load(Settings.Get(p, "scheme"));
			Conn = conn;
			conn.Listeners.Add(this);
			State = State.Closed;
		}

		public void Open(string settings = null)
		{
			if (State != State.Closed) throw new CGateException(ErrorCode.IncorrectState, "Слушатель не закрыт");
			if (Conn.State != State.Active) throw new CGateException(ErrorCode.IncorrectState, "Соединение не активно");
			OnlineOnly = Settings.Get(Settings.Parse(settings), "mode") == "online";
			if (Kind == "p2mqreply")
			{
				Publisher = Conn.Publishers.Find(x => x.Name == Ref && x.State == State.Active);
				if (Publisher == null) { State = State.Error; return; }
				Scheme = Publisher.Scheme;
			}
			generation++;
			openDelivered = false;
			State = State.Active;
			if (!Conn.Router.Open(this)) State = State.Error;
		}

		public void Close()
		{
			var wasOpen = State == State.Active && openDelivered;
			if (Conn.Router != null) Conn.Router.Close(this);
			generation++;
			State = State.Closed;
			openDelivered = false;
			if (wasOpen && Handler != null) Handler(Conn, this, new Message(MessageType.MSG_CLOSE));
		}

		public void Dispose()
		{
			if (State != State.Closed) Close();
			Conn.Listeners.Remove(this);
		}

		internal void Post(Message m)
		{
			Conn.Enqueue(this, generation, m);
		}

		internal void Deliver(Connection conn, int gen, Message m)
		{
			if (gen != generation || State != State.Active) return;
			if (m.Type == MessageType.MSG_OPEN) openDelivered = true;
			if (Handler != null) Handler(conn, this, m);
		}
	}

	/// <summary>
	/// Publisher of orders to an exchange service ("p2mq://SERVICE;name=...;scheme=...") or of commands to
	/// the router ("p2sys://;name=...").
	/// </summary>
	public sealed class Publisher : IDisposable
	{
		internal readonly Connection Conn;
		internal readonly string Kind, Service, Name;
		internal readonly SchemeDesc Scheme;

		public State State { get; private set; }

		public Publisher(Connection conn, string settings)
		{
			var p = Settings.Parse(settings);
			Kind = Settings.Get(p, "://");
			Service = Settings.Get(p, "");
			Name = Settings.Get(p, "name");
			if (Kind != "p2mq" && Kind != "p2sys")
				throw new CGateException(ErrorCode.InvalidArgument, "Неизвестный тип публикатора: " + settings);
			Scheme = Kind == "p2sys" ? Router.SysScheme : SchemeDesc.Load(Settings.Get(p, "scheme"));
			if (Scheme == null) throw new CGateException(ErrorCode.InvalidArgument, "Не задана схема: " + settings);
			Conn = conn;
			conn.Publishers.Add(this);
			State = State.Closed;
		}

		public void Open()
		{
			if (State != State.Closed) throw new CGateException(ErrorCode.IncorrectState, "Публикатор не закрыт");
			if (Conn.State != State.Active) throw new CGateException(ErrorCode.IncorrectState, "Соединение не активно");
			State = Conn.Router.CanPublish(this) ? State.Active : State.Error;
		}

		public void Close()
		{
			foreach (var l in Conn.Listeners.ToArray())
				if (l.Publisher == this && l.State != State.Closed) l.Close();
			State = State.Closed;
		}

		public void Dispose()
		{
			if (State != State.Closed) Close();
			Conn.Publishers.Remove(this);
		}

		/// <summary>A new message of the publisher's scheme, by id (KEY_ID) or by name (KeyName).</summary>
		public Message NewMessage(MessageKeyType type, object key)
		{
			var desc = type == MessageKeyType.KEY_ID ? Scheme.Find(Convert.ToUInt32(key)) : Scheme.Find((string)key);
			if (desc == null) throw new CGateException(ErrorCode.NotFound, "Нет сообщения " + key + " в схеме");
			return new DataMessage(desc, n => null);
		}

		public void Post(Message msg, PublishFlag flags)
		{
			if (State != State.Active || Conn.State != State.Active)
				throw new CGateException(ErrorCode.IncorrectState, "Публикатор не активен");
			Conn.Router.Post(this, (DataMessage)msg, (flags & PublishFlag.NeedReply) != 0);
		}
	}
}
