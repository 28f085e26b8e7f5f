using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using TaldaNix.Connector;
using TaldaNix.Context;
using TaldaNix.Data;
using TaldaNix.Licensing;
using TaldaNix.Lists;
using TaldaNix.RiskMan;
using TaldaNix.Trading.Internals;
using TaldaNix.Trading.Trader;

namespace TaldaNix.Trading
{
	/// <summary>
	/// Торговое ядро окна. Действия операций становятся транзакциями в очереди и выполняются по
	/// порядку: заявки уходят через трейдер от TraderProvider и дальше не держат очередь, а пауза,
	/// ожидание и "снять и ждать" держат ее, пока не выполнятся. Ответы трейдера ведут заявки
	/// (OrderList окна), исполненный объем (FilledBalance, "по заявкам") и позицию (Position, "по
	/// сделкам"); изменения позиции переставляют авто-заявки.
	/// Очередь, ответы и позиция меняются только под блокировкой tlist; ответы, пришедшие во время
	/// обработки очереди (в том числе изнутри вызова трейдера), копятся и разбираются после нее.
	/// </summary>
	internal sealed class TradeManager : IDisposable
	{
		private readonly WindowContext wc;
		private readonly TwoWayNode<Transaction>.List tlist = new TwoWayNode<Transaction>.List();
		private readonly AutoOrders autoOrders;
		private readonly Queue<TraderReply> replies = new Queue<TraderReply>();
		/// <summary>Транзакции, по заявкам которых снятие уже отправлено.</summary>
		private readonly HashSet<Transaction> killSent = new HashSet<Transaction>();

		/// <summary>
		/// Номера локальных стоп-заявок отрицательны, так что OrderMark отличает их от внешних.
		/// </summary>
		private static long lastLocalId;

		private ITrader trader;
		private bool busy;
		private bool again;
		private bool disposed;
		private int posQuantity;
		private int filledBalance;
		private volatile bool queueUpdated = true;
		private volatile bool filledBalanceUpdated = true;

		public WindowContext Context { get { return wc; } }
		public TraderProvider TraderProvider { get; private set; }
		public Position Position { get; private set; }

		/// <summary>Рабочий объем изменен действием; может вызываться не из потока UI.</summary>
		public event Action WorkSizeChanged;

		/// <summary>Цена позиции, по настройке окна - с учетом частичных закрытий или без.</summary>
		public double AvgPosPrice
		{
			get { return wc.Settings.ReducePosPrice ? Position.ReducedPrice : Position.GeneralPrice; }
		}

		public int QueueLength { get { return tlist.Count; } }

		/// <summary>Чтение сбрасывает признак, как Status.Updated.</summary>
		public bool QueueUpdated
		{
			get
			{
				if (!queueUpdated)
					return false;
				queueUpdated = false;
				return true;
			}
		}

		/// <summary>Позиция "по заявкам": сумма исполненного по ответам трейдера.</summary>
		public int FilledBalance { get { return filledBalance; } }

		public bool FilledBalanceUpdated
		{
			get
			{
				if (!filledBalanceUpdated)
					return false;
				filledBalanceUpdated = false;
				return true;
			}
		}

		public TradeManager(WindowContext wc)
		{
			this.wc = wc;
			Position = new Position();
			// Registered before TraderProvider's handler, so a security change clears the old
			// position before the new trader comes.
			wc.ContextChanged += ContextChanged;
			TraderProvider = new TraderProvider(wc);
			autoOrders = new AutoOrders(wc, tlist, ProcessTList, this);

			AttachTrader();
			TraderProvider.TraderUpdated += TraderUpdated;
			wc.DataProvider.SpreadHandler += QuotesUpdated;
			RiskManager.RegisterTradeManager(this);
		}

		public void Dispose()
		{
			RiskManager.UnregisterTradeManager(this);
			wc.DataProvider.SpreadHandler -= QuotesUpdated;
			wc.ContextChanged -= ContextChanged;
			TraderProvider.TraderUpdated -= TraderUpdated;
			lock (tlist)
			{
				disposed = true;
				if (trader != null)
					trader.TraderReplyHandler -= ReplyHandler;
				while (tlist.First != null)
					tlist.First.Dispose();
			}
			TraderProvider.Dispose();
		}

