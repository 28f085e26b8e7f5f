using TaldaNix.Context;


namespace TaldaNix.Data.Requests
{
	/// <summary>
	/// Запрос локальных данных: сообщений, сделок по собственным заявкам и т.п.
	/// </summary>
	internal sealed class LocalDataRequest : DataRequest
	{
		#region Открытые члены

		public readonly LocalDataType LocalDataType;
		public readonly WindowContext WindowContext;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public LocalDataRequest(LocalDataType localDataType, Security security, WindowContext wc)
				: base(StreamDataRequestType.None, security)
		{
			this.LocalDataType = localDataType;
			this.WindowContext = wc;
		}

		/// <summary>
		/// Строка с идентификатором окна, которым создан запрос, и инструментом.
		/// </summary>
		public override string ToString()
		{
			// Shows the creating window's id followed by the security formatted as " c / t".
			return WindowContext.IdText + base.Security.ToString(" c / t");
		}

		// Передает данные обработчикам реального времени и помещает их в очередь.
		public override void PutData(StreamData data)
		{
			// Real-time handlers get the data before it is queued, so they see it first.
			RealTimePutData(data);
			DataQueue.Enqueue(data);
		}

		#endregion
	}
}
