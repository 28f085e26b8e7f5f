using System;
using TaldaNix.Context.Internals;
using TaldaNix.Data;
using TaldaNix.Data.Provider;
using TaldaNix.Data.Requests;
using TaldaNix.Data.History;
using TaldaNix.Context.Statuses;
using TaldaNix.Shared;


namespace TaldaNix.Context
{
	/// <summary>
	/// Предоставляет вспомогательные данные, необходимые конкретному окну TaldaNix (контексту): ленту сообщений, статус и список заявок.
	/// </summary>
	internal sealed class WindowDataProvider : IDisposable
	{
		#region Поля

		/// <summary>
		/// Контекст окна.
		/// </summary>
		private readonly WindowContext wc;

		/// <summary>
		/// Запрос локальных данных для ленты сообщений.
		/// </summary>
		private readonly TaldaNix.Data.Requests.LocalDataRequest messagesRequest;

		#endregion

		#region События

		/// <summary>
		/// События, связанные с лентой сообщений.
		/// </summary>
		public event StreamDataHandler MessageHandler
		{
			add { this.messagesRequest.SafeHandler += value; }
			remove { this.messagesRequest.SafeHandler -= value; }
		}

		/// <summary>
		/// События, связанные с обновлением и пересчетом спредов.
		/// </summary>
		public event QuotesHandler SpreadHandler
		{
			add { ArrayUtils.AddItem(ref this.spreadHandlers, value); }
			remove { ArrayUtils.RemoveItem(ref this.spreadHandlers, value); }
		}
		/// <summary>
		/// Массив обработчиков для SpreadHandler.
		/// </summary>
		private QuotesHandler[] spreadHandlers;

		#endregion

		#region Свойства

		/// <summary>
		/// Последние котировки.
		/// </summary>
		public TaldaNix.Data.Quotes LastQuotes
		{
			get { return lastQuotes; }
			private set { lastQuotes = value; }
		}
		Quotes lastQuotes;
		/// <summary>
		/// Последняя сделка.
		/// </summary>
		public TaldaNix.Data.Deal LastDeal
		{
			get { return lastDeal; }
			private set { lastDeal = value; }
		}
		Deal lastDeal;
		/// <summary>
		/// Последняя информационная строка.
		/// </summary>
		public TaldaNix.Data.AuxInfo LastAuxInfo
		{
			get { return lastAuxInfo; }
			private set { lastAuxInfo = value; }
		}
		AuxInfo lastAuxInfo;

		/// <summary>
		/// Возвращает среднюю цену открытия позиции, не учитывающую сделки по закрытию.
		/// </summary>
		public double GeneralPosPrice
		{
			get;
			private set;
		}
		/// <summary>
		/// Возвращает среднюю цену открытия позиции, учитывающую сделки по закрытию.
		/// </summary>
		public double ReducedPosPrice
		{
			get;
			private set;
		}

		#endregion

		#region Открытые члены

		/// <summary>
		/// Статус.
		/// </summary>
		public readonly ProviderStatus Status;
		/// <summary>
		/// Список заявок.
		/// </summary>
		public readonly OrderList OrderList;
		/// <summary>
		/// Получает внутреннюю сделки по собственным заявкам.
		/// </summary>
		public readonly LocalRequestWrapper OwnTrades;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public WindowDataProvider(WindowContext wc)
		{
			this.wc = wc;

			this.spreadHandlers = new QuotesHandler[0];

			this.Status = new ProviderStatus("Входящие данные", wc);

			// The message request is bound to Security.Empty, so it is created once here and is
			// not rebuilt when the window's security changes; only Dispose removes it.
			this.messagesRequest = DataProvider.CreateLocalRequest(LocalDataType.Message, Security.Empty, wc); // навсегда создаем этот запрос, он не нужен при смене инструмента
			this.OrderList = new OrderList(wc.Settings.Security, wc);
			this.OwnTrades = new LocalRequestWrapper(LocalDataType.OwnTrade, wc.Settings.Security, wc);

			// Subscriptions start only after Status, OrderList and OwnTrades exist, because
			// Initialize registers handlers with Status and attaches to OwnTrades.Request.
			Initialize(wc.Settings.Security);
			wc.ContextChanged += this.ContextChanged;
		}

