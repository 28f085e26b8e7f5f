/*
 * Lays out cluster set elements horizontally, each followed by its own vertical splitter. Children
 * therefore alternates element at even indexes and splitter at odd ones, and every loop and cast
 * here relies on that pairing. The panel is built from the view manager's settings and remembers
 * the element whose id matches RubberClusterId. On a context change it updates elements in place
 * or reorders them by id. Scroll, clear and rubber-resize calls go to the element found by id.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.View.Clusters {
	internal sealed class ClustersPanel: StackPanel {
		private readonly ViewManager vmgr;
		private readonly Func<double, double> coerceSplitterDelta;

		private ClusterSetElement rubberElement;

		public ClustersPanel(ViewManager vmgr, Func<double, double> coerceSplitterDelta) {
			this.vmgr = vmgr;
			this.coerceSplitterDelta = coerceSplitterDelta;
			Orientation = Orientation.Horizontal;
			// Each settings entry becomes an element plus splitter pair.
			foreach (ClusterSetSettings s in vmgr.Settings.ClusterSets) {
				ElementBundle b = CreateBundle(s);
				Children.Add(b.Element);
				Children.Add(b.Splitter);
				if (b.Element.Id == vmgr.Settings.RubberClusterId)
					this.rubberElement = b.Element;
			}
			vmgr.ContextChanged += ContextChanged;
			vmgr.Disposing += Disposing;
		}

		/// <summary>
		/// Only the elements, at even indexes, are disposed here.
		/// </summary>
		private void Disposing() {
			for (int i = 0; i < Children.Count; i += 2)
				((ClusterSetElement)Children[i]).Dispose();
		}

		private ElementBundle CreateBundle(ClusterSetSettings s) {
			ElementBundle b;
			b.Element = new ClusterSetElement(vmgr, vmgr.Scheme.ClusterSet, s);
			// Left drag resizes the element, right drag resizes the cluster, and a left
			// double-click rounds the element width.
			b.Splitter = new VSplitter(vmgr, vmgr.Scheme.VSplitter.Pen1, coerceSplitterDelta);
			b.Splitter.LeftButtonDragDone += b.Element.ResizeElement;
			b.Splitter.RightButtonDragDone += b.Element.ResizeCluster;
			b.Splitter.LeftButtonDoubleClick += b.Element.RoundElementWidth;
			// Z-index 1 draws splitters above the neighbouring elements.
			Panel.SetZIndex(b.Splitter, 1);
			return b;
		}

		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e) {
			// The rubber element is cleared first, so if its id has gone from the settings, no
			// stale reference is left.
			rubberElement = null;
			// Если было изменение в порядке или наборе кластеров,
			// производим полный перерасчет, иначе - обновление элементов
			bool regenerate = false;
			int i;
			// Only the same count with the same ids in the same order allows in-place updates. For
			// example, ids 1,2,3 changing to 1,3,2 forces a rebuild.
			if (vmgr.Settings.ClusterSets.Length != e.OldSettings.ClusterSets.Length) {
				regenerate = true;
			} else {
				for (i = 0; i < vmgr.Settings.ClusterSets.Length; i++) {
					if (vmgr.Settings.ClusterSets[i].Id != e.OldSettings.ClusterSets[i].Id) {
						regenerate = true;
						break;
					}
				}
			}
			if (!regenerate) {
				for (i = 0; i < vmgr.Settings.ClusterSets.Length; i++) {
					// Element i sits at child index 2i, and its splitter at 2i+1.
					ClusterSetElement el = (ClusterSetElement)Children[i * 2];
					el.UpdateSettings(vmgr.Scheme.ClusterSet, vmgr.Settings.ClusterSets[i], e);
					if (el.Id == vmgr.Settings.RubberClusterId)
						rubberElement = el;
				}
				if (e.SchemeChanged)
					for (i = 1; i < Children.Count; i += 2)
						((VSplitter)Children[i]).Rerender(vmgr.Scheme.VSplitter.Pen1);
			} else {
				// Existing pairs are indexed by id so that surviving elements keep their own
				// splitters in the new order. Ids must be unique, or Add throws.
				Dictionary<int, ElementBundle> dict = new Dictionary<int, ElementBundle>(
					Children.Count / 2);
				for (i = 0; i < Children.Count; i += 2) {
					ElementBundle el = new ElementBundle(Children[i], Children[i + 1]);
					dict.Add(el.Element.Id, el);
				}
				Children.Clear();
				for (i = 0; i < vmgr.Settings.ClusterSets.Length; i++) {
					ClusterSetSettings s = vmgr.Settings.ClusterSets[i];
					ElementBundle b;
					if (dict.TryGetValue(s.Id, out b)) {
						b.Element.UpdateSettings(vmgr.Scheme.ClusterSet, s, e);
						if (e.SchemeChanged)
							b.Splitter.Rerender(vmgr.Scheme.VSplitter.Pen1);
						dict.Remove(s.Id);
					} else
						b = CreateBundle(s);
					Children.Add(b.Element);
					Children.Add(b.Splitter);
					if (b.Element.Id == vmgr.Settings.RubberClusterId)
						this.rubberElement = b.Element;
				}
				// Pairs left in the dictionary have no settings entry any more, so their elements
				// are disposed.
				foreach (ElementBundle b in dict.Values)
					b.Element.Dispose();
			}
		}

		/// <summary>
		/// A linear search over the even indexes. It returns null when no element has the id, and
		/// the public callers then do nothing.
		/// </summary>
		private ClusterSetElement FindElement(int id) {
			for (int i = 0; i < Children.Count; i += 2) {
				ClusterSetElement el = (ClusterSetElement)Children[i];
				if (el.Id == id)
					return el;
			}
			return null;
		}

		public void ScrollBkwd(int id) {
			ClusterSetElement el = FindElement(id);
			if (el != null)
				el.ScrollBkwd();
		}

		public void ScrollFwd(int id) {
			ClusterSetElement el = FindElement(id);
			if (el != null)
				el.ScrollFwd();
		}

		public void Clear(int id) {
			ClusterSetElement el = FindElement(id);
			if (el != null)
				el.Clear();
		}

		/// <summary>
		/// Nothing happens when no element matches RubberClusterId.
		/// </summary>
		public void ResizeRubberElement(double delta) {
			if (rubberElement != null)
				rubberElement.ResizeElement(delta);
		}

		/// <summary>
		/// The constructor casts throw if the children are not in element-splitter order.
		/// </summary>
		private struct ElementBundle {
			public ClusterSetElement Element;
			public VSplitter Splitter;

			public ElementBundle(UIElement clusters, UIElement splitter) {
				this.Element = (ClusterSetElement)clusters;
				this.Splitter = (VSplitter)splitter;
			}
		}
	}
}
