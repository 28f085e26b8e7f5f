namespace TaldaNix.Data.Fixed
{
	/// <summary>
	/// Запрос списка инструментов; коннектор передает их по одному через PutInfo и сообщает,
	/// сколько секунд список можно хранить (SetDataTtl).
	/// </summary>
	public abstract class SecuritiesRequest : FixedDataRequest
	{
		/// <summary>Время жизни полученного списка в секундах; 0 - не хранить.</summary>
		public int ResultTtl { get; private set; }

		protected SecuritiesRequest() : base(FixedDataType.Securities) { }

		public abstract void PutInfo(SecurityInfo info);

		public void SetDataTtl(int seconds)
		{
			ResultTtl = seconds;
		}
	}
}