		/// <summary>
		/// Деструктор.
		/// </summary>
		public void Dispose()
		{
			// Unsubscribing uses the current security, which matches the one used in the last
			// Initialize, because ContextChanged always re-initializes with the new security.
			Uninitialize(wc.Settings.Security);
			this.OrderList.Dispose();
			this.OwnTrades.Dispose();
			DataProvider.RemoveLocalRequest(this.messagesRequest);
			this.Status.Dispose();
			wc.ContextChanged -= ContextChanged;
		}

		#endregion

		#region Закрытые члены

		/// <summary>
		/// Переинициализация.
		/// </summary>
		private void Initialize(Security security)
		{
			// All cached values are reset so that nothing from the previous security shows up
			// before the first update for the new one arrives.
			this.LastQuotes = Quotes.Empty;
			this.LastDeal = Deal.Empty;
			this.LastAuxInfo = AuxInfo.Empty;
			this.GeneralPosPrice = 0;
			this.ReducedPosPrice = 0;
			
			this.Status.SetMainSecurity(security);
			
			// Quotes go through SafeHandler while deals and aux info go through RealTimeHandler;
			// the Unsubscribe calls must use the same kind, or the handler stays attached.
			SubscribeSafe(StreamDataRequestType.Quotes, security, QuotesHandler);
			SubscribeRealTime(StreamDataRequestType.Deals, security, DealHandler);
			SubscribeRealTime(StreamDataRequestType.AuxInfo, security, AuxInfoHandler);

			// This is attached to the request currently held by OwnTrades, so it must be detached
			// before UpdateRequest replaces that request.
			this.OwnTrades.Request.RealTimeHandler += PosPriceHandler;
		}

		/// <summary>
		/// Деинициализация предыдущего набора.
		/// </summary>
		private void Uninitialize(Security security)
		{
			this.OwnTrades.Request.RealTimeHandler -= PosPriceHandler;

			UnsubscribeSafe(StreamDataRequestType.Quotes, security, QuotesHandler);
			UnsubscribeRealTime(StreamDataRequestType.Deals, security, DealHandler);
			UnsubscribeRealTime(StreamDataRequestType.AuxInfo, security, AuxInfoHandler);
		}

		#endregion

		#region Пользовательские

		/// <summary>
		/// Обработчик котировок.
		/// </summary>
		private void QuotesHandler(StreamData data)
		{
			// Spread handlers fire only when Ask or Bid changes; quote updates that leave both the
			// same are stored without notifying anyone.
			Quotes oldQuotes = this.LastQuotes;
			this.LastQuotes = (Quotes)data;
			if (this.LastQuotes.Ask != oldQuotes.Ask ||
					this.LastQuotes.Bid != oldQuotes.Bid)
			{
				for (int i = 0; i < this.spreadHandlers.Length; i++)
					this.spreadHandlers[i](this.LastQuotes);
			}
		}

		/// <summary>
		/// Обработчик новой сделки.
		/// </summary>
		private void DealHandler(StreamData data)
		{
			this.LastDeal = (Deal)data;
		}

		/// <summary>
		/// Обработчик последней информационной строки.
		/// </summary>
		private void AuxInfoHandler(StreamData data)
		{
			this.LastAuxInfo = (AuxInfo)data;
		}

		/// <summary>
		/// Copies both position prices from the latest own trade as they stand, with no averaging
		/// done here.
		/// </summary>
		private void PosPriceHandler(StreamData data)
		{
			OwnTrade ownTrade = (OwnTrade)data;
			this.GeneralPosPrice = ownTrade.GeneralPosPrice;
			this.ReducedPosPrice = ownTrade.ReducedPosPrice;
		}