		private void AttachTrader()
		{
			trader = TraderProvider.Trader;
			if (trader != null)
				trader.TraderReplyHandler += ReplyHandler;
		}

		/// <summary>
		/// A new trader knows nothing of the old one's orders, so the state is dropped.
		/// </summary>
		private void TraderUpdated()
		{
			lock (tlist)
			{
				if (trader != null)
					trader.TraderReplyHandler -= ReplyHandler;
				AttachTrader();
			}
			DropState();
		}

		private void ContextChanged(WindowContext wc, WindowContextEventArgs e)
		{
			// The old security's position is not carried over; the trade log and the position
			// prices are reset by their own handlers.
			if (e.SecurityChanged)
				lock (tlist)
				{
					Position.Clear();
					filledBalance = 0;
					filledBalanceUpdated = true;
					NotifyPosition();
				}
		}

		private void QuotesUpdated(Quotes quotes)
		{
			lock (tlist)
				if (tlist.Count > 0)
					Run();
		}

		public void WorkSizeUpdated()
		{
			Program.Log.Put(wc.IdText + " Рабочий объем: " + wc.Settings.WorkSize);
		}

		public DateTime GetExchDateTime()
		{
			Deal deal = wc.DataProvider.LastDeal;
			if (deal == Deal.Empty)
				return DateTime.Now;
			return DateTime.UtcNow + (deal.DateTime - deal.Received);
		}

		#region Действия

		public void ExecAction(string descr, OwnAction action, int price)
		{
			lock (tlist)
			{
				Program.Log.Put(wc.IdText + " >>> " + descr + ": " +
					(action.StopType != StopType.None ? action.StopType.ToString() : "") +
					action.Type + " @" + action.Quote + ":" + action.Value + " " +
					action.QtyType + ":" + action.Quantity + " [" + price + "]");

				if (Refused(action))
					return;

				tlist.AddLast(new Transaction(descr, action, price));
				Run();
			}
		}

		/// <summary>
		/// An order is not taken while trading is unavailable (no connection, licence, the risk
		/// manager's lock); that holds for the actions of an operation run by an action too.
		/// </summary>
		private bool Refused(OwnAction action)
		{
			if (!IsOrder(action.Type) || TraderProvider.CanTrade)
				return false;
			Program.Log.Put(wc.IdText + " Исполнение заявок недоступно: " + TraderProvider.TraderName);
			wc.DataProvider.PutMessage(MessageType.Warning,
				"Исполнение заявок недоступно (" + TraderProvider.TraderName + ")");
			return true;
		}

		/// <summary>
		/// Orders are moved to the price: a local stop just changes its price, any other order is
		/// cancelled and its rest placed again there.
		/// </summary>
		public void MoveOrders(int price, ReadOnlyCollection<OwnOrder> orders)
		{
			if (orders == null)
				return;
			lock (tlist)
			{
				foreach (OwnOrder o in orders)
				{
					Transaction t = o.Transaction;
					if (t == null || t.Owner != tlist || t.State != Transaction.States.Passive)
						continue;

					if (t.OId < 0)
					{
						PutOrder(t, OwnOrderType.Delete, 0);
						t.Price = price;
						PutOrder(t, OwnOrderType.Stop, t.Volume);
					}
					else
					{
						int rest = Math.Abs(t.Volume - t.Filled);
						if (rest == 0)
							continue;
						OwnAction a = t.Source;
						tlist.AddAfter(t, new Transaction(t.Descr, new OwnAction(t.Operation, a.Id,
							BaseQuote.Absolute, price, QtyType.Absolute, rest,
							a.StopType, a.Slippage, a.TrailStart, a.TrailOffset), t.StatedPrice));
						t.Cancel();
					}
				}
				Run();
			}
		}

