using System;
using System.Collections.Generic;
using TaldaNix.Data.Fixed;

namespace TaldaNix.Data.History
{
	/// <summary>
	/// Запрос истории сделок к коннектору: по одному <see cref="HistoryDealRequest"/> на инструмент.
	/// Коннектор завершает его из своего потока; итог обрабатывается в главном потоке.
	/// </summary>
	internal sealed class ConnectorHistoryRequest : DealHistoryRequest
	{
		private readonly List<HistoryDealRequest> requests = new List<HistoryDealRequest>();
		private readonly Action onFinished;
		private readonly InternalEvent finishedEvent;
		private volatile string errorText;

		/// <summary>Текст ошибки или null, если запрос выполнен.</summary>
		public string Error { get; private set; }

		public ConnectorHistoryRequest(HistoryHandler[] handlers, Action onFinished)
		{
			this.onFinished = onFinished;
			var bySecurity = new Dictionary<string, List<HistoryHandler>>();
			var order = new List<Security>();
			foreach (HistoryHandler h in handlers) {
				List<HistoryHandler> list;
				if (!bySecurity.TryGetValue(h.Security.Entry, out list)) {
					bySecurity.Add(h.Security.Entry, list = new List<HistoryHandler>());
					order.Add(h.Security);
				}
				list.Add(h);
			}
			foreach (Security s in order)
				requests.Add(new HistoryDealRequest(s, bySecurity[s.Entry].ToArray()));
			finishedEvent = new InternalEvent(Finished);
		}

		public override IEnumerator<StreamDataRequest> GetEnumerator()
		{
			foreach (HistoryDealRequest r in requests)
				yield return r;
		}

		public override void Complete()
		{
			finishedEvent.Generate();
		}

		public override void SetError(string text)
		{
			errorText = text ?? string.Empty;
			finishedEvent.Generate();
		}

		/// <summary>Прерывает загрузку; позднее завершение от коннектора ничего не делает.</summary>
		public void Cancel()
		{
			if (IsCanceled) return;
			IsCanceled = true;
			foreach (HistoryDealRequest r in requests)
				r.Cancel();
		}

		private void Finished()
		{
			if (IsCanceled) return;
			if (errorText != null) {
				Error = errorText;
				Cancel();
			} else {
				IsCanceled = true;
				foreach (HistoryDealRequest r in requests)
					r.Finish();
			}
			onFinished();
		}
	}
}
