namespace TaldaNix.Data.Fixed
{
	/// <summary>Тип разового запроса данных.</summary>
	public enum FixedDataType
	{
		Securities,
		Accounts,
		DealHistory
	}
}
