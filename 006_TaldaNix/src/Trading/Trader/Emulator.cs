/*
 * Emulates order execution for ITrader using the data provider's deals and quotes. SendBuyOrder,
 * SendSellOrder and KillOrder put work into olist. A background thread in ProcessLoop moves each
 * order through its stages after random delays and fills it against the last order book. Once an
 * order is resting, DealHandler fills it from incoming deals. Replies reach TraderReplyHandler
 * only after a random delivery delay. Caller threads and the loop share olist under its lock and
 * replies under their own lock. After Dispose, order and kill calls throw.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using TaldaNix.Data;
using TaldaNix.Context;
using TaldaNix.Connector;

namespace TaldaNix.Trading.Trader {
	internal sealed class Emulator : ITrader {
		private const string deactivatedText = "Эмулятор остановлен";
		
		private const string failureText = "Эмуляция отказа исполнения";
		
		private const string quantityError = "Объем в заявке должен быть больше нуля";
		
		private const string limitError = "Цена в заявке вне лимита";
		
		/// <summary>
		/// One emulated order; Rest is signed, positive for a buy and negative for a sell, and
		/// moves toward zero as fills arrive.
		/// </summary>
		private sealed class Order {
			/// <summary>
			/// Lifecycle: New until the delivery delay passes, Init until the execution delay
			/// passes, then Buy or Sell while working, and Remove once filled or rejected, when the
			/// loop drops it.
			/// </summary>
			public enum Stages {
				New,
				Init,
				Buy,
				Sell,
				Remove
			}
			
			public Stages Stage;
			
			public readonly int Id;
			
			public readonly int Price;
			
			public int Rest;
			
			/// <summary>
			/// Index into Quotes, the book snapshot from the last sweep, used to discount liquidity
			/// already taken at a price; Init sets Int32.MinValue for buys and Int32.MaxValue for
			/// sells so nothing is discounted before the first snapshot.
			/// </summary>
			public int SpreadEdge;
			
			public DateTime ExecAfter = DateTime.MaxValue;
			
			public DateTime KillAfter = DateTime.MaxValue;
			
			/// <summary>
			/// Volume still ahead of the order at its price: Int32.MaxValue means not yet known, 0
			/// means the next matching deal fills it.
			/// </summary>
			public int Queue = Int32.MaxValue;
			
			public Quotes Quotes = Quotes.Empty;
			
			public Order(int id, int price) {
				Id = id;
				Price = price;
			}
		}
		
		private struct Reply {
			/// <summary>
			/// Earliest UTC time at which the reply may be handed to subscribers.
			/// </summary>
			public DateTime After;
			
			public TraderReply Data;
		}
		
		public event TraderReplyHandler TraderReplyHandler;
		
		private readonly ITraderContext context;
		
		private readonly WindowContext wc;
		
		private bool isActive;
		
		/// <summary>
		/// Auto-reset, so each Set releases one wait of the loop thread.
		/// </summary>
		private readonly EventWaitHandle loopEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
		
		private Thread pThread;
		
		private readonly Random rnd = new Random();
		
		private readonly List<Order> olist = new List<Order>();
		
		/// <summary>
		/// Потокобезопасные очередь ответов.
		/// </summary>
		private readonly Queue<Reply> replies = new Queue<Reply>();
		
		/// <summary>
		/// Static, so ids keep rising across every Emulator instance; lastTradeId works the same
		/// way.
		/// </summary>
		private static int lastOrderId = 1000;
		
		private static int lastTradeId = 1000;
		
		/// <summary>
		/// Signed sum of all filled quantities, buys positive and sells negative.
		/// </summary>
		private int filledBalance = 0;
		
		private Quotes quotes = Quotes.Empty;
		
		/// <summary>
		/// Takes the current book, subscribes to deals of the context security and starts the loop
		/// thread, so the emulator is working once constructed.
		/// </summary>
		public Emulator(ITraderContext context, WindowContext wc) {
			this.context = context;
			this.wc = wc;
			isActive = true;
			
			quotes = wc.DataProvider.LastQuotes;
			
			wc.DataProvider.SubscribeRealTime(
				StreamDataRequestType.Deals, context.Security, DealHandler);
			
			pThread = new Thread(ProcessLoop);
			pThread.Name = "Emulator";
			pThread.IsBackground = true;
			pThread.Start();
		}
		
		/// <summary>
		/// Clearing isActive and setting loopEvent wakes the loop so it exits; Join waits for that
		/// before unsubscribing, so no pass runs after the Disconnected status.
		/// </summary>
		public void Dispose() {
			if (isActive) {
				isActive = false;
				loopEvent.Set();
				pThread.Join();
				
				wc.DataProvider.UnsubscribeRealTime(
					StreamDataRequestType.Deals, context.Security, DealHandler);
				context.PutStatus(StatusType.Disconnected, deactivatedText);
			}
		}
		
		/// <summary>
		/// Each reply gets its own random delay between DeliveryMin and DeliveryMax milliseconds.
		/// </summary>
		private void AddReply(TraderReply reply) {
			Reply r;
			lock (replies) {
				r.After = DateTime.UtcNow.AddMilliseconds(
					rnd.Next(wc.Settings.Emulator.DeliveryMin, wc.Settings.Emulator.DeliveryMax));
				r.Data = reply;
				replies.Enqueue(r);
			}
		}
		
		/// <summary>
		/// Rejects when no deal has been seen yet or when the order would push the position past
		/// PosLimit; otherwise it accepts the order and starts the execution delay.
		/// </summary>
		private void ProcessNewStage(Order order) {
			if (wc.DataProvider.LastDeal == Deal.Empty) {
				order.Stage = Order.Stages.Remove;
				AddReply(new RejectionReply(order.Id,
					"Для работы эмулятора требуется поток сделок по рабочему инструменту."));
				return;
			}

			// bought and sold project the position if every working order filled. The new order is
			// added here because the loop below skips New orders, this one included. Example:
			// filledBalance 3, a working buy with Rest 4, a new buy with Rest 5 and PosLimit 10
			// give bought = 12 > 10, so the new order is rejected.
			int bought = filledBalance;
			int sold = filledBalance;
			if (order.Rest > 0)
				bought += order.Rest;
			else
				sold += order.Rest;
			
			foreach (Order o in olist)
				if (o.Stage != Order.Stages.New) {
					if (o.Rest > 0)
						bought += o.Rest;
					else
						sold += o.Rest;
				}
			
			if ((order.Rest > 0 && bought > wc.Settings.Emulator.PosLimit) ||
					(order.Rest < 0 && -sold > wc.Settings.Emulator.PosLimit)) {
				order.Stage = Order.Stages.Remove;
				AddReply(new RejectionReply(order.Id,
					"Максимальный размер позиции = " +
					wc.Settings.Emulator.PosLimit.ToString("N", Env.BaseFormat)));
				return;
			}
			
			order.Stage = Order.Stages.Init;
			order.ExecAfter = DateTime.UtcNow.AddMilliseconds(
				rnd.Next(wc.Settings.Emulator.ExecutionMin, wc.Settings.Emulator.ExecutionMax));
			AddReply(new AcceptanceReply(order.Id, order.Id));
			AddReply(new OrderUpdateReply(order.Id, order.Id, order.Rest, 0, false));
		}
		
		/// <summary>
		/// quantity is signed like order.Rest. A fill at least as large as the rest is clamped to
		/// it and completes the order: Rest 5 with quantity 8 fills 5 and sets Remove, while Rest
		/// -3 with quantity -2 leaves Rest -1. Returns the signed amount filled, or 0 when quantity
		/// is 0.
		/// </summary>
		private int FillOrder(Order order, int price, int quantity) {
			if (quantity != 0) {
				if (Math.Abs(quantity) >= Math.Abs(order.Rest)) {
					quantity = order.Rest;
					order.Rest = 0;
					order.Stage = Order.Stages.Remove;
				} else {
					order.Rest -= quantity;
				}
				filledBalance += quantity;
				AddReply(new OrderUpdateReply(order.Id, order.Id, order.Rest, quantity, true));
				Deal deal = wc.DataProvider.LastDeal;
				// The trade time shifts the local clock by the last deal's gap between its own
				// time and its receipt time.
				AddReply(new OwnTradeReply(OwnTradeSource.Emulator,
					DateTime.UtcNow + (deal.DateTime - deal.Received),
					++lastTradeId, order.Id, price, quantity));
			}
			return quantity;
		}
		
		/// <summary>
		/// If the price reaches the best ask, the order takes asks from the book. Otherwise, while
		/// resting, it tracks how much volume is ahead of it on the bid side.
		/// </summary>
		private void ProcessBuyStage(Order order) {
			if (order.Price >= quotes.Ask && quotes.AskIndex != -1) {
				// исполнение по встречным из стакана
				for (int x = quotes.AskIndex; x >= 0; x--) {
					Quote quote = quotes[x];
					if (quote.Price <= order.Price) {
						// коррекция
						while (order.SpreadEdge >= 0 && quote.Price > order.Quotes[order.SpreadEdge].Price)
							order.SpreadEdge--;
						// The correction moved SpreadEdge through the old snapshot to the first
						// level priced at or above this one. At an equal price that old volume was
						// already taken, so only the excess fills: old 10 and now 14 fills 4.
						if (order.SpreadEdge >= 0 && quote.Price == order.Quotes[order.SpreadEdge].Price) {
							if (quote.Volume > order.Quotes[order.SpreadEdge].Volume)
								quote.Volume -= order.Quotes[order.SpreadEdge].Volume;
							else
								quote.Volume = 0;
						}
						FillOrder(order, quote.Price, quote.Volume);
					} else {
						break;
					}
					if (order.Rest == 0)
						return;
				}
				// The current book becomes the snapshot for the next correction, and Queue 0
				// leaves any remainder at the front of its price for the next matching deal.
				order.Quotes = quotes;
				order.SpreadEdge = quotes.AskIndex;
				order.Queue = 0;
			
			} else {
				// Queue only ever falls here. A price above the best bid, or an empty bid side,
				// puts the order at the front. At the best bid, the queue is that level's volume,
				// set only the first time. Deeper in the book, it shrinks to its level's volume,
				// or drops to 0 once a lower level shows its price has no one ahead.
				if (order.Queue > 0) {
					// исполнение по лучшей из очереди
					if (order.Price > quotes.Bid || quotes.BidIndex == -1) {
						order.Queue = 0;
						return;
					}
					Quote quote = quotes[quotes.BidIndex];
					if (order.Price == quote.Price) {
						if (order.Queue == Int32.MaxValue)
							order.Queue = quote.Volume;
						return;
					}
					for (int x = quotes.BidIndex + 1; x < quotes.Count; x++) {
						quote = quotes[x];
						if (quote.Price < order.Price) {
							order.Queue = 0;
							return;
						} else if (quote.Price == order.Price) {
							if (order.Queue > quote.Volume)
								order.Queue = quote.Volume;
							return;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Mirror of ProcessBuyStage for sells: it takes bids by walking to lower prices, or tracks
		/// the queue on the ask side, and negates volumes passed to FillOrder to match the negative
		/// Rest.
		/// </summary>
		private void ProcessSellStage(Order order) {
			if (order.Price <= quotes.Bid && quotes.BidIndex != -1) {
				// исполнение по встречным из стакана
				for (int x = quotes.BidIndex; x < quotes.Count; x++) {
					Quote quote = quotes[x];
					if (quote.Price >= order.Price) {
						// коррекция
						while (order.SpreadEdge < order.Quotes.Count && quote.Price < order.Quotes[order.SpreadEdge].Price)
							order.SpreadEdge++;
						if (order.SpreadEdge < order.Quotes.Count && quote.Price == order.Quotes[order.SpreadEdge].Price) {
							if (quote.Volume > order.Quotes[order.SpreadEdge].Volume)
								quote.Volume -= order.Quotes[order.SpreadEdge].Volume;
							else
								quote.Volume = 0;
						}
						FillOrder(order, quote.Price, -quote.Volume);
					} else {
						break;
					}
					if (order.Rest == 0)
						return;
				}
				order.Quotes = quotes;
				order.SpreadEdge = quotes.BidIndex;
				order.Queue = 0;
			
			} else {
				if (order.Queue > 0) {
					// исполнение по лучшей из очереди
					if (order.Price < quotes.Ask || quotes.AskIndex == -1) {
						order.Queue = 0;
						return;
					}
					Quote quote = quotes[quotes.AskIndex];
					if (order.Price == quote.Price) {
						if (order.Queue == Int32.MaxValue)
							order.Queue = quote.Volume;
						return;
					}
					for (int x = quotes.AskIndex - 1; x >= 0; x--) {
						quote = quotes[x];
						if (quote.Price > order.Price) {
							order.Queue = 0;
							return;
						} else if (quote.Price == order.Price) {
							if (order.Queue > quote.Volume)
								order.Queue = quote.Volume;
							return;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Each pass takes one book snapshot for all orders, advances every order by its stage,
		/// drops finished and killed ones, then delivers due replies.
		/// </summary>
		private void ProcessLoop() {
			context.PutStatus(StatusType.Connected, "Эмуляция исполнения заявок");
			while (isActive) {
				if (olist.Count > 0) {
					if (quotes != wc.DataProvider.LastQuotes)
						quotes = wc.DataProvider.LastQuotes;
					// обработка заявок
					lock (olist) {
						DateTime now = DateTime.UtcNow;
						for (int x = 0; x < olist.Count; ) {
							Order o = olist[x];
							switch (o.Stage) {
								case Order.Stages.New:
									if (o.ExecAfter <= now) {
										ProcessNewStage(o);
										// Not advancing x re-runs this order in its new stage: a
										// rejected order is removed at once, and an accepted one
										// is checked against its fresh execution delay.
										continue;
									}
									break;
								
								case Order.Stages.Init:
									if (o.ExecAfter <= now) {
										if (o.Rest > 0) {
											o.SpreadEdge = Int32.MinValue;
											o.Stage = Order.Stages.Buy;
											ProcessBuyStage(o);
										} else {
											o.SpreadEdge = Int32.MaxValue;
											o.Stage = Order.Stages.Sell;
											ProcessSellStage(o);
										}
									}
									break;
								
								case Order.Stages.Buy:
									ProcessBuyStage(o);
									break;
								
								case Order.Stages.Sell:
									ProcessSellStage(o);
									break;
								
								case Order.Stages.Remove:
									// Removal shifts the next order into slot x, so x stays.
									olist.RemoveAt(x);
									continue;
							}
							
							// The kill is checked after the stage step, so a fill in the same pass
							// is reported before the rest-0 update that ends the order.
							if (o.KillAfter <= now) {
								AddReply(new OrderUpdateReply(o.Id, o.Id, 0, 0, true));
								olist.RemoveAt(x);
							} else {
								x++;
							}
						}
					}
				}
				
				// обработка ответов
				while (replies.Count > 0) {
					TraderReply reply;
					lock (replies) {
						// Only the head is checked, so replies leave in queue order even if a
						// later one has an earlier time.
						if (replies.Peek().After > DateTime.UtcNow)
							break;
						reply = replies.Dequeue().Data;
					}
					// Handlers run on the loop thread, outside the replies lock.
					if (TraderReplyHandler != null)
						TraderReplyHandler(reply);
				}

				// With nothing pending, the thread blocks until SendOrder, KillOrder or Dispose
				// sets loopEvent.
				if (olist.Count > 0 || replies.Count > 0)
					loopEvent.WaitOne(Env.Workspace.EmulatorTickInterval);
				else
					loopEvent.WaitOne();
			}
		}
		
		/// <summary>
		/// Offers each deal's volume to resting orders in list order, stopping once it is used up.
		/// A buy at or above the deal price first spends the volume on its queue, and the excess
		/// fills it at its own price: Queue 5 with deal volume 8 clears the queue and fills 3.
		/// </summary>
		private void DealHandler(StreamData data) {
			Deal deal = (Deal)data;
			if (olist.Count > 0) {
				int dealVol = deal.Volume;
				lock (olist) {
					foreach (Order o in olist) {
						switch (o.Stage) {
							case Order.Stages.Buy:
								if (o.Price >= deal.Price) {
									if (o.Queue > dealVol) {
										o.Queue -= dealVol;
										dealVol = 0;
									} else {
										dealVol -= o.Queue;
										o.Queue = 0;
										dealVol -= FillOrder(o, o.Price, dealVol);
									}
								}
								break;
							
							case Order.Stages.Sell:
								if (o.Price <= deal.Price) {
									if (o.Queue > dealVol) {
										o.Queue -= dealVol;
										dealVol = 0;
									} else {
										dealVol -= o.Queue;
										o.Queue = 0;
										// FillOrder returns a negative amount for sells, so adding
										// it reduces dealVol.
										dealVol += FillOrder(o, o.Price, -dealVol);
									}
								}
								break;
						}
						if (dealVol == 0)
							return;
					}
				}
			}
		}
		
		/// <summary>
		/// Reliability N fails about one call in N; 1 always fails, int.MaxValue (0 % in the
		/// settings dialog) never.
		/// </summary>
		private bool Fails() {
			int reliability = wc.Settings.Emulator.Reliability;
			return reliability != int.MaxValue && rnd.Next(reliability) == 0;
		}
		
		/// <summary>
		/// A limit of 0 leaves that side unbounded. Fails runs inside the lock, so a simulated
		/// failure adds no order. The order starts as New with the delivery delay as ExecAfter, and
		/// setting loopEvent wakes the loop.
		/// </summary>
		private int SendOrder(int price, int quantity) {
			if (!isActive)
				throw new ConnectorException(deactivatedText);
			
			AuxInfo info = wc.DataProvider.LastAuxInfo;
			if ((info.LoLimit != 0 && price < info.LoLimit) ||
					(info.HiLimit != 0 && price > info.HiLimit))
				throw new ConnectorException(limitError);
			
			Order order;
			lock (olist) {
				if (Fails())
					throw new ConnectorException(failureText);
				
				order = new Order(++lastOrderId, price);
				order.ExecAfter = DateTime.UtcNow.AddMilliseconds(
					rnd.Next(wc.Settings.Emulator.DeliveryMin,
					wc.Settings.Emulator.DeliveryMax));
				order.Rest = quantity;
				olist.Add(order);
			}
			loopEvent.Set();
			return order.Id;
		}
		
		public int SendBuyOrder(int price, int quantity) {
			if (quantity <= 0)
				throw new ConnectorException(quantityError);
			return SendOrder(price, quantity);
		}
		
		public int SendSellOrder(int price, int quantity) {
			if (quantity <= 0)
				throw new ConnectorException(quantityError);
			// Sell quantities are negated here, which is what makes Rest negative for sells
			// everywhere else.
			return SendOrder(price, -quantity);
		}
		
		/// <summary>
		/// The order is not removed at once: its deadline is a delivery delay plus ExecutionMin,
		/// and fills can still arrive until the loop ends it. An unknown id throws.
		/// </summary>
		public void KillOrder(long oid) {
			if (!isActive)
				throw new ConnectorException(deactivatedText);
			
			lock (olist) {
				if (Fails())
					throw new ConnectorException(failureText);
				
				foreach (Order o in olist)
					if (o.Id == oid) {
						o.KillAfter = DateTime.UtcNow.AddMilliseconds(
							rnd.Next(wc.Settings.Emulator.DeliveryMin,
							wc.Settings.Emulator.DeliveryMax) + wc.Settings.Emulator.ExecutionMin);
						loopEvent.Set();
						return;
					}
			}
			
			throw new ConnectorException("Снимаемая заявка №" + oid + " не найдена.");
		}
		
		/// <summary>
		/// Forgets every order and the filled balance; replies already queued are still delivered.
		/// </summary>
		public void Reset() {
			lock (olist) {
				olist.Clear();
				filledBalance = 0;
			}
		}
	}
}
