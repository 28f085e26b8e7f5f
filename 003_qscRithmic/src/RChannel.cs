/*
 * Keeps market-data and request channels in step with the shared Rithmic connection and turns its
 * callbacks into status events and data. RChannel subclasses get per-connection callbacks tagged
 * with a ConnectionId, act only on the connection they care about, and re-raise them as Connected,
 * Disconnected or Error. AuxInfoProvider and StockProvider follow the same cycle: Subscribe hooks
 * Rithmic events and attaches, the first MarketData connect starts the feed subscription, and
 * Unsubscribe undoes all of it. TnChannel instead blocks in GetData until a connection and then a
 * data request finish. RStatus combines several connection flags into one readiness value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TaldaNix;
using TaldaNix.Connector;
using com.omnesys.rapi;

namespace qsc.Rithmic
{
	/// <summary>
	/// The protected parameterless overloads raise the public events; subclasses call them from
	/// their ConnectionId overrides once they have filtered the id.
	/// </summary>
	internal abstract class RChannel
	{
		protected const string SubscrErrorPrefix = "Ошибка подписки на ";
		protected const string UnsubscrErrorPrefix = "Ошибка отмены подписки на ";

		public event StatusUpdateHandler Connected;
		public event StatusUpdateHandler Disconnected;
		public event StatusUpdateHandler Error;

		/// <summary>
		/// Set by Subscribe and cleared by Unsubscribe, so repeated calls hook the Rithmic events
		/// and attach only once.
		/// </summary>
		protected bool isActive;

		public virtual void AccountsReceived() { }

		public abstract void OnConnected(ConnectionId cid);
		public abstract void OnDisconnected(ConnectionId cid, string text);
		public abstract void OnError(ConnectionId cid, string text);

		protected void OnConnected()
		{
			if (Connected != null)
				Connected("Соединение установлено");
		}
		protected void OnDisconnected(string text)
		{
			if (Disconnected != null)
				Disconnected(text);
		}
		public void OnError(string text)
		{
			if (Error != null)
				Error(text);
		}
	}

	sealed class AuxInfoProvider : RChannel, IAuxInfoProvider
	{
		public event AuxInfoHandler AuxInfoHandler;

		bool mdConnected;
		Security s = Security.Empty;

		/// <summary>
		/// mdConnected makes repeated MarketData connects subscribe only once; Unsubscribe or a
		/// disconnect clears it, so the next connect subscribes again. A failed subscription is
		/// reported as an error and the connected state is kept.
		/// </summary>
		public override void OnConnected(ConnectionId cid)
		{
			if (!mdConnected && cid == ConnectionId.MarketData)
			{
				mdConnected = true;
				OnConnected();
				try
				{
					Rithmic.SubscribePrints(s.Ticker, s.AuxCode);
				}
				catch (Exception e)
				{
					OnError("Ошибка подписки на открытый интерес " + s.Ticker + '.' + s.AuxCode + ": " + e.Message);
				}
			}
		}
		public override void OnDisconnected(ConnectionId cid, string text)
		{
			if (mdConnected && cid == ConnectionId.MarketData)
			{
				mdConnected = false;
				OnDisconnected(text);
			}
		}
		public override void OnError(ConnectionId cid, string text)
		{
			if (cid == ConnectionId.MarketData)
				OnError(text);
		}

		/// <summary>
		/// Switching to a security with a different Entry first unsubscribes the old one. The same
		/// Entry twice is a no-op once active. Handlers are hooked before Attach so no event after
		/// connecting is missed.
		/// </summary>
		public void Subscribe(Security s)
		{
			if (this.s.Entry != s.Entry)
			{
				Unsubscribe();
				this.s = s;
			}
			if (!isActive)
			{
				isActive = true;
				Rithmic.OpenInterest += Rithmic_OpenInterest;
				Rithmic.Attach(this);
			}
		}
		/// <summary>
		/// Errors from unsubscribing are reported but do not stop the detach and handler removal
		/// that follow.
		/// </summary>
		public void Unsubscribe()
		{
			if (isActive)
			{
				isActive = false;
				mdConnected = false;
				try
				{
					Rithmic.UnsubscribePrints(s.Ticker, s.AuxCode);
				}
				catch (Exception e)
				{
					OnError(UnsubscrErrorPrefix + s.Ticker + '.' + s.AuxCode + ": " + e.Message);
				}
				Rithmic.Detach(this);
				Rithmic.OpenInterest -= Rithmic_OpenInterest;
			}
		}

		void Rithmic_OpenInterest(OpenInterestInfo obj)
		{
			// Only quantity-flagged updates for the current ticker and exchange are forwarded; the
			// time comes from the Ssboe and Usecs fields.
			if (obj.QuantityFlag && obj.Symbol == s.Ticker && obj.Exchange == s.AuxCode
				&& AuxInfoHandler != null)
				AuxInfoHandler(new AuxInfo(Utils.GetDateTime(obj.Ssboe, obj.Usecs), 0, 0, 0, obj.Quantity, 0, 0));
		}
	}

	sealed class StockProvider : RChannel, IStockProvider
	{
		public event StockHandler StockHandler;

		bool mdConnected;
		Security s = Security.Empty;
		/// <summary>
		/// Price to size per side, kept sorted ascending so PutStock can read both sides in price
		/// order.
		/// </summary>
		SortedDictionary<double, int> askQuotes = new SortedDictionary<double, int>();
		SortedDictionary<double, int> bidQuotes = new SortedDictionary<double, int>();

		public override void OnConnected(ConnectionId cid)
		{
			if (!mdConnected && cid == ConnectionId.MarketData)
			{
				mdConnected = true;
				OnConnected();
				try
				{
					Rithmic.SubscribeQuotes(s.Ticker, s.AuxCode);
				}
				catch (Exception e)
				{
					OnError("Ошибка подписки на котировки " + s.Ticker + '.' + s.AuxCode + ": " + e.Message);
				}
			}
		}
		public override void OnDisconnected(ConnectionId cid, string text)
		{
			if (mdConnected && cid == ConnectionId.MarketData)
			{
				mdConnected = false;
				OnDisconnected(text);
			}
		}
		public override void OnError(ConnectionId cid, string text)
		{
			if (cid == ConnectionId.MarketData)
				OnError(text);
		}

		public void Subscribe(Security s)
		{
			if (this.s.Entry != s.Entry)
			{
				Unsubscribe();
				this.s = s;
			}
			if (!isActive)
			{
				isActive = true;
				Rithmic.LimitOrderBook += Rithmic_LimitOrderBook;
				Rithmic.AskQuote += Rithmic_AskQuote;
				Rithmic.BidQuote += Rithmic_BidQuote;
				Rithmic.Attach(this);
			}
		}
		public void Unsubscribe()
		{
			if (isActive)
			{
				isActive = false;
				mdConnected = false;
				try
				{
					Rithmic.UnsubscribeQuotes(s.Ticker, s.AuxCode);
				}
				catch (Exception e)
				{
					OnError(UnsubscrErrorPrefix + s.Ticker + '.' + s.AuxCode + ": " + e.Message);
				}
				Rithmic.Detach(this);
				Rithmic.LimitOrderBook -= Rithmic_LimitOrderBook;
				Rithmic.AskQuote -= Rithmic_AskQuote;
				Rithmic.BidQuote -= Rithmic_BidQuote;
			}
		}
		/// <summary>
		/// Builds one array sorted by descending price, with asks on top and bids below. Example:
		/// bids {99:5, 100:3}, asks {101:2, 102:4}: bids fill slots 3 and 2 (99, 100), bi=2, asks
		/// fill slots 1 and 0 (101, 102). Slot 2 becomes BestBid and slot 1 BestAsk.
		/// </summary>
		void PutStock()
		{
			// A book with an empty side is not published; an error is raised instead.
			if (askQuotes.Count > 0 && bidQuotes.Count > 0)
			{
				Quote[] quotes = new Quote[askQuotes.Count + bidQuotes.Count];
				int i = quotes.Length;
				foreach (KeyValuePair<double, int> kv in bidQuotes)
					quotes[--i] = new Quote(s.GetTicks(kv.Key), kv.Value, QuoteType.BidBody);
				int bi = i;
				foreach (KeyValuePair<double, int> kv in askQuotes)
					quotes[--i] = new Quote(s.GetTicks(kv.Key), kv.Value, QuoteType.AskBody);
				quotes[bi].Type = QuoteType.BestBid;
				quotes[bi - 1].Type = QuoteType.BestAsk;
				Spread spread = new Spread(quotes[bi - 1].Price, quotes[bi].Price);
				if (StockHandler != null)
					StockHandler(quotes, spread);
			}
			else
				OnError("Неполный спред");
		}

		void Rithmic_LimitOrderBook(OrderBookInfo obj)
		{
			// A full book snapshot replaces both sides; repeated prices keep the last size.
			if (obj.Symbol == s.Ticker && obj.Exchange == s.AuxCode)
			{
				askQuotes.Clear();
				bidQuotes.Clear();
				foreach (AskInfo ai in obj.Asks)
					askQuotes[ai.Price] = ai.Size;
				foreach (BidInfo bi in obj.Bids)
					bidQuotes[bi.Price] = bi.Size;
				PutStock();
			}
		}
		void Rithmic_AskQuote(AskInfo obj)
		{
			if (obj.Symbol == s.Ticker && obj.Exchange == s.AuxCode)
			{
				// A size of zero or less removes the price level.
				if (obj.Size > 0)
					askQuotes[obj.Price] = obj.Size;
				else
					askQuotes.Remove(obj.Price);
				// Inside a batch, only the Solo or End update publishes, so the book is sent once
				// per batch.
				if (obj.UpdateType == UpdateType.Solo || obj.UpdateType == UpdateType.End)
					PutStock();
			}
		}
		void Rithmic_BidQuote(BidInfo obj)
		{
			if (obj.Symbol == s.Ticker && obj.Exchange == s.AuxCode)
			{
				if (obj.Size > 0)
					bidQuotes[obj.Price] = obj.Size;
				else
					bidQuotes.Remove(obj.Price);
				if (obj.UpdateType == UpdateType.Solo || obj.UpdateType == UpdateType.End)
					PutStock();
			}
		}
	}

	struct RStatus
	{
		public bool MdConnected { get; set; }
		public bool IhConnected { get; set; }
		public bool TsConnected { get; set; }
		public bool AccReceived { get; set; }
		public bool IhExpected { get; set; }
		public bool TsExpected { get; set; }

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so trading needs both TsConnected and AccReceived.
		/// Example: MdConnected true, IhExpected false, TsExpected true, TsConnected true,
		/// AccReceived false gives false.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return
					MdConnected &&
					(!IhExpected || IhConnected) &&
					(!TsExpected || TsConnected && AccReceived);
			}
		}
	}

	/// <summary>
	/// done is an AutoResetEvent, so each Set releases one wait. The first wait in GetData is for
	/// the connection, the second for the data or an error.
	/// </summary>
	abstract class TnChannel<T> : RChannel
	{
		const int waitForOpen = 30000; // ms
		const int waitForDone = 60000; // ms

		protected TnChannel()
		{
			list = new List<T>();
			done = new AutoResetEvent(false);
			// Any error raised through the base Error event also ends the current wait.
			Error += delegate (string text)
			{
				error = text;
				done.Set();
			};
		}

		bool connected;
		protected List<T> list;
		protected string error;
		protected AutoResetEvent done;

		protected abstract ConnectionId ConnectionId { get; }

		protected abstract void AddHandler();
		protected abstract void RmvHandler();
		protected abstract void RequestData();

		public override void OnConnected(ConnectionId cid)
		{
			if (cid == ConnectionId)
			{
				connected = true;
				done.Set();
			}
		}
		public override void OnDisconnected(ConnectionId cid, string text)
		{
			if (cid == ConnectionId && connected)
			{
				connected = false;
				error = text;
				done.Set();
			}
		}
		public override void OnError(ConnectionId cid, string text)
		{
			if (cid == ConnectionId)
			{
				error = text;
				done.Set();
			}
		}

		/// <summary>
		/// Returns the list on success or the error text. Callers tell the two apart by type.
		/// </summary>
		public object GetData()
		{
			Rithmic.Attach(this);
			// A wait released by OnError or OnDisconnected sets error, so no data is requested.
			if (!done.WaitOne(waitForOpen))
				error = "Истекло время ожидания подключения";
			else if (error == null)
			{
				AddHandler();
				try
				{
					RequestData();
					if (!done.WaitOne(waitForDone))
						error = "Истекло время ожидания данных";
				}
				catch (Exception e)
				{
					error = e.Message;
				}
				// Handlers are removed whether the request succeeded, timed out or threw.
				RmvHandler();
			}
			object res = error == null ? (object)list : error;
			Rithmic.Detach(this);
			// Cleared so the next call starts without a stale error; the list is not cleared here.
			error = null;
			return res;
		}
	}
}
