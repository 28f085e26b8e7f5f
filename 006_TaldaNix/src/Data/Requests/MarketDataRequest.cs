using System;
using TaldaNix.Connector.Manager;

namespace TaldaNix.Data.Requests
{
	/// <summary>
	/// Запрос рыночных данных одного типа по одному инструменту, общий для всех окон.
	/// Данные от коннектора отмечают время получения в его контейнере и передаются
	/// обработчикам реального времени и в очередь; состояние уходит в <see cref="Status"/>.
	/// </summary>
	internal sealed class MarketDataRequest : DataRequest
	{
		public ConnectorContainer ConnectorContainer { get; set; }

		public readonly StatusRequest Status;

		public MarketDataRequest(StreamDataRequestType type, Security security, ConnectorContainer cc)
			: base(type, security)
		{
			ConnectorContainer = cc;
			Status = new StatusRequest(security.ToString("c/t") + " " + type + ": ");
		}

		/// <summary>
		/// Инструмент запроса; так запрос показан в списке источников проигрывателя истории.
		/// </summary>
		public override string ToString()
		{
			return Security.ToString("c / t");
		}

		public override void PutData(StreamData data)
		{
			ConnectorContainer.LastDataReceive = DateTime.UtcNow;
			RealTimePutData(data);
			DataQueue.Enqueue(data);
		}

		public override void PutStatus(StatusType type, string text)
		{
			Status.PutStatus(type, text);
		}
	}
}
