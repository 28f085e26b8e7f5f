using System.Windows.Input;

namespace TaldaNix.View
{
	/// <summary>
	/// A click on the order book: the button and the price (in ticks) of the row under the mouse.
	/// </summary>
	internal delegate void QuoteClickHandler(MouseButton button, int price);
}