		/// <summary>
		/// Drops all actions and orders of the window and closes the position by a manual trade at
		/// its price; the exchange is not asked for anything.
		/// </summary>
		public void DropState()
		{
			lock (tlist)
			{
				while (tlist.First != null)
					tlist.First.Dispose();
				killSent.Clear();

				var r = wc.DataProvider.OrderList.Request;
				r.PutData(new OwnOrder(r, OwnOrderType.Cleaner, 0, 0, 0, null));

				if (Position.Quantity != 0)
					Position.ProcessReply(wc.DataProvider.OwnTrades.Request,
						new OwnTradeReply(OwnTradeSource.Manual, GetExchDateTime(), 0, 0,
						(int)Math.Round(Position.GeneralPrice), -Position.Quantity));

				filledBalance = 0;
				filledBalanceUpdated = true;
				queueUpdated = true;

				Emulator emulator = trader as Emulator;
				if (emulator != null)
					emulator.Reset();

				NotifyPosition();
			}
		}

		/// <summary>
		/// After the position was set by hand, the balance by orders follows it.
		/// </summary>
		public void SyncPosition()
		{
			lock (tlist)
			{
				filledBalance = Position.Quantity;
				filledBalanceUpdated = true;
				NotifyPosition();
				Run();
			}
		}

		public string GetQueueText()
		{
			lock (tlist)
			{
				if (tlist.Count == 0)
					return "Очередь действий пуста";
				var sb = new StringBuilder();
				for (Transaction t = tlist.First; t != null; t = t.Next)
				{
					if (sb.Length > 0)
						sb.AppendLine();
					sb.Append("T" + t.Id + " " + t.Descr + " " + t.Source.Type + " " + t.State);
					if (t.Volume != 0)
						sb.Append(": " + t.Operation + " " + Math.Abs(t.Volume) + " @" +
							wc.Settings.Security.GetString(t.Price) + ", исп. " + Math.Abs(t.Filled));
				}
				return sb.ToString();
			}
		}

		#endregion

		#region Очередь

		private void ProcessTList()
		{
			lock (tlist)
				Run();
		}

		private void Run()
		{
			if (disposed)
				return;
			if (busy)
			{
				again = true;
				return;
			}
			busy = true;
			try
			{
				do
				{
					again = false;
					while (replies.Count > 0)
						HandleReply(replies.Dequeue());
					Walk();
				}
				while (again || replies.Count > 0);
			}
			finally
			{
				busy = false;
			}
			queueUpdated = true;
		}

		/// <summary>
		/// Steps through the queue until an action holds it. After a removal the walk starts over,
		/// since the steps of working orders change nothing when repeated.
		/// </summary>
		private void Walk()
		{
			Transaction t = tlist.First;
			while (t != null)
			{
				if (Step(t))
					break;
				t = t.Owner == tlist ? t.Next : tlist.First;
			}
		}

		private static bool IsOrder(ActionType type)
		{
			return type == ActionType.Buy || type == ActionType.Sell ||
				type == ActionType.Upsize || type == ActionType.Close;
		}

		/// <summary>Returns true when t holds the actions after it.</summary>
		private bool Step(Transaction t)
		{
			switch (t.State)
			{
				case Transaction.States.Cancel:
					StepCancel(t);
					return false;

				case Transaction.States.Passive:
					if (t.OId < 0)
						CheckLocalStop(t);
					return false;

				case Transaction.States.Execute:
					return StepExecute(t);
			}
			return false;
		}

		private bool StepExecute(Transaction t)
		{
			OwnAction a = t.Source;
			switch (a.Type)
			{
				case ActionType.Buy:
				case ActionType.Sell:
				case ActionType.Upsize:
				case ActionType.Close:
					SendOrder(t);
					return false;

				case ActionType.Pause:
					if (t.Timer == null)
						t.Timer = new Timer(PauseElapsed, t, Math.Max(a.Quantity, 0), Timeout.Infinite);
					return true;

				case ActionType.Wait:
					if (!WaitDone(t))
						return true;
					break;

				case ActionType.Kill:
					if (MarkCancel(t))
						return true;
					break;

				case ActionType.Cancel:
					MarkCancel(t);
					break;

				case ActionType.WorkSize:
					if (a.QtyType == QtyType.Absolute)
						wc.Settings.WorkSize = a.Quantity;
					else
						wc.Settings.WorkSize += a.Quantity;
					WorkSizeUpdated();
					if (WorkSizeChanged != null)
						WorkSizeChanged();
					break;

				case ActionType.Operation:
					Operation op;
					if (wc.Settings.Operations.TryGetValue(a.Value, out op))
					{
						Transaction prev = t;
						foreach (OwnAction oa in op.Actions)
						{
							if (Refused(oa))
								continue;
							var n = new Transaction(t.Descr + "/" + op.Name, oa, t.StatedPrice);
							tlist.AddAfter(prev, n);
							prev = n;
						}
					}
					else
					{
						Program.Log.Put(wc.IdText + " " + t.Descr + ": операция " + a.Value + " не найдена");
					}
					break;
			}
			t.Dispose();
			return false;
		}