		/// <summary>
		/// Обработчик изменения контекста.
		/// </summary>
		private void ContextChanged(WindowContext wc, WindowContextEventArgs e)
		{
			if (e.SecurityChanged)
			{
				// The order matters. Unsubscribe from the old security, then move OrderList and
				// OwnTrades, then subscribe to the new one. Unsubscribing after UpdateRequest
				// would detach PosPriceHandler from the wrong request.
				Uninitialize(e.OldSettings.Security);
				this.OrderList.UpdateSecurity(wc.Settings.Security, wc);
				this.OwnTrades.UpdateRequest(LocalDataType.OwnTrade, wc.Settings.Security, wc);
				Initialize(wc.Settings.Security);				
			}
		}

		/// <summary>
		/// Помещает сообщения в ленту.
		/// </summary>
		public void PutMessage(MessageType type, string text)
		{
			messagesRequest.PutData(new Message(messagesRequest, DateTime.Now, type, text));
		}

		#region Доступ к провайдеру

		/// <summary>
		/// Подписывается на потоковые данные. Все отчеты о статусе перенаправляются в Status.
		/// </summary>
		/// <param name="type">Тип данных.</param>
		/// <param name="s">Инструмент.</param>
		/// <param name="handler">Обработчик.</param>
		public void SubscribeRealTime(StreamDataRequestType type, Security s, StreamDataHandler handler)
		{
			// The handler is registered with Status before it is attached to the request, so
			// status reports for this subscription reach Status from the start.
			using (SubscribeContext context = DataProvider.Subscribe(type, s))
			{
				this.Status.RegisterHandler(context.Request, handler);
				context.Request.RealTimeHandler += handler;
			}
		}

		// для QuotesHandler
		public void SubscribeSafe(StreamDataRequestType type, Security s, StreamDataHandler handler)
		{
			using (SubscribeContext context = DataProvider.Subscribe(type, s))
			{
				this.Status.RegisterHandler(context.Request, handler);
				context.Request.SafeHandler += handler;
			}
		}

		/// <summary>
		/// Отписывается от потоковых данных, снимает обработчик статуса от Status.
		/// </summary>
		/// <param name="type">Тип данных.</param>
		/// <param name="s">Инструмент.</param>
		/// <param name="handler">Обработчик.</param>
		public void UnsubscribeRealTime(StreamDataRequestType type, Security s, StreamDataHandler handler)
		{
			using (UnsubscribeContext context = DataProvider.Unsubscribe(type, s))
			{
				// If Unsubscribe returns no request, there is nothing to detach and Status is left
				// untouched.
				if (context.Request != null)
				{
					context.Request.RealTimeHandler -= handler;
					this.Status.UnregisterHandler(context.Request, handler);
				}
			}
		}

		// для QuotesHandler
		public void UnsubscribeSafe(StreamDataRequestType type, Security s, StreamDataHandler handler)
		{
			using (UnsubscribeContext context = DataProvider.Unsubscribe(type, s))
			{
				if (context.Request != null)
				{
					context.Request.SafeHandler -= handler;
					this.Status.UnregisterHandler(context.Request, handler);
				}
			}
		}

		#endregion

		#region Исторические данные

		/// <summary>
		/// Status.OnError is the error callback, so history errors appear in this window's status.
		/// The caller must pass the result to DetachHistoryHandler when it is done.
		/// </summary>
		public HistoryHandler CreateHistoryHandler(Security security, StreamDataHandler dataHandler, Action<bool> onStarting, Action onFinished)
		{
			HistoryHandler handler = new HistoryHandler(security, dataHandler, onStarting, onFinished, this.Status.OnError);
			HistoryLoader.Attach(handler);
			return handler;
		}

		/// <summary>
		/// Отсоединяет обработчик исторических данных от загрузчика.
		/// </summary>
		public void DetachHistoryHandler(HistoryHandler handler)
		{
			HistoryLoader.Detach(handler);
		}

		#endregion

		#endregion
	}
}
