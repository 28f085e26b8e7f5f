/*
 * Hosts the horizontal level layers as visual children and keeps them in step with the view
 * settings. Rebuild creates, resizes or removes each layer according to its enabled flag, and it
 * inserts new layers so that the children stay ordered by ZIndex. A security change disposes all
 * layers and builds them afresh, while a scheme or level-settings change rebuilds in place. Widths
 * arrive through SetWidth3 and SetWidth12 and are kept for later builds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaldaNix.View {
	sealed class HLevelsElement : FrameworkElement {
		readonly ViewManager vmgr;
		double w1, w2, w3;

		HLevels.HLevel priceLevel, spreadLevel, ordersLevel, positionLevel, limitsLevel;
		readonly VisualCollection children;

		protected override int VisualChildrenCount {
			get { return children.Count; }
		}

		protected override Visual GetVisualChild(int index) {
			return children[index];
		}

		public HLevelsElement(ViewManager vmgr) {
			this.vmgr = vmgr;

			children = new VisualCollection(this);

			Rebuild();
			vmgr.ContextChanged += ContextChanged;
		}

		void ContextChanged(ViewManager vmgr, ViewContextEventArgs e) {
			if(e.SecurityChanged) {
				// Layers are disposed so that their data provider handlers are detached, and the
				// fields are nulled so that Rebuild creates new instances.
				foreach(HLevels.HLevel level in children)
					level.Dispose();
				children.Clear();

				priceLevel = null;
				spreadLevel = null;
				ordersLevel = null;
				positionLevel = null;
				limitsLevel = null;

				Rebuild();
				return;
			}
			if(e.SchemeChanged || !vmgr.Settings.HLevels.Equals(e.OldSettings.HLevels)) {
				Rebuild();
				return;
			}
		}

		public void SetWidth3(double w3) {
			this.w3 = w3;

			if(priceLevel != null)
				priceLevel.SetWidth(w3);
			if(limitsLevel != null)
				limitsLevel.SetWidth(w3);
		}

		public void SetWidth12(double w1, double w2) {
			this.w1 = w1;
			this.w2 = w2;

			if(spreadLevel != null)
				spreadLevel.SetWidth(w1);
			if(ordersLevel != null)
				ordersLevel.SetWidth(w2);
			if(positionLevel != null)
				positionLevel.SetWidth(w2);
		}

		void Rebuild(ref HLevels.HLevel level, int zIndex, bool isEnabled, double width, Type type) {
			if(isEnabled) {
				if(level == null) {
					// The level is constructed by reflection, so every level type needs a public
					// constructor taking a ViewManager, an int and a double.
					level = (HLevels.HLevel)Activator.CreateInstance(type, vmgr, zIndex, width);
					for(int i = 0; i < children.Count; i++)
						if(((HLevels.HLevel)children[i]).ZIndex > level.ZIndex) {
							children.Insert(i, level);
							return;
						}
					children.Add(level);
				}
				else
					level.SetWidth(width);
			}
			else if(level != null) {
				children.Remove(level);
				level.Dispose();
				level = null;
			}
		}

		void Rebuild() {
			// The call order fixes z: limits 0, position 1, orders 2, spread 3 and price 4, so the
			// price line is drawn on top.
			int z = 0;
			Rebuild(ref limitsLevel, z++, vmgr.Settings.HLevels.Limits, w3, typeof(HLevels.LimitsLevel));
			Rebuild(ref positionLevel, z++, vmgr.Settings.HLevels.Position, w2, typeof(HLevels.PositionLevel));
			Rebuild(ref ordersLevel, z++, vmgr.Settings.HLevels.Orders, w2, typeof(HLevels.OrdersLevel));
			Rebuild(ref spreadLevel, z++, vmgr.Settings.HLevels.Spread, w1, typeof(HLevels.SpreadLevel));
			Rebuild(ref priceLevel, z++, vmgr.Settings.HLevels.Price, w3, typeof(HLevels.PriceLevel));
		}
	}
}
