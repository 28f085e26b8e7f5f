/*
 * Reads an old-format scheme file into StatSettings with XmlSerializer, then copies its values
 * onto a new WindowScheme one section at a time. If reading or deserializing fails, a message box
 * is shown and null is returned, so callers must check for null. The old format has fewer entries
 * than the new scheme, so several targets share one source. QuoteTextBrush fills all order book
 * text. InfoTextBrush serves as the text brush in both PositionInfo and OrdersInfo.
 * StopOrderBrush, StopOrderPen and HStopPen cover both local and external stops. VSplitter2Pen is
 * reused for the order book separator, the cluster grid and the splitter.
 */
using System;
using System.Windows.Media;
using System.Xml.Serialization;
using System.IO;
using System.Windows;

namespace TaldaNix.Workspace.OldScheme
{
	internal static class SchemeConverter
	{
		public const string OldExt = "sc";

		public static WindowScheme LoadFromOldFile(string fileName)
		{
			StatSettings ts;

			// Every exception is caught here, whether from opening the file or from bad XML, and
			// the method returns null instead of throwing.
			try {
				using (Stream s = File.OpenRead(fileName)) {
					XmlSerializer xml = new XmlSerializer(typeof(StatSettings));
					ts = (StatSettings)xml.Deserialize(s);
				}
			}
			catch (Exception ex) {
				// The message shows the file name and the exception text with the Hand icon;
				// nothing is logged.
				Program.ShowMessage("Ошибка загрузки файла '" + fileName + "':\n" + ex.Message, MessageBoxImage.Hand);
				return null;
			}

			// Properties not assigned below keep the values the WindowScheme constructor gives
			// them.
			WindowScheme wscheme = new WindowScheme();

			// These explicit casts run outside the try block. If a stored brush is not a
			// SolidColorBrush, or a pen value is not a Pen, the InvalidCastException goes to the
			// caller rather than the message box.
			wscheme.BackBrush = (SolidColorBrush)ts.BackBrush;
			wscheme.TextHMargin = ts.TextHMargin;
			wscheme.TextVMargin = ts.TextVMargin;

			wscheme.OrderBook.FreeBackBrush = (SolidColorBrush)ts.FreeQuoteBrush;
			// One text brush from the old file colours every price and volume label in the order
			// book: free, spread, ask, bid and best levels.
			wscheme.OrderBook.FreePriceBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.SpreadBackBrush = (SolidColorBrush)ts.SpreadQuoteBrush;
			wscheme.OrderBook.SpreadPriceBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.AskBackBrush = (SolidColorBrush)ts.AskQuoteBrush;
			wscheme.OrderBook.AskPriceBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.AskVolumeBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.BidBackBrush = (SolidColorBrush)ts.BidQuoteBrush;
			wscheme.OrderBook.BidPriceBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.BidVolumeBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.BestAskBackBrush = (SolidColorBrush)ts.BestAskQuoteBrush;
			wscheme.OrderBook.BestAskPriceBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.BestAskVolumeBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.BestBidBackBrush = (SolidColorBrush)ts.BestBidQuoteBrush;
			wscheme.OrderBook.BestBidPriceBrush = (SolidColorBrush)ts.QuoteTextBrush;
			wscheme.OrderBook.BestBidVolumeBrush = (SolidColorBrush)ts.QuoteTextBrush;
			// The two fill brushes map in order to the first and second volume fill.
			wscheme.OrderBook.VolumeFillBrush1 = (SolidColorBrush)ts.VolumeFillBrush;
			wscheme.OrderBook.VolumeFillBrush2 = (SolidColorBrush)ts.VolumeFillBrush2;
			wscheme.OrderBook.FillMargin = ts.VolumeFillMargin;
			// The selector fill is always Transparent; only its pen comes from the file.
			wscheme.OrderBook.SelectorBrush = Brushes.Transparent;
			wscheme.OrderBook.SelectorPen = (Pen)ts.SelectorPen;
			// The same VSplitter2Pen also becomes the cluster grid pen and the splitter's second
			// pen further down.
			wscheme.OrderBook.SeparatorPen = (Pen)ts.VSplitter2Pen;
			wscheme.OrderBook.SpreadString = ts.SpreadString;

			wscheme.TickerTape.BuyBackBrush = (SolidColorBrush)ts.TapeBuyBrush;
			// One TapeTextBrush serves both buy and sell prints.
			wscheme.TickerTape.BuyTextBrush = (SolidColorBrush)ts.TapeTextBrush;
			wscheme.TickerTape.SellBackBrush = (SolidColorBrush)ts.TapeSellBrush;
			wscheme.TickerTape.SellTextBrush = (SolidColorBrush)ts.TapeTextBrush;
			wscheme.TickerTape.BallPen = (Pen)ts.TapeBallPen;
			wscheme.TickerTape.RectPen = (Pen)ts.TapeRectPen;
			wscheme.TickerTape.GraphPen = (Pen)ts.TapeGraphPen;
			// The three print widths, distance, radius, shift and aggregation limit are copied as
			// plain values with no cast.
			wscheme.TickerTape.PrintWidth1 = ts.TapePrintWidth1;
			wscheme.TickerTape.PrintWidth2 = ts.TapePrintWidth2;
			wscheme.TickerTape.PrintWidth3 = ts.TapePrintWidth3;
			wscheme.TickerTape.PrintDistance = ts.TapePrintDistance;
			wscheme.TickerTape.RectRadius = ts.TapeRectRadius;
			wscheme.TickerTape.BlankShift = ts.TapeBlankShift;
			wscheme.TickerTape.AggrMaxIdDiff = ts.TapeAggrMaxIdDiff;

			wscheme.GrowingVolume.AskBrush = (SolidColorBrush)ts.GrowingAskBrush;
			wscheme.GrowingVolume.AskPen = (Pen)ts.GrowingAskPen;
			wscheme.GrowingVolume.BidBrush = (SolidColorBrush)ts.GrowingBidBrush;
			wscheme.GrowingVolume.BidPen = (Pen)ts.GrowingBidPen;

			// The old file calls these "Totals"; they fill the TotalVolume section.
			wscheme.TotalVolume.BackBrush = (SolidColorBrush)ts.TotalsBkgBrush;
			wscheme.TotalVolume.BorderPen = (Pen)ts.TotalsBorderPen;
			wscheme.TotalVolume.AskMeterBrush = (SolidColorBrush)ts.TotalAskMeterBrush;
			wscheme.TotalVolume.BidMeterBrush = (SolidColorBrush)ts.TotalBidMeterBrush;
			wscheme.TotalVolume.AskTextBrush = (SolidColorBrush)ts.TotalAskTextBrush;
			wscheme.TotalVolume.BidTextBrush = (SolidColorBrush)ts.TotalBidTextBrush;

			// The guide graph has its own centering values, separate from the window-level
			// centering set near the end.
			wscheme.GuideGraph.Pen = (Pen)ts.GuideGraphPen;
			wscheme.GuideGraph.CenteringStart = ts.GuideCenteringStart;
			wscheme.GuideGraph.CenteringMin = ts.GuideCenteringMin;
			wscheme.GuideGraph.CenteringDiv = ts.GuideCenteringDiv;
			wscheme.GuideGraph.CenteringShift = ts.GuideCenteringShift;

			// Bull and bear each get a normal brush and an overload brush, plus the balance brush,
			// pen and ratios.
			wscheme.MarketTone.BackBrush = (SolidColorBrush)ts.ToneBkgBrush;
			wscheme.MarketTone.BorderPen = (Pen)ts.ToneBorderPen;
			wscheme.MarketTone.BullBrush = (SolidColorBrush)ts.ToneBullBrush;
			wscheme.MarketTone.BullOvrBrush = (SolidColorBrush)ts.ToneBullOvrBrush;
			wscheme.MarketTone.BearBrush = (SolidColorBrush)ts.ToneBearBrush;
			wscheme.MarketTone.BearOvrBrush = (SolidColorBrush)ts.ToneBearOvrBrush;
			wscheme.MarketTone.BalanceBrush = (SolidColorBrush)ts.ToneBalanceBrush;
			wscheme.MarketTone.BalancePen = (Pen)ts.ToneBalancePen;
			wscheme.MarketTone.OverloadMargin = ts.ToneOverloadMargin;
			wscheme.MarketTone.BalanceXRatio = ts.ToneBalanceXRatio;
			wscheme.MarketTone.BalanceYRatio = ts.ToneBalanceYRatio;
			wscheme.MarketTone.DecreaseInterval = ts.ToneDecreaseInterval;

			// The profit and loss brushes come from ResultPBrush and ResultLBrush.
			wscheme.PositionInfo.BackBrush = (SolidColorBrush)ts.PositionBrush;
			wscheme.PositionInfo.BorderPen = (Pen)ts.PositionPen;
			wscheme.PositionInfo.TextBrush = (SolidColorBrush)ts.InfoTextBrush;
			wscheme.PositionInfo.ProfitBrush = (SolidColorBrush)ts.ResultPBrush;
			wscheme.PositionInfo.LossBrush = (SolidColorBrush)ts.ResultLBrush;
			wscheme.PositionInfo.ResultPen = (Pen)ts.ResultPen;

			// The old format has one stop-order look, so local and external orders get the same
			// brush and pen. All three text brushes use InfoTextBrush.
			wscheme.OrdersInfo.OrderBrush = (SolidColorBrush)ts.OrderBrush;
			wscheme.OrdersInfo.OrderPen = (Pen)ts.OrderPen;
			wscheme.OrdersInfo.OrderTextBrush = (SolidColorBrush)ts.InfoTextBrush;
			wscheme.OrdersInfo.LocalBrush = (SolidColorBrush)ts.StopOrderBrush;
			wscheme.OrdersInfo.LocalPen = (Pen)ts.StopOrderPen;
			wscheme.OrdersInfo.LocalTextBrush = (SolidColorBrush)ts.InfoTextBrush;
			wscheme.OrdersInfo.ExternalBrush = (SolidColorBrush)ts.StopOrderBrush;
			wscheme.OrdersInfo.ExternalPen = (Pen)ts.StopOrderPen;
			wscheme.OrdersInfo.ExternalTextBrush = (SolidColorBrush)ts.InfoTextBrush;

			// The selected-order colours become the selector; the outline colours become the drag
			// target.
			wscheme.OrderMover.SelectorBrush = (SolidColorBrush)ts.OrderSelectedBrush;
			wscheme.OrderMover.SelectorPen = (Pen)ts.OrderSelectedPen;
			wscheme.OrderMover.TargetBrush = (SolidColorBrush)ts.OrderOutlineBrush;
			wscheme.OrderMover.TargetPen = (Pen)ts.OrderOutlinePen;

			wscheme.Highlighter.MouseLevelBrush = (SolidColorBrush)ts.HlMouseBrush;
			wscheme.Highlighter.MouseLevelPen = (Pen)ts.HlMousePen;
			wscheme.Highlighter.FixedLevelBrush = (SolidColorBrush)ts.HlLevelBrush;
			wscheme.Highlighter.FixedLevelPen = (Pen)ts.HlLevelPen;

			wscheme.HLevels.BuyPen = (Pen)ts.HDealBuyPen;
			wscheme.HLevels.SellPen = (Pen)ts.HDealSellPen;
			wscheme.HLevels.AskPen = (Pen)ts.HSpreadAskPen;
			wscheme.HLevels.BidPen = (Pen)ts.HSpreadBidPen;
			wscheme.HLevels.OrderPen = (Pen)ts.HOrderPen;
			// Local and external stop levels share HStopPen.
			wscheme.HLevels.LocalStopPen = (Pen)ts.HStopPen;
			wscheme.HLevels.ExternalStopPen = (Pen)ts.HStopPen;
			wscheme.HLevels.PositionPen = (Pen)ts.HPositionPen;
			wscheme.HLevels.LoLimitPen = (Pen)ts.HLoLimitPen;
			wscheme.HLevels.HiLimitPen = (Pen)ts.HHiLimitPen;

			// Pen2 reuses the pen already given to the order book separator.
			wscheme.VSplitter.Pen1 = (Pen)ts.VSplitter1Pen;
			wscheme.VSplitter.Pen2 = (Pen)ts.VSplitter2Pen;
			wscheme.VSplitter.DragLinePen = (Pen)ts.VDragLinePen;
			wscheme.VSplitter.Sensitivity = ts.VSplitterSensitivity;

			// Messenger colours, margin, fade timing and message limit are copied field by field.
			wscheme.Messenger.BodyBrush = (SolidColorBrush)ts.MsgrBodyBrush;
			wscheme.Messenger.BodyPen = (Pen)ts.MsgrBodyPen;
			wscheme.Messenger.LockBrush = (SolidColorBrush)ts.MsgrLockBrush;
			wscheme.Messenger.LockPen = (Pen)ts.MsgrLockPen;
			wscheme.Messenger.HeaderBrush = (SolidColorBrush)ts.MsgrHeaderBrush;
			wscheme.Messenger.ErrorBrush = (SolidColorBrush)ts.MsgrErrorBrush;
			wscheme.Messenger.WarningBrush = (SolidColorBrush)ts.MsgrWarningBrush;
			wscheme.Messenger.InfoBrush = (SolidColorBrush)ts.MsgrInfoBrush;
			wscheme.Messenger.TextMargin = ts.MsgrTextMargin;
			wscheme.Messenger.FadeTick = ts.MsgrFadeTick;
			wscheme.Messenger.FadeStep = ts.MsgrFadeStep;
			wscheme.Messenger.MaxCount = ts.MsgrMaxCount;

			// ClusterSet gets a new ClusterSetScheme before its fields are set. The other sections
			// are written through objects WindowScheme already holds.
			wscheme.ClusterSet = new ClusterSet.ClusterSetScheme();
			wscheme.ClusterSet.CellTextBrush = (SolidColorBrush)ts.ClusterTextBrush;
			wscheme.ClusterSet.CellBackBrush = (SolidColorBrush)ts.ClusterCellBrush;
			wscheme.ClusterSet.CellBorderPen = (Pen)ts.ClusterCellPen;
			wscheme.ClusterSet.CellLeftPadding = ts.ClusterLPadding;
			wscheme.ClusterSet.CellRightPadding = ts.ClusterRPadding;
			wscheme.ClusterSet.CellVertPadding = ts.ClusterVPadding;
			wscheme.ClusterSet.CellTextSepRatio = ts.ClusterSepRatio;
			wscheme.ClusterSet.FillBrush1 = (SolidColorBrush)ts.ClusterFillBrush1;
			wscheme.ClusterSet.FillBrush2 = (SolidColorBrush)ts.ClusterFillBrush2;
			wscheme.ClusterSet.BalanceBuyBrush = (SolidColorBrush)ts.ClusterBBalanceBrush;
			wscheme.ClusterSet.BalanceSellBrush = (SolidColorBrush)ts.ClusterSBalanceBrush;
			wscheme.ClusterSet.DeltaBuyBrush = (SolidColorBrush)ts.ClusterBDeltaBrush;
			wscheme.ClusterSet.DeltaSellBrush = (SolidColorBrush)ts.ClusterSDeltaBrush;
			wscheme.ClusterSet.MinOpacity = ts.ClusterMinOpacity;
			wscheme.ClusterSet.BodyDojiBrush = (SolidColorBrush)ts.ClusterDojiBrush;
			wscheme.ClusterSet.BodyDojiPen = (Pen)ts.ClusterDojiPen;
			wscheme.ClusterSet.BodyUpBrush = (SolidColorBrush)ts.ClusterUpBrush;
			wscheme.ClusterSet.BodyUpPen = (Pen)ts.ClusterUpPen;
			wscheme.ClusterSet.BodyDownBrush = (SolidColorBrush)ts.ClusterDownBrush;
			wscheme.ClusterSet.BodyDownPen = (Pen)ts.ClusterDownPen;
			wscheme.ClusterSet.BodyWidth = ts.ClusterBodyWidth;
			wscheme.ClusterSet.BodyOffset = ts.ClusterBodyOffset;
			wscheme.ClusterSet.BodyVMargin = ts.ClusterBodyVMargin;
			wscheme.ClusterSet.LegendTextBrush = (SolidColorBrush)ts.ClusterLgndTextBrush;
			wscheme.ClusterSet.LegendBackBrush = (SolidColorBrush)ts.ClusterLgndBackBrush;
			wscheme.ClusterSet.LegendInfoBrush = (SolidColorBrush)ts.ClusterLgndInfoBrush;
			wscheme.ClusterSet.LegendReqWidth = ts.ClusterLgndReqWidth;
			// The cluster grid has no own pen in the old file and reuses VSplitter2Pen.
			wscheme.ClusterSet.GridPen = (Pen)ts.VSplitter2Pen;
			wscheme.ClusterSet.ClipIndWidth = ts.ClustersClpIndWidth;
			wscheme.ClusterSet.ClearOnConnect = ts.ClusterClearOnConnect;

			// Window-level pens for the ask and bid lines and the two grid line styles.
			wscheme.AskGraphPen = (Pen)ts.AskGraphPen;
			wscheme.BidGraphPen = (Pen)ts.BidGraphPen;
			wscheme.HGridLine1Pen = (Pen)ts.HGridLine1Pen;
			wscheme.HGridLine2Pen = (Pen)ts.HGridLine2Pen;

			// The window-level centering has a disable flag that the guide graph's centering
			// lacks.
			wscheme.CenteringStart = ts.CenteringStart;
			wscheme.CenteringMin = ts.CenteringMin;
			wscheme.CenteringDiv = ts.CenteringDiv;
			wscheme.CenteringDisable = ts.CenteringDisable;

			// Scale step and bounds for zooming the view.
			wscheme.ViewScaleDelta = ts.ViewScaleDelta;
			wscheme.ViewScaleMin = ts.ViewScaleMin;
			wscheme.ViewScaleMax = ts.ViewScaleMax;

			wscheme.LostFocusOpacity = ts.LostFocusOpacity;
			wscheme.ManualScrollSize = ts.ManualScrollSize;
			wscheme.DataRcvTimeout = ts.DataRcvTimeout;

			// Remaining behaviour settings are plain values copied as they stand.
			wscheme.KeyEventShowTicks = ts.KeyEventShowTicks;
			wscheme.PosMistimingWarning = ts.PosMistimingWarning;
			wscheme.ExchInfoSlowEma = ts.ExchInfoSlowEma;
			wscheme.ExchInfoFastEma = ts.ExchInfoFastEma;
			wscheme.OpActionsLimit = ts.OpActionsLimit;

			// Returned fully populated; null comes only from the load failure above.
			return wscheme;
		}
	}
}