		private void PauseElapsed(object state)
		{
			lock (tlist)
			{
				Transaction t = (Transaction)state;
				if (t.State != Transaction.States.Disposed)
					t.Dispose();
				Run();
			}
		}

		/// <summary>
		/// Similar waits for the trades of the filled orders before it, Position for the profit
		/// (Value >= 0) or the loss (Value &lt; 0) of the position in points, any other quote for
		/// the actions before it with ID = Value, or all of them when Value is 0 (standing stops
		/// aside).
		/// </summary>
		private bool WaitDone(Transaction t)
		{
			OwnAction a = t.Source;
			switch (a.Quote)
			{
				case BaseQuote.Similar:
					for (Transaction x = t.Previous; x != null; x = x.Previous)
						if (x.Received != x.Filled)
							return false;
					return true;

				case BaseQuote.Position:
					int q = Position.Quantity;
					if (q == 0)
						return true;
					Quotes quotes = wc.DataProvider.LastQuotes;
					if (q > 0 ? quotes.BidIndex == -1 : quotes.AskIndex == -1)
						return false;
					double profit = q > 0 ? quotes.Bid - AvgPosPrice : AvgPosPrice - quotes.Ask;
					return a.Value >= 0 ? profit >= a.Value : profit <= a.Value;

				default:
					// Waiting for all does not wait for standing stops, which may never trigger
					for (Transaction x = t.Previous; x != null; x = x.Previous)
						if (a.Value == 0
							? !(x.Source.StopType != StopType.None && x.State == Transaction.States.Passive)
							: x.Source.Id == a.Value)
							return false;
					return true;
			}
		}

		/// <summary>
		/// Marks for cancel the actions before t that it names: the orders at the stated price,
		/// those with ID = Value, or all when Value is 0. Returns whether any such action is left.
		/// </summary>
		private bool MarkCancel(Transaction t)
		{
			OwnAction a = t.Source;
			bool found = false;
			for (Transaction x = t.Previous; x != null; x = x.Previous)
			{
				bool match = a.Quote == BaseQuote.Stated
					? IsOrder(x.Source.Type) && x.Price == t.StatedPrice
					: a.Value == 0 || x.Source.Id == a.Value;
				if (match)
				{
					found = true;
					if (x.State == Transaction.States.Execute || x.State == Transaction.States.Passive)
					{
						x.Cancel();
						again = true;
					}
				}
			}
			return found;
		}

		private void StepCancel(Transaction t)
		{
			// Nothing sent: pause, wait and the like, or an order never placed
			if (t.Id == 0 && t.OId == 0)
			{
				t.Dispose();
				return;
			}
			// A local stop lives only here
			if (t.OId < 0)
			{
				PutOrder(t, OwnOrderType.Delete, 0);
				t.Dispose();
				return;
			}
			// Otherwise the kill goes once the order has its number; the final update of the
			// order ends the transaction.
			if (t.OId == 0 || killSent.Contains(t))
				return;
			killSent.Add(t);
			try
			{
				if (t.Source.StopType == StopType.External)
				{
					var st = trader as IStopOrderTrader;
					if (st != null)
						st.KillStopOrder(t.OId);
				}
				else
				{
					trader.KillOrder(t.OId);
				}
				Program.Log.Put(wc.IdText + " T" + t.Id + " " + t.Descr + ": снятие заявки " + t.OId);
			}
			catch (Exception e)
			{
				Error(t, e.Message);
			}
		}

