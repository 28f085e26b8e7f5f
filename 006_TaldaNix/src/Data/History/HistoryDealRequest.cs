using System;
using System.Collections.Generic;
using System.Threading;
using TaldaNix.Data.Provider;
using TaldaNix.Data.Requests;
using TaldaNix.Lists;


namespace TaldaNix.Data.History
{
	/// <summary>
	/// Запрос на получение сделок за какой-то период до текущего момента с переходом на online данные.
	/// </summary>
	internal sealed class HistoryDealRequest : StreamDataRequest
	{
		#region Поля

		private readonly HistoryHandler[] handlers;

		#region Оперативная загрузка

		// Очередь обработки.
		private readonly OneWayNode<StreamData>.SynchronizedList queue;
		// Online данные онлайновой части
		private readonly Queue<StreamData> onlineQueue;
		// Запрос для online части
		private readonly MarketDataRequest onlineRequest;

		/// <summary>
		/// Таймер порции данных.
		/// </summary>
		private readonly Timer portionTimer;
		// True, если таймер сработал и порция закончилась.
		private bool portionExceeded;

		#endregion

		// Истина, когда "история" закончилась.
		private bool isFinished;
		// Последнее обработанная сделка.
		private Deal lastDeal = Deal.Empty;

		#endregion

		#region Открытые члены

		/// <summary>
		/// Конструктор.
		/// </summary>
		public HistoryDealRequest(Security security, HistoryHandler[] handlers)
			: base (StreamDataRequestType.Deals, security)
		{
			this.handlers = handlers;

			this.queue = new OneWayNode<StreamData>.SynchronizedList();
			this.onlineQueue = new Queue<StreamData>();

			// The timer only raises a flag. The loop in ProcessQueuePortion checks it after each
			// deal, so a portion always handles at least one deal.
			this.portionTimer = new Timer(delegate { portionExceeded = true; });

			using (SubscribeContext context = DataProvider.Subscribe(this.Type, this.Security))
			{
				this.onlineRequest = context.Request;
				// Live deals are buffered from the moment of construction, so none are lost while
				// history is still loading.
				this.onlineRequest.SafeHandler += this.onlineQueue.Enqueue;

				for (int i = 0; i < handlers.Length; i++)
				{
					this.onlineRequest.Status.Disconnected += handlers[i].ErrorHandler;
					this.onlineRequest.Status.Error += handlers[i].ErrorHandler;
				}
			}

			// И в любом случае сообщаем, что загрузка началась.
			for (int i = 0; i < handlers.Length; i++)
				handlers[i].LoadStarting(true);
			
			// ProcessQueue runs repeatedly on the refresher until Cancel unregisters it.
			Refresher.Fast.Register(ProcessQueue);
		}

		#endregion

		#region Закрытые члены

		/// <summary>
		/// Обрабатывает основной массив data в цикле, пока ( data.Next != null )
		/// и пока не сработал таймер очерди обработки.
		/// </summary>
		private void ProcessQueuePortion(StreamData data)
		{
			while (true)
			{
				for (int i = 0; i < handlers.Length; i++)
					handlers[i].DealHandler(data);

				// The current item is saved in lastDeal so that the next call can resume from
				// lastDeal.Next. This assumes every item in the chain is a Deal.
				if (data.Next == null || portionExceeded)
				{
					this.lastDeal = (Deal)data;
					return;
				}
				data = data.Next;
			}
		}

		/// <summary>
		/// Обрабатывает очередь сделок.
		/// </summary>
		private void ProcessQueue()
		{
			portionExceeded = false;
			// Each tick starts a fresh one-shot budget of HistoryTimePortion. Timeout.Infinite
			// disables repeating.
			portionTimer.Change(Env.Workspace.HistoryTimePortion, Timeout.Infinite);

			// Items appended after the chain's tail was processed are picked up first, before any
			// new root is taken from the queue.
			if (this.lastDeal.Next != null)
			{
				ProcessQueuePortion(this.lastDeal.Next);
				if (this.portionExceeded)
					return;
			}

			if (queue.DataExist)
			{
				ProcessQueuePortion(queue.TakeRoot());
				if (portionExceeded)
					return;
			}

			// The switch to live data happens only after Finish, and only on a tick where the
			// history queue was fully drained without running out of time.
			if (isFinished)
			{
				while (onlineQueue.Count > 0)
				{
					// Проверка на случай, если первые сделки в очереди полностью покрывается историей
					Deal data = (Deal)onlineQueue.Dequeue();
					// Live deals whose Id is not above the last history deal are dropped. For
					// example, if history ends at Id 100, live deals 99 and 100 are skipped and
					// 101 is delivered. The loop stops at the first newer deal.
					if (this.lastDeal.Id < data.Id)
					{
						for (int i = 0; i < handlers.Length; i++)
							handlers[i].DealHandler(data);
						break;
					}
				}

				while (onlineQueue.Count > 0)
				{
					Deal data = (Deal)onlineQueue.Dequeue();
					for (int i = 0; i < handlers.Length; i++)
						handlers[i].DealHandler(data);
				}

				// Cancel also tells every handler that loading has finished.
				Cancel();
			}
		}

		#endregion

		#region Пользовательские

		/// <summary>
		/// Помещает данные в очередь на обработку.
		/// </summary>
		public override void PutData(StreamData data)
		{
			queue.Add(data);
		}

		/// <summary>
		/// Отправляет статусное сообщение.
		/// </summary>
		public override void PutStatus(StatusType type, string text)
		{
			// Statuses are routed through the online request's Status, so they reach the
			// ErrorHandler subscriptions added in the constructor.
			this.onlineRequest.Status.PutData(new StatusInfo(onlineRequest.Status, type, text));
		}

		/// <summary>
		/// Сообщает, что все данные истории получены, т.е. что с каждым сообщением из очереди можно
		/// производить доступ к внешним данным.
		/// </summary>
		public void Finish()
		{
			isFinished = true;
		}

		/// <summary>
		/// Немедленное внезапное прерывание загрузки, например, по событию провайдера.
		/// </summary>
		public void Cancel()
		{
			// Unregistering from the refresher comes first, so ProcessQueue cannot run while the
			// queue and handlers are being taken apart.
			Refresher.Fast.Unregister(ProcessQueue);
			// Теперь ничто не подсыпает свежих данных в очередь, и мы можем отписаться от провайдера.
			this.onlineRequest.SafeHandler -= this.onlineQueue.Enqueue;
			for (int i = 0; i < handlers.Length; i++)
			{
				this.onlineRequest.Status.Disconnected -= handlers[i].ErrorHandler;
				this.onlineRequest.Status.Error -= handlers[i].ErrorHandler;
			}

			for (int i = 0; i < handlers.Length; i++)
				handlers[i].LoadFinished();

			// Releases the subscription acquired in the constructor.
			DataProvider.Unsubscribe(this.Type, this.Security).Dispose();
		}

		#endregion
	}
}
