// A stand-in for a Transaq server, reached through the stand-in TXml connector library
// (txmlstub.c beside this file). It answers the commands qsc.Transaq sends from what the test
// fed it: login and password, clients, instruments, order book levels and market trades.
// Every message is computed from that and from the orders it was sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace TXmlStub {
	public sealed class TXmlServer : IDisposable {
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void PostDelegate(byte[] text);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int ServeDelegate(IntPtr post, IntPtr cmd, IntPtr buf, int size);

		private sealed class Session {
			public PostDelegate Post;
			public TXmlServer Server;
			public readonly HashSet<string> Subscriptions = new HashSet<string>();
		}

		private sealed class Instrument {
			public string Board, SecCode, ShortName;
			public int Market;
			public double MinStep, MinPrice, MaxPrice;
			public bool UseCredit;
			public readonly SortedDictionary<double, int> Book = new SortedDictionary<double, int>();
			public readonly List<string> Trades = new List<string>();
		}

		private sealed class Order {
			public int TransactionId;
			public long OrderNo;
			public Instrument Instrument;
			public string Client, BuySell, Status, CondType;
			public double Price, CondValue;
			public int Quantity, Balance;
		}

		private static readonly object sync = new object();
		private static readonly ServeDelegate serve = Serve;
		private static readonly Dictionary<string, TXmlServer> servers = new Dictionary<string, TXmlServer>();
		private static readonly Dictionary<IntPtr, Session> sessions = new Dictionary<IntPtr, Session>();
		private static readonly CultureInfo inv = CultureInfo.InvariantCulture;
		private static int lastTransactionId;
		private static long lastOrderNo, lastTradeNo;

		static TXmlServer() {
			Environment.SetEnvironmentVariable("TXMLSTUB_SERVE",
				Marshal.GetFunctionPointerForDelegate(serve).ToInt64().ToString("x"));
		}

		private readonly string login;
		private string password;
		private readonly List<KeyValuePair<string, string>> clients = new List<KeyValuePair<string, string>>();
		private readonly List<Instrument> instruments = new List<Instrument>();
		private readonly List<Order> orders = new List<Order>();

		/// <summary>A server that accepts this login and password</summary>
		public TXmlServer(string login, string password) {
			this.login = login;
			this.password = password;
			lock (sync) servers.Add(login, this);
		}

		public void Dispose() {
			lock (sync) servers.Remove(login);
		}

		public void AddClient(string id, string type) {
			lock (sync) clients.Add(new KeyValuePair<string, string>(id, type));
		}

		public void AddSecurity(string board, int market, string secCode, string shortName, double minStep,
			bool useCredit, double minPrice, double maxPrice) {
			lock (sync) instruments.Add(new Instrument {
				Board = board, Market = market, SecCode = secCode, ShortName = shortName, MinStep = minStep,
				UseCredit = useCredit, MinPrice = minPrice, MaxPrice = maxPrice
			});
		}

		/// <summary>Sets a level of the book: volume > 0 offered, &lt; 0 bid, 0 removes it</summary>
		public void SetQuote(string board, string secCode, double price, int volume) {
			lock (sync) {
				var i = Find(board, secCode);
				if (volume == 0) i.Book.Remove(price);
				else i.Book[price] = volume;
				Send(i, "quotes", "<quotes>" + Quote(i, price, volume) + "</quotes>");
				Send(i, "quotations", Quotation(i));
			}
		}

		/// <summary>
		/// A market trade: sent to the subscribers, fills the resting orders it crosses and
		/// triggers the stop orders whose price it reaches
		/// </summary>
		public void Trade(string board, string secCode, double price, int quantity, string buySell, DateTime time) {
			lock (sync) {
				var i = Find(board, secCode);
				var t = "<trade><tradeno>" + (++lastTradeNo) + "</tradeno><time>" + Time(time) +
					"</time><board>" + i.Board + "</board><seccode>" + i.SecCode + "</seccode><price>" + Num(price) +
					"</price><quantity>" + quantity + "</quantity><buysell>" + buySell + "</buysell></trade>";
				i.Trades.Add(t);
				Send(i, "alltrades", "<alltrades>" + t + "</alltrades>");
				int rest = quantity;
				foreach (var o in orders.Where(x => x.Instrument == i && x.Status == "active").ToList()) {
					if (rest == 0) break;
					if (o.BuySell == "B" ? price > o.Price : price < o.Price) continue;
					int q = Math.Min(rest, o.Balance);
					rest -= q;
					o.Balance -= q;
					if (o.Balance == 0) o.Status = "matched";
					SendOwn("<trades><trade><tradeno>" + (++lastTradeNo) + "</tradeno><orderno>" + o.OrderNo +
						"</orderno><board>" + i.Board + "</board><seccode>" + i.SecCode + "</seccode><client>" +
						o.Client + "</client><buysell>" + o.BuySell + "</buysell><time>" + Time(time) +
						"</time><price>" + Num(o.Price) + "</price><quantity>" + q + "</quantity></trade></trades>");
					SendOwn(OrderText(o));
				}
				foreach (var o in orders.Where(x => x.Instrument == i && x.Status == "watching").ToList()) {
					if (o.CondType == "LastUp" ? price < o.CondValue : price > o.CondValue) continue;
					o.OrderNo = ++lastOrderNo;
					o.Status = "active";
					SendOwn(OrderText(o));
				}
			}
		}

		private Instrument Find(string board, string secCode) {
			var i = instruments.Find(x => x.Board == board && x.SecCode == secCode);
			if (i == null) throw new ArgumentException("Unknown security " + secCode + " / " + board);
			return i;
		}

		private static string Num(double value) {
			return value.ToString(inv);
		}

		private static string Time(DateTime time) {
			return time.ToString("dd.MM.yyyy HH:mm:ss.fff", inv);
		}

		private static string Quote(Instrument i, double price, int volume) {
			return "<quote><board>" + i.Board + "</board><seccode>" + i.SecCode + "</seccode><price>" + Num(price) +
				"</price>" + (volume < 0 ? "<buy>" + -volume + "</buy>" : "<sell>" + volume + "</sell>") + "</quote>";
		}

		private static string Quotation(Instrument i) {
			return "<quotations><quotation><board>" + i.Board + "</board><seccode>" + i.SecCode +
				"</seccode><biddeptht>" + -i.Book.Values.Where(v => v < 0).Sum() + "</biddeptht><offerdeptht>" +
				i.Book.Values.Where(v => v > 0).Sum() + "</offerdeptht></quotation></quotations>";
		}

		private static string OrderText(Order o) {
			var sb = new StringBuilder("<orders><order transactionid=\"" + o.TransactionId + "\">");
			sb.Append("<orderno>" + o.OrderNo + "</orderno><board>" + o.Instrument.Board + "</board><seccode>" +
				o.Instrument.SecCode + "</seccode><client>" + o.Client + "</client><status>" + o.Status +
				"</status><buysell>" + o.BuySell + "</buysell><time>" + Time(DateTime.Now) + "</time><price>" +
				Num(o.Price) + "</price><quantity>" + o.Quantity + "</quantity><balance>" + o.Balance + "</balance>");
			if (o.CondType != null)
				sb.Append("<condition>" + o.CondType + "</condition><conditionvalue>" + Num(o.CondValue) +
					"</conditionvalue>");
			return sb.Append("</order></orders>").ToString();
		}

		/// <summary>To the sessions subscribed to this entity of the instrument</summary>
		private void Send(Instrument i, string entity, string text) {
			foreach (var s in sessions.Values)
				if (s.Server == this && s.Subscriptions.Contains(entity + "/" + i.Board + "/" + i.SecCode))
					Post(s, text);
		}

		/// <summary>Own orders and trades go to every session of this login</summary>
		private void SendOwn(string text) {
			foreach (var s in sessions.Values)
				if (s.Server == this) Post(s, text);
		}

		private static void Post(Session s, string text) {
			var data = new byte[Encoding.UTF8.GetByteCount(text) + 1];
			Encoding.UTF8.GetBytes(text, 0, text.Length, data, 0);
			s.Post(data);
		}

		private static int Serve(IntPtr post, IntPtr cmd, IntPtr buf, int size) {
			lock (sync) {
				if (cmd == IntPtr.Zero) {
					// the library is being uninitialized
					sessions.Remove(post);
					return -1;
				}
				Session s;
				if (!sessions.TryGetValue(post, out s)) {
					s = new Session { Post = (PostDelegate)Marshal.GetDelegateForFunctionPointer(post, typeof(PostDelegate)) };
					sessions.Add(post, s);
				}
				int length = 0;
				while (Marshal.ReadByte(cmd, length) != 0) length++;
				var data = new byte[length];
				Marshal.Copy(cmd, data, 0, length);
				string reply;
				try {
					reply = Execute(s, XElement.Parse(Encoding.UTF8.GetString(data)));
				}
				catch (Exception e) {
					reply = "<result success=\"false\"><message>" + SecurityElement.Escape(e.Message) + "</message></result>";
				}
				var bytes = Encoding.UTF8.GetBytes(reply);
				length = Math.Min(bytes.Length, size);
				Marshal.Copy(bytes, 0, buf, length);
				return length;
			}
		}

		private const string ok = "<result success=\"true\"/>";

		private static string Execute(Session s, XElement c) {
			var id = (string)c.Attribute("id");
			if (id == "connect") {
				TXmlServer server;
				if (!servers.TryGetValue((string)c.Element("login"), out server) || server.password != (string)c.Element("password")) {
					Post(s, "<server_status connected=\"error\">Неверный идентификатор, пароль</server_status>");
					return ok;
				}
				s.Server = server;
				server.Connected(s);
				return ok;
			}
			if (s.Server == null) throw new InvalidOperationException("Нет подключения к серверу");
			return s.Server.Execute(s, id, c);
		}

		private void Connected(Session s) {
			Post(s, "<server_status connected=\"true\"/>");
			Post(s, "<boards>" + string.Concat(instruments.GroupBy(i => i.Board).Select(g => "<board id=\"" + g.Key +
				"\"><name>" + g.Key + "</name><market>" + g.First().Market + "</market></board>")) + "</boards>");
			foreach (var c in clients)
				Post(s, "<client id=\"" + c.Key + "\" remove=\"false\"><type>" + c.Value + "</type></client>");
			// The connector takes the first positions as the server being ready and reads nothing in them.
			Post(s, "<positions/>");
		}

		private string Execute(Session s, string id, XElement c) {
			switch (id) {
			case "disconnect":
				s.Server = null;
				s.Subscriptions.Clear();
				Post(s, "<server_status connected=\"false\"/>");
				return ok;
			case "get_securities":
				// Each security carries only seccode, board, shortname, minstep and the usecredit
				// flag here; a Transaq server also sends fields such as secid, market, decimals
				// and lotsize.
				Post(s, "<securities>" + string.Concat(instruments.Select(i => "<security><seccode>" + i.SecCode +
					"</seccode><board>" + i.Board + "</board><shortname>" + SecurityElement.Escape(i.ShortName) +
					"</shortname><minstep>" + Num(i.MinStep) + "</minstep><opmask usecredit=\"" +
					(i.UseCredit ? "yes" : "no") + "\"/></security>")) + "</securities>");
				return ok;
			case "get_securities_info": {
				var sec = c.Element("security");
				var i = instruments.Find(x => x.Market == (int)sec.Element("market") && x.SecCode == (string)sec.Element("seccode"));
				if (i == null) throw new ArgumentException("Инструмент не найден");
				Post(s, "<sec_info><market>" + i.Market + "</market><seccode>" + i.SecCode + "</seccode><minprice>" +
					Num(i.MinPrice) + "</minprice><maxprice>" + Num(i.MaxPrice) + "</maxprice></sec_info>");
				return ok;
			}
			case "subscribe":
			case "unsubscribe":
				foreach (var e in c.Elements())
					foreach (var sec in e.Elements("security")) {
						var i = Find((string)sec.Element("board"), (string)sec.Element("seccode"));
						string key = e.Name.LocalName + "/" + i.Board + "/" + i.SecCode;
						if (id == "unsubscribe") {
							s.Subscriptions.Remove(key);
							continue;
						}
						s.Subscriptions.Add(key);
						if (e.Name == "quotes" && i.Book.Count > 0)
							Post(s, "<quotes>" + string.Concat(i.Book.Select(l => Quote(i, l.Key, l.Value))) + "</quotes>");
						else if (e.Name == "quotations")
							Post(s, Quotation(i));
						else if (e.Name == "alltrades" && i.Trades.Count > 0)
							Post(s, "<alltrades>" + string.Concat(i.Trades) + "</alltrades>");
					}
				return ok;
			case "neworder":
			case "newcondorder": {
				var sec = c.Element("security");
				var o = new Order {
					Instrument = Find((string)sec.Element("board"), (string)sec.Element("seccode")),
					Client = (string)c.Element("client"),
					BuySell = (string)c.Element("buysell"),
					Price = double.Parse((string)c.Element("price"), inv),
					Quantity = (int)c.Element("quantity")
				};
				if (!clients.Exists(x => x.Key == o.Client)) throw new ArgumentException("Неверный код клиента " + o.Client);
				if (o.Quantity <= 0) throw new ArgumentException("Неверное количество");
				o.Balance = o.Quantity;
				o.TransactionId = ++lastTransactionId;
				if (id == "neworder") {
					o.OrderNo = ++lastOrderNo;
					o.Status = "active";
				}
				else {
					o.CondType = (string)c.Element("cond_type");
					o.CondValue = double.Parse((string)c.Element("cond_value"), inv);
					o.Status = "watching";
				}
				orders.Add(o);
				SendOwn(OrderText(o));
				return "<result success=\"true\" transactionid=\"" + o.TransactionId + "\"/>";
			}
			case "cancelorder": {
				int tid = (int)c.Element("transactionid");
				var o = orders.Find(x => x.TransactionId == tid && (x.Status == "active" || x.Status == "watching"));
				if (o == null) throw new ArgumentException("Заявка " + tid + " не найдена");
				o.Status = o.Status == "watching" ? "disabled" : "cancelled";
				SendOwn(OrderText(o));
				return ok;
			}
			default:
				throw new NotSupportedException("Команда " + id + " не поддерживается");
			}
		}
	}
}