		private void SendOrder(Transaction t)
		{
			OwnAction a = t.Source;
			int pos = filledBalance;

			ActionType op;
			switch (a.Type)
			{
				case ActionType.Buy:
					op = ActionType.Buy;
					break;
				case ActionType.Sell:
					op = ActionType.Sell;
					break;
				case ActionType.Upsize:
					op = pos > 0 ? ActionType.Buy : ActionType.Sell;
					break;
				default:
					op = pos > 0 ? ActionType.Sell : ActionType.Buy;
					break;
			}

			int qty;
			switch (a.QtyType)
			{
				case QtyType.Absolute:
					qty = a.Quantity;
					break;
				case QtyType.WorkSize:
					qty = (int)((long)wc.Settings.WorkSize * a.Quantity / 100);
					break;
				case QtyType.Position:
					qty = (int)((long)Math.Abs(pos) * a.Quantity / 100);
					break;
				default:
					qty = 0;
					break;
			}
			// Upsize and Close need a position
			if ((a.Type == ActionType.Upsize || a.Type == ActionType.Close) && pos == 0)
				qty = 0;
			if (qty <= 0)
			{
				Program.Log.Put(wc.IdText + " " + t.Descr + ": нулевой объем заявки");
				t.Dispose();
				return;
			}

			// Prices count Value toward the counter side: up for a buy, down for a sell
			int sign = op == ActionType.Buy ? 1 : -1;
			Quotes quotes = wc.DataProvider.LastQuotes;
			int price;
			switch (a.Quote)
			{
				case BaseQuote.Counter:
					if ((op == ActionType.Buy ? quotes.AskIndex : quotes.BidIndex) == -1)
					{
						NoPrice(t);
						return;
					}
					price = (op == ActionType.Buy ? quotes.Ask : quotes.Bid) + sign * a.Value;
					break;
				case BaseQuote.Similar:
					if ((op == ActionType.Buy ? quotes.BidIndex : quotes.AskIndex) == -1)
					{
						NoPrice(t);
						return;
					}
					price = (op == ActionType.Buy ? quotes.Bid : quotes.Ask) + sign * a.Value;
					break;
				case BaseQuote.Stated:
					price = t.StatedPrice + sign * a.Value;
					break;
				case BaseQuote.CounterLimit:
					AuxInfo info = wc.DataProvider.LastAuxInfo;
					price = (op == ActionType.Buy ? info.HiLimit : info.LoLimit) + sign * a.Value;
					break;
				case BaseQuote.Position:
					if (Position.Quantity == 0)
					{
						NoPrice(t);
						return;
					}
					price = (int)Math.Round(AvgPosPrice) + sign * a.Value;
					break;
				default:
					price = a.Value;
					break;
			}

			// Auto stop and take reach the queue without ExecAction, so an order for a real
			// trader meets the licence here too
			if (!(trader is Emulator) && !License.CanTrade(wc.Settings.Account))
			{
				Error(t, "Для реального исполнения заявок требуется действующий лицензионный ключ");
				t.Dispose();
				return;
			}

			t.Operation = op;
			t.Price = price;
			t.Volume = sign * qty;
			try
			{
				switch (a.StopType)
				{
					case StopType.None:
						t.Id = op == ActionType.Buy
							? trader.SendBuyOrder(price, qty)
							: trader.SendSellOrder(price, qty);
						break;

					case StopType.External:
						var st = trader as IStopOrderTrader;
						if (st == null)
							throw new ConnectorException("Подключение не поддерживает стоп-заявки");
						t.Id = op == ActionType.Buy
							? st.SendBuyStopOrder(price, price + a.Slippage, qty)
							: st.SendSellStopOrder(price, price - a.Slippage, qty);
						break;

					default:
						t.OId = Interlocked.Decrement(ref lastLocalId);
						PutOrder(t, OwnOrderType.Stop, t.Volume);
						break;
				}
				t.SetPassive();
				Program.Log.Put(wc.IdText + " T" + t.Id + " " + t.Descr + ": " +
					(a.StopType != StopType.None ? a.StopType + " " : "") +
					op + " " + qty + " @" + price);
			}
			catch (Exception e)
			{
				Error(t, e.Message);
				t.Dispose();
			}
		}

