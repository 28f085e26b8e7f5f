using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.HLevels
{
	/// <summary>
	/// Перья горизонтальных уровней: последние сделки покупки и продажи, лучшие аск и бид,
	/// заявки, локальные и внешние стопы, цена позиции и дневные лимиты цены.
	/// </summary>
	[FinishInit]
	internal struct HLevelsScheme
	{
		[PenNode, PenInitValue("#9F32CD32", 1)] public Pen BuyPen;
		[PenNode, PenInitValue("#9FFA8072", 1)] public Pen SellPen;
		[PenNode, PenInitValue("#7FFF69B4", 1)] public Pen AskPen;
		[PenNode, PenInitValue("#7F3CB371", 1)] public Pen BidPen;
		[PenNode, PenInitValue("Cyan", 1)] public Pen OrderPen;
		[PenNode, PenInitValue("Orange", 1)] public Pen LocalStopPen;
		[PenNode, PenInitValue("HotPink", 1)] public Pen ExternalStopPen;
		[PenNode, PenInitValue("Blue", 1)] public Pen PositionPen;
		[PenNode, PenInitValue("Red", 2)] public Pen LoLimitPen;
		[PenNode, PenInitValue("Red", 2)] public Pen HiLimitPen;

		/// <summary>
		/// The argument is unused: a struct cannot declare a parameterless constructor. All pens
		/// start null and come from the init attributes.
		/// </summary>
		public HLevelsScheme(object initialize)
		{
			BuyPen = null;
			SellPen = null;
			AskPen = null;
			BidPen = null;
			OrderPen = null;
			LocalStopPen = null;
			ExternalStopPen = null;
			PositionPen = null;
			LoLimitPen = null;
			HiLimitPen = null;
		}
	}
}
