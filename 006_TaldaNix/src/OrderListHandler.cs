using System.Collections.ObjectModel;
using TaldaNix.Data;

namespace TaldaNix
{
	/// <summary>
	/// Сообщает об изменении списка собственных заявок на цене <paramref name="price"/> (в тиках).
	/// </summary>
	internal delegate void OrderListHandler(int price, ReadOnlyCollection<OwnOrder> orders);
}