		private void NoPrice(Transaction t)
		{
			Error(t, "Нет цены для заявки");
			t.Dispose();
		}

		/// <summary>
		/// A local stop is triggered when the price it would trade at reaches the stop price from
		/// the side of the position (Local) or from the other side (Reverse). With TrailStart set,
		/// once that price has gone TrailStart away from the stop, the stop follows it at
		/// TrailOffset.
		/// </summary>
		private void CheckLocalStop(Transaction t)
		{
			Quotes quotes = wc.DataProvider.LastQuotes;
			bool buy = t.Operation == ActionType.Buy;
			if ((buy ? quotes.AskIndex : quotes.BidIndex) == -1)
				return;
			int mkt = buy ? quotes.Ask : quotes.Bid;
			// The direction the price must go to trigger the stop
			int d = buy == (t.Source.StopType == StopType.Local) ? 1 : -1;

			if (t.Source.TrailStart > 0)
			{
				if (!t.Trailing && (t.Price - mkt) * d >= t.Source.TrailStart)
					t.Trailing = true;
				if (t.Trailing)
				{
					int c = mkt + d * t.Source.TrailOffset;
					if ((t.Price - c) * d > 0)
					{
						PutOrder(t, OwnOrderType.Delete, 0);
						t.Price = c;
						PutOrder(t, OwnOrderType.Stop, t.Volume);
					}
				}
			}

			if ((mkt - t.Price) * d >= 0)
				Trigger(t, 0);
		}

		/// <summary>
		/// The stop gives way to its limit order (StopChild) at the stop price with the slippage:
		/// a new action for a local stop, or the order the exchange placed (orderId) for an
		/// external one.
		/// </summary>
		private void Trigger(Transaction t, long orderId)
		{
			Program.Log.Put(wc.IdText + " T" + t.Id + " " + t.Descr + ": стоп-заявка сработала");
			PutOrder(t, OwnOrderType.Delete, 0);

			int sign = t.Operation == ActionType.Buy ? 1 : -1;
			var child = new Transaction(t.Descr, new OwnAction(t.Operation, t.Source.Id,
				BaseQuote.Absolute, t.Price + sign * t.Source.Slippage,
				QtyType.Absolute, Math.Abs(t.Volume)), t.StatedPrice);
			tlist.AddAfter(t, child);
			t.StopChild = child;

			if (orderId != 0)
			{
				child.Operation = t.Operation;
				child.Price = child.Source.Value;
				child.Volume = t.Volume;
				child.Id = t.Id;
				child.OId = orderId;
				child.SetPassive();
				if (t.State == Transaction.States.Cancel)
					child.Cancel();
			}

			autoOrders.StopOrderActivated(t);
			t.Dispose();
			again = true;
		}

		#endregion

		#region Ответы трейдера

		private void ReplyHandler(TraderReply reply)
		{
			lock (tlist)
			{
				replies.Enqueue(reply);
				Run();
			}
		}

		private Transaction FindById(int id)
		{
			if (id != 0)
				for (Transaction t = tlist.First; t != null; t = t.Next)
					if (t.Id == id)
						return t;
			return null;
		}

		private Transaction FindByOId(long oid)
		{
			if (oid != 0)
				for (Transaction t = tlist.First; t != null; t = t.Next)
					if (t.OId == oid)
						return t;
			return null;
		}

