// Stand-in for the Plaza2 router (P2MQRouter) and the exchange behind it, in the test's process: the
// connections of the CGate stand-in open to it by address. It keeps what a test feeds it (rows of the
// replication streams: instruments, clients, session limits, the book, deals, index values...) and the
// orders it accepted, and computes every reply from them: login by the users it was given, acceptance
// or refusal of FutAddOrder, cancels by FutDelOrder, fills of resting orders by a fed deal that crosses
// them, each order change as a row of FORTS_FUTTRADE_REPL orders_log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ru.micexrts.cgate.message;

namespace ru.micexrts.cgate
{
	public sealed class Router : IDisposable
	{
		const string
			infoStream = "FORTS_FUTINFO_REPL",
			tradeStream = "FORTS_FUTTRADE_REPL",
			dealsStream = "FORTS_DEALS_REPL";

		// System messages: commands to the router and its results (the router's own protocol).
		internal static readonly SchemeDesc SysScheme = new SchemeDesc(new[] {
			new MessageDesc("login", 1, new[] { new FieldDesc("loginstr", "c255") }),
			new MessageDesc("logout", 2, new FieldDesc[0]) });

		enum Result : uint
		{
			RouterConnected = 1, ConnectionConnected = 3, ConnectionDisconnected = 4, LoginFailed = 5
		}

		sealed class Row
		{
			public string Table;
			public long Id, Rev, Act;
			public Dictionary<string, object> Values;

			public object Get(string name)
			{
				switch (name)
				{
					case "replID": return Id;
					case "replRev": return Rev;
					case "replAct": return Act;
				}
				object v;
				return Values.TryGetValue(name, out v) ? v : null;
			}
		}

		sealed class Stream
		{
			public readonly Dictionary<long, Row> Rows = new Dictionary<long, Row>();
			public readonly List<Listener> Listeners = new List<Listener>();
			public long Rev, LastId;
		}

		sealed class Order
		{
			public long Id;
			public int IsinId, Dir, Rest, ExtId;
			public double Price;
			public string Client, Comment;
		}

		static readonly Dictionary<string, Router> routers = new Dictionary<string, Router>();

		readonly object sync = new object();
		readonly Dictionary<string, string> users = new Dictionary<string, string>();
		readonly Dictionary<string, Stream> streams = new Dictionary<string, Stream>();
		readonly List<Listener> sysListeners = new List<Listener>(), replyListeners = new List<Listener>();
		readonly List<Order> orders = new List<Order>();
		long lastOrderId, lastDealId;
		bool loggedIn;

		public readonly string Address;
		public bool IsDisposed { get; private set; }

		/// <summary>A router listening at host:port.</summary>
		public Router(string address)
		{
			Address = address;
			lock (routers)
			{
				if (routers.ContainsKey(address))
					throw new CGateException(ErrorCode.IncorrectState, "Адрес занят: " + address);
				routers.Add(address, this);
			}
		}

		/// <summary>A router on this machine at the port of router.ini's [P2MQRouter] section.</summary>
		public static Router FromIni(string routerIni)
		{
			var sec = IniText.Section(routerIni, "P2MQRouter");
			var port = sec == null ? null : sec.Find(kv => kv.Key == "port").Value;
			if (string.IsNullOrEmpty(port))
				throw new CGateException(ErrorCode.NotFound, "Не задан порт в " + routerIni);
			return new Router("127.0.0.1:" + port);
		}

		public void Dispose()
		{
			lock (routers) routers.Remove(Address);
			IsDisposed = true;
		}

		public void AddUser(string login, string password)
		{
			lock (sync) users[login] = password;
		}

		/// <summary>Adds a row to a table of a stream; returns its replID.</summary>
		public long Insert(string stream, string table, params (string Name, object Value)[] fields)
		{
			lock (sync) return Put(stream, table, fields.ToDictionary(f => f.Name, f => f.Value));
		}

		/// <summary>Changes fields of a row.</summary>
		public void Update(string stream, long replId, params (string Name, object Value)[] fields)
		{
			lock (sync)
			{
				var s = GetStream(stream);
				var r = s.Rows[replId];
				foreach (var f in fields) r.Values[f.Name] = f.Value;
				r.Rev = ++s.Rev;
				Send(s, r);
			}
		}

		/// <summary>Deletes a row: its listeners get it once more with a non-zero replAct.</summary>
		public void Delete(string stream, long replId)
		{
			lock (sync)
			{
				var s = GetStream(stream);
				var r = s.Rows[replId];
				s.Rows.Remove(replId);
				r.Rev = r.Act = ++s.Rev;
				Send(s, r);
			}
		}

		#region Connections

