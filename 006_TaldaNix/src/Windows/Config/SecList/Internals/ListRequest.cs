using System;
using System.Collections.Generic;
using System.Windows.Threading;
using TaldaNix.Connector.Manager;
using TaldaNix.Data.Fixed;

namespace TaldaNix.Windows.Config.SecList.Internals
{
	/// <summary>
	/// Запрос списка инструментов подключения для окна выбора инструмента. Список приходит из
	/// кэша (SecCache.Read, тогда LoadedFromCache) или от коннектора; ход загрузки и результат
	/// передаются обработчикам в потоке, создавшем запрос. Отмененный запрос их не вызывает.
	/// </summary>
	internal sealed class ListRequest : SecuritiesRequest
	{
		readonly Dispatcher dispatcher;
		readonly Action<ListRequest> onProgress;
		readonly Action<ListRequest> onFinished;

		public readonly ConnectorContainer ConnectorContainer;

		public List<SecurityInfo> Result { get; private set; }
		public int Progress { get; private set; }
		public string Error { get; private set; }
		public bool LoadedFromCache { get; private set; }

		public ListRequest(Action<ListRequest> onProgress, Action<ListRequest> onFinished,
			bool refresh, ConnectorContainer connectorContainer)
		{
			this.onProgress = onProgress;
			this.onFinished = onFinished;
			ConnectorContainer = connectorContainer;
			dispatcher = Dispatcher.CurrentDispatcher;
			// Не все коннекторы вызывают Initialize перед PutInfo.
			Result = new List<SecurityInfo>();
		}

		public override void Initialize(int expectedCount)
		{
			Result = new List<SecurityInfo>(expectedCount);
		}

		public override void PutInfo(SecurityInfo info)
		{
			Result.Add(info);
		}

		public override void PutProgress(int percent)
		{
			Progress = percent;
			if (!IsCanceled)
				dispatcher.BeginInvoke(DispatcherPriority.Normal, onProgress, this);
		}

		/// <summary>
		/// Список полностью прочитан из кэша; окно показывает его само, без Complete.
		/// </summary>
		public void ReadCacheDone()
		{
			LoadedFromCache = true;
		}

		public override void Complete()
		{
			if (!IsCanceled)
				dispatcher.BeginInvoke(DispatcherPriority.Normal, onFinished, this);
		}

		public override void SetError(string text)
		{
			Error = text;
			Complete();
		}

		public void Cancel()
		{
			IsCanceled = true;
		}
	}
}
