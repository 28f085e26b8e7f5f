// Stand-in for the agent that runs inside a QUIK terminal: the host side that qsc.Quik reaches through
// named shared memory, mutexes and events. Written from what the connector's own code reads and writes
// (AgentManager, DataChannel, StmChannel, RingChannel, TnChannel, QuotesProvider, DealReader,
// AuxInfoProvider, Securities, Accounts, History, Trader). It keeps what a test feeds it (instruments,
// accounts, books, deals, aux info) and the orders it accepted, and computes every reply from them.
// Named objects work only inside one process under Mono, so it runs in the test's process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace QuikAgent
{
	/// <summary>An order (or stop order) the agent accepted, as the agent keeps it.</summary>
	public sealed class Order
	{
		public int TransactionId;
		public long Id;
		public string Account, ClientCode, Ticker, AuxCode;
		public bool Buy;
		public double Price;
		public int Quantity, Rest, Filled;
		public bool Cancelled;
		// Stop orders: the stop price and, once triggered, the id of the order it turned into.
		public bool IsStop;
		public double StopPrice;
		public long OrderId;

		internal bool Active { get { return !Cancelled && (IsStop ? OrderId == 0 : Rest > 0); } }
	}

	/// <summary>The agent side of one terminal folder: the info block, the command channel and
	/// the streams and transfers it opens on request.</summary>
	public sealed class Agent : IDisposable
	{
		/// <summary>Version of the exchange protocol this agent speaks (the connector requires 7).</summary>
		public const int ProtocolVersion = 7;

		// Command channel requests and replies
		private const int REQUEST_LISTENQUOTES = 16;
		private const int REQUEST_LISTENDEALS = 32;
		private const int REQUEST_SUBSCRIBEDEALS = 33;
		private const int REQUEST_UNSUBSCRIBEDEALS = 34;
		private const int REQUEST_LISTENAUXINFO = 48;
		private const int REQUEST_TRADER = 128;
		private const int REQUEST_ACCOUNTS = 257;
		private const int REQUEST_SECURITIES = 258;
		private const int REQUEST_HISTORY = 259;
		private const int REPLY_SUCCESS = 0x101_00;
		private const int REPLY_ERROR = 0x101_01;

		// Trader's out memory
		private const int TRADER_SENDORDER = 0x10;
		private const int TRADER_KILLORDER = 0x20;
		private const int TRADER_SENDSTOPORDER = 0x30;
		private const int TRADER_KILLSTOPORDER = 0x40;
		private const int TRADER_ERROR = 0x10000;
		private const int TRADER_OK = 0x10100;
		private const int TRADER_TID = 0x10110;

		// Trader's ring items (the connector's TraderReplyType)
		private const int ORDER_ACCEPTED = 1;
		private const int ORDER_REJECTED = 2;
		private const int ORDER_UPDATE = 3;
		private const int OWN_TRADE = 4;
		private const int STOP_ORDER_UPDATE = 5;

		// Sizes: fixed string slots, ring items, sections
		private const int TICKER_SLOT = 28, ACCOUNT_SLOT = 20, ERROR_SLOT = 240, REASON_SLOT = 136;
		private const int DEAL_ITEM = 2 * (4 + TICKER_SLOT) + 10 * 4 + 8 + 8;
		private const int AUX_ITEM = 64;
		private const int TRADER_ITEM = 252;
		private const int RING_ITEMS = 256;
		private const int BOOK_DEPTH = 50;
		private const int BOOK_SIZE = 2 * (4 + BOOK_DEPTH * 12);
		private const int CMD_SIZE = 4096, OUT_SIZE = 1024, TRANSFER_SIZE = 4096;
		private const int transferTimeout = 25000;

		internal static readonly Encoding Win1251 = Encoding.GetEncoding(1251);

		private readonly object sync = new object();
		private readonly string names;
		private readonly Version quikVersion;
		private readonly Thread thread;
		private readonly ManualResetEvent ready = new ManualResetEvent(false);
		private volatile bool stopping;
		private Exception startError;
		private int objectCount;

		private Mutex infoMutex, cmdMutex;
		private MemoryMappedFile infoMem, cmdMem;
		private MemoryMappedViewAccessor cmdView;
		private EventWaitHandle cmdRequest, cmdReply;

		private readonly List<Channel> channels = new List<Channel>();
		private readonly List<string[]> securities = new List<string[]>();
		private readonly List<double> steps = new List<double>();
		private readonly List<string[]> accounts = new List<string[]>();
		private readonly List<byte[]> deals = new List<byte[]>();
		private readonly Dictionary<string, SortedDictionary<double, int>> books =
			new Dictionary<string, SortedDictionary<double, int>>();
		private readonly List<Order> orders = new List<Order>();
		private int lastTid;
		private long lastDealId, lastOrderId, lastStopId, lastTradeId;

		/// <summary>Starts the agent of the terminal in quikFolder: its info block is found under
		/// the folder's name, as the connector builds it.</summary>
		public Agent(string quikFolder, Version quikVersion)
		{
			names = "TaldaNixAgent$" + quikFolder.Replace('\\', ':');
			this.quikVersion = quikVersion;
			// The info mutex stays owned by the agent's thread while the agent works.
			thread = new Thread(Run) { IsBackground = true, Name = "QuikAgent" };
			thread.Start();
			ready.WaitOne();
			if (startError != null)
				throw startError;
		}

		private static string Key(string ticker, string auxCode)
		{
			return ticker + "\n" + auxCode;
		}

		private string NewName(string what)
		{
			return names + "$" + Interlocked.Increment(ref objectCount) + "$" + what;
		}

		#region What a test feeds

		public void AddSecurity(string ticker, string auxCode, string name, string group, double step)
		{
			lock (sync) {
				securities.Add(new[] { ticker, auxCode, name, group });
				steps.Add(step);
			}
		}

		public void AddAccount(string firmId, string account, string kinds)
		{
			lock (sync)
				accounts.Add(new[] { firmId, account, kinds });
		}

		/// <summary>Replaces the book of a security: a positive volume is an offer (ask), a negative
		/// one a bid. Every quotes stream of the security gets the new book.</summary>
		public void SetBook(string ticker, string auxCode, params (double Price, int Volume)[] levels)
		{
			lock (sync) {
				var book = new SortedDictionary<double, int>();
				foreach (var l in levels)
					if (l.Volume != 0)
						book[l.Price] = l.Volume;
				books[Key(ticker, auxCode)] = book;
				foreach (var ch in channels)
					if (ch.Request == REQUEST_LISTENQUOTES && ch.Ticker == ticker && ch.AuxCode == auxCode)
						ch.WriteBook(book);
			}
		}

		/// <summary>A deal in the all-trades table: it goes to the deals streams subscribed to its
		/// security, fills resting orders its price crosses and triggers stop orders it reaches.
		/// Returns the deal's id.</summary>
		public long AddDeal(string ticker, string auxCode, DateTime time, double price, int quantity,
			int flags, int oi)
		{
			lock (sync) {
				long id = ++lastDealId;
				var item = new Rec().Slot(ticker, TICKER_SLOT).Slot(auxCode, TICKER_SLOT).Time(time)
					.Long(id).Dbl(price).Int(quantity).Int(flags).Int(oi).Bytes();
				deals.Add(item);
				string key = Key(ticker, auxCode);
				foreach (var ch in channels)
					if (ch.Request == REQUEST_LISTENDEALS && ch.Subscribed.Contains(key))
						ch.Push(item);
				Fill(ticker, auxCode, time, price, quantity);
				Trigger(ticker, auxCode, price);
				return id;
			}
		}

		public void SetAuxInfo(string ticker, string auxCode, DateTime time, double price,
			int askTotal, int bidTotal, int oi, double hiLimit, double loLimit)
		{
			lock (sync) {
				var item = new Rec().Time(time).Dbl(price).Int(askTotal).Int(bidTotal).Int(oi)
					.Dbl(hiLimit).Dbl(loLimit).Bytes();
				foreach (var ch in channels)
					if (ch.Request == REQUEST_LISTENAUXINFO && ch.Ticker == ticker && ch.AuxCode == auxCode)
						ch.Push(item);
			}
		}

		/// <summary>The orders and stop orders accepted so far.</summary>
		public Order[] Orders
		{
			get { lock (sync) return orders.ToArray(); }
		}

		#endregion What a test feeds

		#region Command channel

		private void Run()
		{
			try {
				infoMutex = new Mutex(true, names);
				infoMem = MemoryMappedFile.CreateOrOpen(names + "$mem", 1024);
				string cmdMutexName = NewName("cmd"), cmdMemName = NewName("cmdmem");
				string rqst = NewName("rqst"), rply = NewName("rply");
				cmdMutex = new Mutex(false, cmdMutexName);
				cmdMem = MemoryMappedFile.CreateOrOpen(cmdMemName, CMD_SIZE);
				cmdView = cmdMem.CreateViewAccessor();
				cmdRequest = new EventWaitHandle(false, EventResetMode.AutoReset, rqst);
				cmdReply = new EventWaitHandle(false, EventResetMode.AutoReset, rply);
				int num = (quikVersion.Major & 0xff) << 24 | (quikVersion.Minor & 0xff) << 16
					| (Math.Max(quikVersion.Build, 0) & 0xff) << 8;
				using (var view = infoMem.CreateViewAccessor())
					Write(view, 0, new Rec().Int(ProtocolVersion).Str(cmdMutexName).Str(cmdMemName)
						.Int(CMD_SIZE).Str(rqst).Str(rply).Int(num).Bytes());
			} catch (Exception ex) {
				startError = ex;
				ready.Set();
				return;
			}
			ready.Set();

			while (!stopping) {
				if (cmdRequest.WaitOne(50))
					Serve();
				DropGone();
			}
			infoMutex.ReleaseMutex();
		}

		private void Serve()
		{
			var c = new Cursor(cmdView, 0);
			int request = c.Int32();
			byte[] reply;
			try {
				lock (sync)
					reply = Handle(request, c);
			} catch (Exception ex) {
				reply = new Rec().Int(REPLY_ERROR).Str(ex.Message).Bytes();
			}
			Write(cmdView, 0, reply);
			cmdReply.Set();
		}

		private byte[] Handle(int request, Cursor c)
		{
			Channel ch;
			switch (request) {
				case REQUEST_LISTENQUOTES:
					ch = Open(request, c, 0, BOOK_SIZE);
					ch.Ticker = c.Str();
					ch.AuxCode = c.Str();
					SortedDictionary<double, int> book;
					if (books.TryGetValue(Key(ch.Ticker, ch.AuxCode), out book))
						ch.WriteBook(book);
					return ch.Reply().Bytes();
				case REQUEST_LISTENDEALS:
					return Open(request, c, DEAL_ITEM, RING_ITEMS).Reply().Bytes();
				case REQUEST_LISTENAUXINFO:
					ch = Open(request, c, AUX_ITEM, RING_ITEMS);
					ch.Ticker = c.Str();
					ch.AuxCode = c.Str();
					return ch.Reply().Bytes();
				case REQUEST_SUBSCRIBEDEALS:
				case REQUEST_UNSUBSCRIBEDEALS: {
					string key = Key(c.Str(), c.Str());
					string ping = c.Str();
					ch = channels.Find(x => x.Request == REQUEST_LISTENDEALS && x.PingName == ping);
					if (ch == null)
						throw new InvalidOperationException("Поток сделок не найден: " + ping);
					if (request == REQUEST_SUBSCRIBEDEALS)
						ch.Subscribed.Add(key);
					else
						ch.Subscribed.Remove(key);
					return new Rec().Int(REPLY_SUCCESS).Bytes();
				}
				case REQUEST_TRADER:
					ch = Open(request, c, TRADER_ITEM, RING_ITEMS);
					var tr = new TraderOut(this, ch);
					return ch.Reply().Str(tr.MemName).Str(tr.RqstName).Str(tr.RplyName).Bytes();
				case REQUEST_ACCOUNTS:
					return StartTransfer(accounts.ConvertAll(
						a => new Rec().Str(a[0]).Str(a[1]).Str(a[2]).Bytes()));
				case REQUEST_SECURITIES: {
					var list = new List<byte[]>();
					for (int i = 0; i < securities.Count; i++) {
						string[] s = securities[i];
						list.Add(new Rec().Str(s[0]).Str(s[2]).Str(s[1]).Str(s[3]).Dbl(steps[i]).Bytes());
					}
					return StartTransfer(list);
				}
				case REQUEST_HISTORY:
					return StartTransfer(new List<byte[]>(deals));
				default:
					throw new NotSupportedException("Неизвестный запрос: " + request);
			}
		}

		private Channel Open(int request, Cursor c, int itemSize, int size)
		{
			var ch = new Channel(this, request, c.Str(), c.Str(), itemSize, size);
			channels.Add(ch);
			return ch;
		}

		/// <summary>A stream whose connector side released its ping mutex is gone.</summary>
		private void DropGone()
		{
			lock (sync)
				for (int i = channels.Count - 1; i >= 0; i--)
					if (channels[i].IsGone()) {
						channels[i].Dispose();
						channels.RemoveAt(i);
					}
		}

		#endregion Command channel

		#region Transfers (accounts, securities, deal history)

		private byte[] StartTransfer(List<byte[]> records)
		{
			string memName = NewName("tn"), rqst = NewName("tnrqst"), rply = NewName("tnrply");
			var mmf = MemoryMappedFile.CreateOrOpen(memName, TRANSFER_SIZE);
			var view = mmf.CreateViewAccessor();
			var rq = new EventWaitHandle(false, EventResetMode.AutoReset, rqst);
			var rp = new EventWaitHandle(false, EventResetMode.AutoReset, rply);
			view.Write(0, records.Count);
			rp.Set();
			var t = new Thread(() => {
				// Each request gets the next batch that fits, a count of 0 ends the transfer.
				int next = 0;
				while (!stopping && rq.WaitOne(transferTimeout)) {
					int off = 4, n = 0;
					while (next < records.Count && off + records[next].Length <= TRANSFER_SIZE) {
						Write(view, off, records[next]);
						off += records[next++].Length;
						n++;
					}
					view.Write(0, n);
					rp.Set();
					if (n == 0)
						break;
				}
				view.Dispose();
				mmf.Dispose();
				rq.Dispose();
				rp.Dispose();
			}) { IsBackground = true, Name = "QuikAgent transfer" };
			t.Start();
			return new Rec().Int(REPLY_SUCCESS).Str(memName).Str(rqst).Str(rply).Bytes();
		}

		#endregion Transfers

		#region Trading

		/// <summary>One request from a trader's out memory; runs under the lock together with the
		/// ring items it causes, so they follow the reply in order.</summary>
		private void Trade(Channel ch, Cursor c)
		{
			int cmd = c.Int32();
			switch (cmd) {
				case TRADER_SENDORDER:
				case TRADER_SENDSTOPORDER: {
					var o = new Order {
						Account = c.Str(), ClientCode = c.Str(), Ticker = c.Str(), AuxCode = c.Str(),
						IsStop = cmd == TRADER_SENDSTOPORDER
					};
					o.Buy = c.Str() == "B";
					if (o.IsStop)
						o.StopPrice = ParsePrice(c.Str());
					o.Price = ParsePrice(c.Str());
					o.Quantity = o.Rest = c.Int32();
					if (o.Quantity <= 0)
						throw new ArgumentException("Неверное количество: " + o.Quantity);
					o.TransactionId = ++lastTid;
					Reply(ch, new Rec().Int(TRADER_TID).Int(o.TransactionId).Bytes());
					string why = Check(o);
					if (why != null)
						ch.Push(new Rec().Int(ORDER_REJECTED).Int(o.TransactionId).Slot(why, ERROR_SLOT).Bytes());
					else {
						orders.Add(o);
						if (o.IsStop) {
							o.Id = ++lastStopId;
							Broadcast(StopUpdate(o));
						} else {
							o.Id = ++lastOrderId;
							ch.Push(new Rec().Int(ORDER_ACCEPTED).Int(o.TransactionId).Long(o.Id).Bytes());
							Broadcast(Update(o, ""));
						}
					}
					return;
				}
				case TRADER_KILLORDER:
				case TRADER_KILLSTOPORDER: {
					string ticker = c.Str(), auxCode = c.Str();
					long id = c.Int64();
					bool stop = cmd == TRADER_KILLSTOPORDER;
					var o = orders.Find(x => x.IsStop == stop && x.Id == id && x.Ticker == ticker && x.AuxCode == auxCode);
					if (o == null || !o.Active)
						throw new InvalidOperationException(
							(stop ? "Стоп-заявка " : "Заявка ") + id + " не найдена или не активна");
					o.Cancelled = true;
					Reply(ch, new Rec().Int(TRADER_OK).Bytes());
					Broadcast(stop ? StopUpdate(o) : Update(o, "Снята"));
					return;
				}
				default:
					throw new NotSupportedException("Неизвестная команда трейдера: " + cmd);
			}
		}

		private void Reply(Channel ch, byte[] reply)
		{
			Write(ch.Out.View, 0, reply);
			ch.Out.Reply.Set();
		}

		private static double ParsePrice(string text)
		{
			double price;
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out price))
				throw new FormatException("Неверная цена: " + text);
			return price;
		}

		private string Check(Order o)
		{
			if (!securities.Exists(s => s[0] == o.Ticker && s[1] == o.AuxCode))
				return "Неизвестный инструмент " + o.Ticker + " " + o.AuxCode;
			if (!accounts.Exists(a => a[1] == o.Account))
				return "Неизвестный торговый счет " + o.Account;
			return null;
		}

		private static int Signed(Order o, int quantity)
		{
			return o.Buy ? quantity : -quantity;
		}

		private static Rec Own(int code, Order o)
		{
			return new Rec().Int(code).Slot(o.Ticker, TICKER_SLOT).Slot(o.AuxCode, TICKER_SLOT)
				.Slot(o.Account, ACCOUNT_SLOT);
		}

		private static byte[] Update(Order o, string reason)
		{
			return Own(ORDER_UPDATE, o).Int(o.TransactionId).Long(o.Id)
				.Int(o.Cancelled ? 0 : Signed(o, o.Rest)).Int(Signed(o, o.Filled))
				.Slot(reason, REASON_SLOT).Bytes();
		}

		private static byte[] StopUpdate(Order o)
		{
			return Own(STOP_ORDER_UPDATE, o).Int(o.TransactionId).Long(o.Id)
				.Int(o.Active ? Signed(o, o.Quantity) : 0).Long(o.OrderId).Bytes();
		}

		private void Broadcast(byte[] item)
		{
			foreach (var ch in channels)
				if (ch.Request == REQUEST_TRADER)
					ch.Push(item);
		}

		/// <summary>A deal at price fills resting orders it crosses, oldest first, up to its
		/// quantity.</summary>
		private void Fill(string ticker, string auxCode, DateTime time, double price, int quantity)
		{
			foreach (var o in orders) {
				if (quantity == 0)
					break;
				if (o.IsStop || !o.Active || o.Ticker != ticker || o.AuxCode != auxCode
						|| (o.Buy ? price > o.Price : price < o.Price))
					continue;
				int n = Math.Min(quantity, o.Rest);
				quantity -= n;
				o.Rest -= n;
				o.Filled += n;
				Broadcast(Update(o, ""));
				Broadcast(Own(OWN_TRADE, o).Long(++lastTradeId).Long(o.Id).Time(time).Dbl(price)
					.Int(Signed(o, n)).Bytes());
			}
		}

		/// <summary>A price reaching a stop order's stop price turns it into an order.</summary>
		private void Trigger(string ticker, string auxCode, double price)
		{
			foreach (var s in orders.ToArray()) {
				if (!s.IsStop || !s.Active || s.Ticker != ticker || s.AuxCode != auxCode
						|| (s.Buy ? price < s.StopPrice : price > s.StopPrice))
					continue;
				var o = new Order {
					TransactionId = s.TransactionId, Id = ++lastOrderId, Account = s.Account,
					ClientCode = s.ClientCode, Ticker = ticker, AuxCode = auxCode, Buy = s.Buy,
					Price = s.Price, Quantity = s.Quantity, Rest = s.Quantity
				};
				orders.Add(o);
				s.OrderId = o.Id;
				Broadcast(StopUpdate(s));
				Broadcast(Update(o, ""));
			}
		}

		#endregion Trading

		private static void Write(MemoryMappedViewAccessor view, int offset, byte[] data)
		{
			view.WriteArray(offset, data, 0, data.Length);
		}

		/// <summary>Stops the agent as a closing terminal does: the connector finds its info mutex
		/// free.</summary>
		public void Dispose()
		{
			if (stopping)
				return;
			stopping = true;
			thread.Join();
			lock (sync) {
				foreach (var ch in channels)
					ch.Dispose();
				channels.Clear();
			}
			cmdView.Dispose();
			cmdMem.Dispose();
			cmdRequest.Dispose();
			cmdReply.Dispose();
			cmdMutex.Dispose();
			infoMem.Dispose();
			infoMutex.Dispose();
		}

		#region Channels

		/// <summary>One stream the connector asked for: its data mutex and section (a book, or a ring
		/// of fixed-size items after an 8-byte header of running total and next index), the
		/// connector's ping mutex and update event.</summary>
		private sealed class Channel : IDisposable
		{
			public readonly int Request;
			public readonly string PingName;
			public string Ticker, AuxCode;
			public readonly HashSet<string> Subscribed = new HashSet<string>();
			public TraderOut Out;
			public volatile bool Closed;

			private readonly Mutex ping, mutex;
			private readonly EventWaitHandle updated;
			private readonly string mutexName, memName;
			private readonly MemoryMappedFile mmf;
			private readonly MemoryMappedViewAccessor view;
			private readonly int itemSize, size;
			private int total, next;

			public Channel(Agent agent, int request, string pingName, string updatedName, int itemSize, int size)
			{
				Request = request;
				PingName = pingName;
				ping = Mutex.OpenExisting(pingName);
				updated = EventWaitHandle.OpenExisting(updatedName);
				this.itemSize = itemSize;
				this.size = size;
				mutexName = agent.NewName("data");
				memName = agent.NewName("datamem");
				mutex = new Mutex(false, mutexName);
				mmf = MemoryMappedFile.CreateOrOpen(memName, itemSize == 0 ? size : 8 + itemSize * size);
				view = mmf.CreateViewAccessor();
			}

			public Rec Reply()
			{
				return new Rec().Int(REPLY_SUCCESS).Str(mutexName).Str(memName).Int(size);
			}

			public bool IsGone()
			{
				try {
					if (!ping.WaitOne(0))
						return false;
				} catch (AbandonedMutexException) {
				}
				ping.ReleaseMutex();
				return true;
			}

			public void Push(byte[] item)
			{
				if (Closed)
					return;
				mutex.WaitOne();
				try {
					Write(view, 8 + next * itemSize, item);
					next = (next + 1) % size;
					view.Write(0, ++total);
					view.Write(4, next);
				} finally {
					mutex.ReleaseMutex();
				}
				updated.Set();
			}

			/// <summary>Offers from offset 0, bids from size/2, each a count and then price/volume
			/// rows, prices descending: the best offer is the last of its block, the best bid the
			/// first of its.</summary>
			public void WriteBook(SortedDictionary<double, int> book)
			{
				var asks = new List<KeyValuePair<double, int>>();
				var bids = new List<KeyValuePair<double, int>>();
				foreach (var l in book)
					(l.Value > 0 ? asks : bids).Add(l);
				asks.Reverse();
				bids.Reverse();
				if (asks.Count > BOOK_DEPTH)
					asks.RemoveRange(0, asks.Count - BOOK_DEPTH);
				if (bids.Count > BOOK_DEPTH)
					bids.RemoveRange(BOOK_DEPTH, bids.Count - BOOK_DEPTH);
				mutex.WaitOne();
				try {
					WriteSide(0, asks);
					WriteSide(size / 2, bids);
				} finally {
					mutex.ReleaseMutex();
				}
				updated.Set();
			}

			private void WriteSide(int offset, List<KeyValuePair<double, int>> side)
			{
				var r = new Rec().Int(side.Count);
				foreach (var l in side)
					r.Dbl(l.Key).Int(Math.Abs(l.Value));
				Write(view, offset, r.Bytes());
			}

			public void Dispose()
			{
				Closed = true;
				view.Dispose();
				mmf.Dispose();
				mutex.Dispose();
				updated.Dispose();
				ping.Dispose();
			}
		}

		/// <summary>A trader's out memory and request/reply events: orders come in one at a time,
		/// each answered in the same memory.</summary>
		private sealed class TraderOut
		{
			public readonly string MemName, RqstName, RplyName;
			public readonly MemoryMappedViewAccessor View;
			public readonly EventWaitHandle Reply;

			public TraderOut(Agent agent, Channel ch)
			{
				MemName = agent.NewName("out");
				RqstName = agent.NewName("outrqst");
				RplyName = agent.NewName("outrply");
				var mmf = MemoryMappedFile.CreateOrOpen(MemName, OUT_SIZE);
				View = mmf.CreateViewAccessor();
				var request = new EventWaitHandle(false, EventResetMode.AutoReset, RqstName);
				Reply = new EventWaitHandle(false, EventResetMode.AutoReset, RplyName);
				ch.Out = this;
				// Ready: the connector waits for this reply before it lets orders through.
				View.Write(0, TRADER_OK);
				Reply.Set();
				var t = new Thread(() => {
					while (!agent.stopping && !ch.Closed) {
						if (!request.WaitOne(50))
							continue;
						lock (agent.sync) {
							var c = new Cursor(View, 0);
							try {
								agent.Trade(ch, c);
							} catch (Exception ex) {
								agent.Reply(ch, new Rec().Int(TRADER_ERROR).Str(ex.Message).Bytes());
							}
						}
					}
					View.Dispose();
					mmf.Dispose();
					request.Dispose();
					Reply.Dispose();
				}) { IsBackground = true, Name = "QuikAgent trader" };
				t.Start();
			}
		}

		#endregion Channels
	}

	/// <summary>Reads the connector's values in order: int32 little-endian, strings as a length and
	/// Windows-1251 bytes.</summary>
	internal sealed class Cursor
	{
		private readonly MemoryMappedViewAccessor view;
		private int offset;

		public Cursor(MemoryMappedViewAccessor view, int offset)
		{
			this.view = view;
			this.offset = offset;
		}

		public int Int32()
		{
			offset += 4;
			return view.ReadInt32(offset - 4);
		}

		public long Int64()
		{
			offset += 8;
			return view.ReadInt64(offset - 8);
		}

		public string Str()
		{
			int len = Int32();
			if (len <= 0)
				return String.Empty;
			var b = new byte[len];
			view.ReadArray(offset, b, 0, len);
			offset += len;
			return Agent.Win1251.GetString(b);
		}
	}

	/// <summary>Builds a record in the layouts the connector reads.</summary>
	internal sealed class Rec
	{
		private readonly MemoryStream ms = new MemoryStream();
		private readonly BinaryWriter w;

		public Rec()
		{
			w = new BinaryWriter(ms);
		}

		public Rec Int(int v) { w.Write(v); return this; }
		public Rec Long(long v) { w.Write(v); return this; }
		public Rec Dbl(double v) { w.Write(v); return this; }

		public Rec Str(string s)
		{
			byte[] b = Agent.Win1251.GetBytes(s ?? String.Empty);
			w.Write(b.Length);
			w.Write(b);
			return this;
		}

		/// <summary>A fixed slot: the length, then max bytes whatever the text's length.</summary>
		public Rec Slot(string s, int max)
		{
			byte[] b = Agent.Win1251.GetBytes(s ?? String.Empty);
			int n = Math.Min(b.Length, max);
			w.Write(n);
			w.Write(b, 0, n);
			w.Write(new byte[max - n]);
			return this;
		}

		public Rec Time(DateTime t)
		{
			return Int(t.Year).Int(t.Month).Int(t.Day).Int(t.Hour).Int(t.Minute).Int(t.Second).Int(t.Millisecond);
		}

		public byte[] Bytes()
		{
			w.Flush();
			return ms.ToArray();
		}
	}
}