		internal static Router Attach(Connection c)
		{
			Router r;
			lock (routers) routers.TryGetValue(c.Address, out r);
			return r;
		}

		internal void Detach(Connection c)
		{
			lock (sync)
			{
				sysListeners.RemoveAll(l => l.Conn == c);
				replyListeners.RemoveAll(l => l.Conn == c);
				foreach (var s in streams.Values) s.Listeners.RemoveAll(l => l.Conn == c);
			}
		}

		/// <summary>Starts sending to a listener; false when it can't be served.</summary>
		internal bool Open(Listener l)
		{
			lock (sync)
			{
				switch (l.Kind)
				{
					case "p2sys":
						sysListeners.Add(l);
						l.Post(new Message(MessageType.MSG_OPEN));
						l.Post(ResultMessage(Result.RouterConnected));
						return true;

					case "p2mqreply":
						replyListeners.Add(l);
						l.Post(new Message(MessageType.MSG_OPEN));
						return true;

					default:
						// Replication comes only while the router is logged in to the exchange.
						if (!loggedIn || l.Scheme == null) return false;
						var s = GetStream(l.Target);
						s.Listeners.Add(l);
						l.Post(new Message(MessageType.MSG_OPEN));
						if (!l.OnlineOnly)
						{
							foreach (var r in s.Rows.Values.OrderBy(x => x.Rev))
							{
								var desc = l.Scheme.Find(r.Table);
								if (desc != null) l.Post(new StreamDataMessage(desc, r.Get));
							}
							l.Post(new Message(MessageType.MSG_TN_COMMIT));
						}
						l.Post(new Message(MessageType.MSG_P2REPL_ONLINE));
						return true;
				}
			}
		}

		internal void Close(Listener l)
		{
			lock (sync)
			{
				sysListeners.Remove(l);
				replyListeners.Remove(l);
				foreach (var s in streams.Values) s.Listeners.Remove(l);
			}
		}

		internal bool CanPublish(Publisher p)
		{
			lock (sync) return p.Kind == "p2sys" || loggedIn;
		}

		internal void Post(Publisher p, DataMessage m, bool needReply)
		{
			lock (sync)
			{
				if (p.Kind == "p2sys")
				{
					if (m.MsgId == 1) Login(p.Conn, (string)m.Get("loginstr"));
					else if (m.MsgId == 2 && loggedIn)
					{
						loggedIn = false;
						SendSys(Result.ConnectionDisconnected);
					}
					return;
				}

				uint replyId;
				Dictionary<string, object> reply;
				switch (m.MsgName)
				{
					case "FutAddOrder": reply = AddOrder(m, out replyId); break;
					case "FutDelOrder": reply = DelOrder(m, out replyId); break;
					default:
						replyId = 100;
						reply = Reply(1, "Неизвестное сообщение " + m.MsgName);
						break;
				}
				if (!needReply) return;
				var desc = p.Scheme.Find(replyId);
				if (desc == null) return;
				foreach (var l in replyListeners)
					if (l.Publisher == p)
					{
						object v;
						var dm = new DataMessage(desc, n => reply.TryGetValue(n, out v) ? v : null);
						dm.UserId = m.UserId;
						l.Post(dm);
					}
			}
		}

		/// <summary>The result goes to the connection that sent the login; a failed one leaves the router's state.</summary>
		void Login(Connection c, string loginstr)
		{
			string user = null, pass = null;
			foreach (var part in (loginstr ?? "").Split(';'))
			{
				int e = part.IndexOf('=');
				if (e < 0) continue;
				var v = part.Substring(e + 1);
				switch (part.Substring(0, e).Trim().ToUpperInvariant())
				{
					case "USERNAME": user = v; break;
					case "PASSWORD": pass = v; break;
				}
			}
			string known;
			var ok = user != null && users.TryGetValue(user, out known) && known == pass;
			if (ok) loggedIn = true;
			foreach (var l in sysListeners)
				if (l.Conn == c) l.Post(ResultMessage(ok ? Result.ConnectionConnected : Result.LoginFailed));
		}

		static DataMessage ResultMessage(Result id)
		{
			return new DataMessage(new MessageDesc(id.ToString(), (uint)id, new FieldDesc[0]), n => null);
		}

		void SendSys(Result id)
		{
			foreach (var l in sysListeners) l.Post(ResultMessage(id));
		}

		#endregion

		#region Streams

		Stream GetStream(string name)
		{
			Stream s;
			if (!streams.TryGetValue(name, out s)) streams.Add(name, s = new Stream());
			return s;
		}

