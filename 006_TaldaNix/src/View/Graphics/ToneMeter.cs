using System;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Data;
using TaldaNix.Workspace.MarketTone;

namespace TaldaNix.View.Graphics
{
	/// <summary>
	/// Индикатор тона рынка по сделкам одного инструмента: разность объемов покупок и продаж,
	/// затухающая по таймеру MarketTone. Покупки растут вверх от середины (BullBrush), продажи
	/// вниз (BearBrush); за OverloadMargin от края столбик упирается и рисуется кистью перегрузки.
	/// Отклонение масштабируется по недавнему максимуму; в пределах зоны баланса
	/// (BalanceXRatio x BalanceYRatio) рынок считается уравновешенным.
	/// </summary>
	internal sealed class ToneMeter : DrawingVisual
	{
		// Доля, теряемая тоном и масштабом за один тик затухания.
		const double toneDecay = 0.05, scaleDecay = 0.01;

		private readonly ViewManager vmgr;
		private readonly ToneSource source;
		private double tone, scale = 1, viewHeight;

		public ToneMeter(ViewManager vmgr, ToneSource source)
		{
			this.vmgr = vmgr;
			this.source = source;
			vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Deals, source.Security, DealHandler);
		}

		public void Dispose()
		{
			vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals, source.Security, DealHandler);
		}

		private void DealHandler(StreamData data)
		{
			Deal deal = (Deal)data;
			if (deal.Type == DealType.Buy) tone += deal.Volume;
			else if (deal.Type == DealType.Sell) tone -= deal.Volume;
			scale = Math.Max(scale, Math.Abs(tone));
			Draw();
		}

		public void DecreaserTick(object sender, EventArgs e)
		{
			if (tone == 0 && scale == 1) return;
			tone -= tone * toneDecay;
			scale = Math.Max(1, scale - scale * scaleDecay);
			Draw();
		}

		public void Setup(double viewHeight)
		{
			this.viewHeight = viewHeight;
			Draw();
		}

		public void Clear()
		{
			tone = 0;
			scale = 1;
			Draw();
		}

		private void Draw()
		{
			MarketToneScheme s = vmgr.Scheme.MarketTone;
			ViewItemLocation location = vmgr.Settings.MarketTone.Location;
			using (DrawingContext dc = RenderOpen()) {
				double h = Math.Min(vmgr.Settings.MarketTone.MeterHeight, viewHeight);
				if (location == ViewItemLocation.None || h <= 0) return;
				double w = s.MeterWidth, half = h / 2;
				double len = Math.Min(half, Math.Abs(tone) / scale * half);
				bool overload = len >= half - s.OverloadMargin;
				Brush brush = tone >= 0
					? (overload ? s.BullOvrBrush : s.BullBrush)
					: (overload ? s.BearOvrBrush : s.BearBrush);

				if (location == ViewItemLocation.Edges) {
					// Половина с покупками у верхнего края, с продажами - у нижнего.
					DrawPart(dc, s, new Rect(0, 0, w, half), tone > 0 ? brush : null, half - len, len);
					DrawPart(dc, s, new Rect(0, viewHeight - half, w, half), tone < 0 ? brush : null, 0, len);
					return;
				}
				double top = location == ViewItemLocation.Bottom ? viewHeight - h : 0;
				var frame = new Rect(0, top, w, h);
				dc.DrawRectangle(s.BackBrush, s.BorderPen, frame);
				double bh = h * s.BalanceYRatio, bw = w * s.BalanceXRatio;
				dc.DrawRectangle(s.BalanceBrush, s.BalancePen,
					new Rect((w - bw) / 2, top + (h - bh) / 2, bw, bh));
				if (len > 0)
					dc.DrawRectangle(brush, null, tone > 0
						? new Rect(0, top + half - len, w, len)
						: new Rect(0, top + half, w, len));
			}
		}

		private static void DrawPart(DrawingContext dc, MarketToneScheme s, Rect frame,
			Brush brush, double y, double len)
		{
			dc.DrawRectangle(s.BackBrush, s.BorderPen, frame);
			if (brush != null && len > 0)
				dc.DrawRectangle(brush, null, new Rect(frame.X, frame.Y + y, frame.Width, len));
		}
	}
}