		private void HandleReply(TraderReply reply)
		{
			Transaction t;

			var acceptance = reply as AcceptanceReply;
			if (acceptance != null)
			{
				t = FindById(acceptance.TransactionId);
				if (t != null && t.OId == 0)
				{
					t.OId = acceptance.OrderId;
					// An accepted external stop stands on the ladder as a stop (SmartCom and
					// Rithmic report it only so, with its stop number)
					PutOrder(t, t.Source.StopType == StopType.External ? OwnOrderType.Stop
						: OwnOrderType.Regular, t.Volume - t.Filled);
				}
				return;
			}

			var update = reply as OrderUpdateReply;
			if (update != null)
			{
				t = FindById(update.TransactionId) ?? FindByOId(update.OrderId);
				if (t == null)
					return;
				// An external stop may report its order before its trigger; an update still without
				// the order's number (SmartCom's submitted order) waits for it, since the exchange,
				// not Trigger, places that order
				if (t.Source.StopType == StopType.External)
				{
					if (update.OrderId == 0)
						return;
					Trigger(t, update.OrderId);
					t = t.StopChild;
				}
				if (t.OId == 0)
					t.OId = update.OrderId;

				int delta = update.Incremental ? update.Filled : update.Filled - t.Filled;
				if (delta != 0)
				{
					t.Filled += delta;
					filledBalance += delta;
					filledBalanceUpdated = true;
				}

				// The order list knows an order by its number, so an order still without one (a
				// SmartCom order just submitted) is not put there yet
				if (update.Rest == 0)
				{
					if (t.OId != 0)
						PutOrder(t, OwnOrderType.Delete, 0);
					OrderDone(t);
				}
				else if (t.OId != 0)
				{
					PutOrder(t, OwnOrderType.Regular, update.Rest);
				}
				return;
			}

			var stop = reply as StopOrderReply;
			if (stop != null)
			{
				t = FindById(stop.TransactionId);
				if (t == null || t.Source.StopType != StopType.External)
					return;
				if (stop.OrderId != 0)
				{
					Trigger(t, stop.OrderId);
				}
				else if (stop.State != 0)
				{
					t.OId = stop.StopOrderId;
					PutOrder(t, OwnOrderType.Stop, stop.State);
				}
				else
				{
					PutOrder(t, OwnOrderType.Delete, 0);
					t.Dispose();
				}
				return;
			}

			var trade = reply as OwnTradeReply;
			if (trade != null)
			{
				Position.ProcessReply(wc.DataProvider.OwnTrades.Request, trade);
				TradeLog.TradeLogStore.Put(wc, trade);
				t = FindByOId(trade.OrderId);
				if (t != null)
				{
					t.Received += trade.Quantity;
					// The order is over and now has all its trades
					if (t.Timer != null && t.Received == t.Filled)
						t.Dispose();
				}
				NotifyPosition();
				return;
			}

			var rejection = reply as RejectionReply;
			if (rejection != null)
			{
				t = FindById(rejection.TransactionId);
				if (t == null)
				{
					Program.Log.Put(wc.IdText + " " + rejection.Text);
					wc.DataProvider.PutMessage(MessageType.Error, rejection.Text);
					return;
				}
				Error(t, rejection.Text);
				if (t.OId != 0)
					PutOrder(t, OwnOrderType.Delete, 0);
				OrderDone(t);
			}
		}

		/// <summary>
		/// An order that is over ends its action once its trades are in; if they do not come in
		/// OrphanCleanDelay, the action ends anyway. The timer marks the order as over.
		/// </summary>
		private void OrderDone(Transaction t)
		{
			killSent.Remove(t);
			if (t.Received == t.Filled)
				t.Dispose();
			else if (t.Timer == null)
				t.Timer = new Timer(OrphanClean, t, Env.Workspace.OrphanCleanDelay, Timeout.Infinite);
		}

		private void OrphanClean(object state)
		{
			lock (tlist)
			{
				Transaction t = (Transaction)state;
				if (t.State != Transaction.States.Disposed)
				{
					Program.Log.Put(wc.IdText + " T" + t.Id + " " + t.Descr + ": сделки по заявке " +
						t.OId + " не получены: " + t.Received + " из " + t.Filled);
					t.Dispose();
				}
				Run();
			}
		}

		private void NotifyPosition()
		{
			int q = Position.Quantity;
			if (q != posQuantity)
			{
				bool signChanged = Math.Sign(q) != Math.Sign(posQuantity);
				posQuantity = q;
				autoOrders.PositionChanged(signChanged);
			}
		}

		#endregion

		private void PutOrder(Transaction t, OwnOrderType type, int quantity)
		{
			var r = wc.DataProvider.OrderList.Request;
			r.PutData(new OwnOrder(r, type, t.OId, t.Price, quantity, t));
		}

		private void Error(Transaction t, string text)
		{
			Program.Log.Put(wc.IdText + " T" + t.Id + " " + t.Descr + ": " + text);
			wc.DataProvider.PutMessage(MessageType.Error, text);
		}
	}
}