		long Put(string stream, string table, Dictionary<string, object> values)
		{
			var s = GetStream(stream);
			var r = new Row { Table = table, Id = ++s.LastId, Rev = ++s.Rev, Values = values };
			s.Rows.Add(r.Id, r);
			Send(s, r);
			if (stream == dealsStream && table == "deal") Match(r);
			return r.Id;
		}

		/// <summary>One row as a transaction to every listener whose scheme has its table.</summary>
		static void Send(Stream s, Row r)
		{
			foreach (var l in s.Listeners)
			{
				var desc = l.Scheme.Find(r.Table);
				if (desc == null) continue;
				l.Post(new StreamDataMessage(desc, r.Get));
				l.Post(new Message(MessageType.MSG_TN_COMMIT));
			}
		}

		Row Find(string stream, string table, string field, object value)
		{
			foreach (var r in GetStream(stream).Rows.Values)
				if (r.Table == table && Equals(Convert.ToString(r.Get(field), CultureInfo.InvariantCulture),
					Convert.ToString(value, CultureInfo.InvariantCulture)))
					return r;
			return null;
		}

		#endregion

		#region Exchange

		static Dictionary<string, object> Reply(int code, string message)
		{
			return new Dictionary<string, object> { { "code", code }, { "message", message } };
		}

		static int Int(object v) { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }

		Dictionary<string, object> AddOrder(DataMessage m, out uint replyId)
		{
			replyId = 101;
			var isin = Convert.ToString(m.Get("isin"), CultureInfo.InvariantCulture);
			var client = Convert.ToString(m.Get("broker_code")) + Convert.ToString(m.Get("client_code"));
			var inst = Find(infoStream, "fut_instruments", "isin", isin);
			if (inst == null) return Reply(1, "Инструмент не найден: " + isin);
			if (Find(infoStream, "investr", "client_code", client) == null)
				return Reply(2, "Клиент не найден: " + client);
			var o = new Order {
				IsinId = Int(inst.Get("isin_id")), Dir = Int(m.Get("dir")), Rest = Int(m.Get("amount")),
				ExtId = Int(m.Get("ext_id")), Client = client, Comment = Convert.ToString(m.Get("comment")) };
			if (o.Dir != 1 && o.Dir != 2 || o.Rest <= 0 ||
				!double.TryParse(Convert.ToString(m.Get("price"), CultureInfo.InvariantCulture),
					NumberStyles.Float, CultureInfo.InvariantCulture, out o.Price) || o.Price <= 0)
				return Reply(3, "Неверные параметры заявки");
			o.Id = ++lastOrderId;
			orders.Add(o);
			OrderLog(o, 1, o.Rest, 0);
			var r = Reply(0, "");
			r["order_id"] = o.Id;
			return r;
		}

		Dictionary<string, object> DelOrder(DataMessage m, out uint replyId)
		{
			replyId = 102;
			var id = Convert.ToInt64(m.Get("order_id"));
			var o = orders.Find(x => x.Id == id);
			if (o == null) return Reply(14, "Заявка не найдена: " + id);
			orders.Remove(o);
			var rest = o.Rest;
			o.Rest = 0;
			OrderLog(o, 0, rest, 0);
			var r = Reply(0, "");
			r["amount"] = rest;
			return r;
		}

		/// <summary>A fed deal fills the resting orders of its instrument it crosses, oldest first.</summary>
		void Match(Row deal)
		{
			var isinId = Int(deal.Get("isin_id"));
			var price = Convert.ToDouble(deal.Get("price"), CultureInfo.InvariantCulture);
			var left = Int(deal.Get("amount"));
			lastDealId = Math.Max(lastDealId, Convert.ToInt64(deal.Get("id_deal")));
			foreach (var o in orders.ToArray())
			{
				if (left == 0) break;
				if (o.IsinId != isinId || (o.Dir == 1 ? o.Price < price : o.Price > price)) continue;
				var fill = Math.Min(o.Rest, left);
				left -= fill;
				o.Rest -= fill;
				if (o.Rest == 0) orders.Remove(o);
				OrderLog(o, 2, fill, ++lastDealId);
			}
		}

		/// <summary>A row of the own orders log: 0 cancel, 1 add, 2 deal.</summary>
		void OrderLog(Order o, int action, int amount, long dealId)
		{
			Put(tradeStream, "orders_log", new Dictionary<string, object> {
				{ "id_ord", o.Id }, { "moment", DateTime.Now }, { "action", action }, { "isin_id", o.IsinId },
				{ "dir", o.Dir }, { "price", o.Price }, { "amount", amount }, { "amount_rest", o.Rest },
				{ "client_code", o.Client }, { "comment", o.Comment }, { "ext_id", o.ExtId },
				{ "id_deal", dealId }, { "deal_price", dealId != 0 ? o.Price : 0 } });
		}

		#endregion
	}
}
