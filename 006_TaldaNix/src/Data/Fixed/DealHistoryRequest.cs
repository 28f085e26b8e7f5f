using System.Collections;
using System.Collections.Generic;


namespace TaldaNix.Data.Fixed
{
	/// <summary>
	/// Определяет перечисляемый набор запросов потоковых данных <see cref="TaldaNix.Data.StreamDataRequest" />.
	/// </summary>
	public abstract class DealHistoryRequest : FixedDataRequest, IEnumerable<StreamDataRequest>
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		protected DealHistoryRequest() : base(FixedDataType.DealHistory)
		{}

		/// <summary>
		/// Enumerates the per-security deal requests that make up this history request.
		/// </summary>
		public abstract IEnumerator<StreamDataRequest> GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
