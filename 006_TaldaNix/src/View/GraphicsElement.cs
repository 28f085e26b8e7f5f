/*
 * Hosts a fixed stack of chart visuals, all built from one ViewManager, inside a single WPF
 * element. They are added in a set order, and WPF draws later children over earlier ones. Each
 * size change is passed on to the visuals that depend on width or height. MarketTone is kept in
 * the band between TotalVolume's upper and lower parts, and is moved again whenever those heights
 * change. While the ticker tape loads history, a loading indicator is added as an extra top child,
 * and it is removed when loading finishes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TaldaNix.View.Graphics;

namespace TaldaNix.View
{
	internal sealed class GraphicsElement : FrameworkElement
	{
		private readonly GrowingVolume gVolume;
		private readonly HGridLines hGrid;
		private readonly SpreadGraph spreadGraph;
		private readonly TaldaNix.View.Graphics.GuideGraph guideGraph;
		private readonly TickerTape tickerTape;
		private readonly TotalVolume tVolume;
		private readonly MarketTone marketTone;
		private readonly LoadingIndicator loading;
		/// <summary>
		/// Index of the loading indicator in children, or -1 while it is not shown; the start and
		/// finish handlers use it to add and remove the indicator.
		/// </summary>
		private int loadingIndex;

		private readonly VisualCollection children;
		/// <summary>
		/// WPF finds the visuals in the VisualCollection only through these two overrides; without
		/// them nothing would render or be hit-tested.
		/// </summary>
		protected override int VisualChildrenCount { get { return children.Count; } }
		protected override Visual GetVisualChild(int index) { return children[index]; }

		public GraphicsElement(ViewManager vmgr) : base()
		{
			// Keeps the children's drawing from spilling outside this element's bounds.
			ClipToBounds = true;

			children = new VisualCollection(this);
			children.Add(gVolume = new GrowingVolume(vmgr));
			children.Add(hGrid = new HGridLines(vmgr, true));
			children.Add(spreadGraph = new SpreadGraph(vmgr));
			children.Add(guideGraph = new TaldaNix.View.Graphics.GuideGraph(vmgr));
			children.Add(tickerTape = new TickerTape(vmgr));
			children.Add(tVolume = new TotalVolume(vmgr));
			children.Add(marketTone = new MarketTone(vmgr));

			// Created once but not added here; it joins children only when a history load starts.
			loading = new LoadingIndicator(vmgr.Scheme.BackBrush);
			loadingIndex = -1;

			tickerTape.HistoryLoadStarting += new Action(HistoryLoadStarting);
			tickerTape.HistoryLoadFinished += new Action(HistoryLoadFinished);
			tVolume.HeightChanged += new Action(TotalVolumeHeightChanged);
			// Places MarketTone below TotalVolume's upper band; its height is set on the first
			// size change.
			marketTone.Offset = new Vector(0, tVolume.UpperHeight);
		}

		private void HistoryLoadStarting()
		{
			// The -1 check stops a repeated start event from adding the indicator a second time.
			if (loadingIndex == -1)
				loadingIndex = children.Add(loading);
		}

		private void HistoryLoadFinished()
		{
			if (loadingIndex != -1) {
				// The indicator is added after the seven fixed children, so the stored index still
				// points at it when it is removed.
				children.RemoveAt(loadingIndex);
				loadingIndex = -1;
			}
		}

		private void TotalVolumeHeightChanged()
		{
			marketTone.Offset = new Vector(0, tVolume.UpperHeight);
			// The tone gets the height left between the two bands, for example 500 - 40 - 30 =
			// 430.
			marketTone.SetViewHeight(RenderSize.Height - tVolume.UpperHeight - tVolume.LowerHeight);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);

			Size curSize = sizeInfo.NewSize;
			gVolume.ResizeView(curSize.Width);
			hGrid.ResizeView(curSize.Width);
			guideGraph.ResizeView(curSize);
			tVolume.ResizeView(curSize.Width);

			// SpreadGraph and TickerTape get only width updates, and only when the width actually
			// changed; the four calls above run on every change.
			if (sizeInfo.WidthChanged) {
				spreadGraph.SetViewWidth(curSize.Width);
				tickerTape.SetViewWidth(curSize.Width);
			}

			if (sizeInfo.HeightChanged) {
				marketTone.SetViewHeight(curSize.Height - tVolume.UpperHeight - tVolume.LowerHeight);
			}

			// Centres the indicator, rounded to whole pixels; with width 300 and a Size of 40 the
			// X offset is 130.
			loading.Offset = new Vector(
				Math.Round((curSize.Width - LoadingIndicator.Size) * 0.5),
				Math.Round((curSize.Height - LoadingIndicator.Size) * 0.5));
		}

		/// <summary>
		/// Resets only the guide graph and market tone; the other visuals keep their data.
		/// </summary>
		public void Clear()
		{
			guideGraph.Clear();
			marketTone.Clear();
		}
	}
}
