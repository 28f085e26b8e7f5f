/*
 * Hosts a row of tone meters, one per configured tone source, laid out left to right and driven by
 * one shared timer whose ticks reach every meter. Meters are built from settings, then positioned,
 * and the timer is started. A context change rebuilds the meters when the source list differs, and
 * lays them out again when the scheme, location or meter height changed. The last view height is
 * kept so that re-laid meters can be sized again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TaldaNix.Workspace.MarketTone;
namespace TaldaNix.View.Graphics {
internal sealed class MarketTone: ContainerVisual {
	private readonly ViewManager vmgr;
	private readonly DispatcherTimer decreaser;
	private double viewHeight;
	public MarketTone(ViewManager vmgr) {
		this.vmgr = vmgr;
		this.decreaser = new DispatcherTimer();
		this.BuildMeters();
		this.InitMeters();
		vmgr.ContextChanged += this.ContextChanged;
		vmgr.Disposing += this.Disposing;
	}
	private void Disposing() {
		this.decreaser.Stop();
		// Each meter's handler is detached before disposal so the shared timer, which is reused on
		// rebuild, stops calling into disposed meters.
		foreach (ToneMeter m in this.Children) {
			this.decreaser.Tick -= m.DecreaserTick;
			m.Dispose();
		}
	}
	private void BuildMeters() {
		foreach (ToneSource ts in this.vmgr.Settings.MarketTone.Sources) {
			ToneMeter meter = new ToneMeter(this.vmgr, ts);
			this.decreaser.Tick += meter.DecreaserTick;
			this.Children.Add(meter);
		}
	}
	private void InitMeters() {
		if (this.Children.Count > 0) {
			double px = this.vmgr.Scheme.MarketTone.Offset;
			// Rounding keeps the gap between meter starts whole; for example, width 6 and distance
			// 3 place the meters at Offset, Offset+9 and Offset+18.
			double step = Math.Round(this.vmgr.Scheme.MarketTone.MeterWidth + this.vmgr.Scheme.MarketTone.MeterDistance);
			foreach (ToneMeter m in this.Children) {
				m.Offset = new Vector(px, 0);
				px += step;
			}
			this.decreaser.Interval = new TimeSpan(0, 0, 0, 0, this.vmgr.Scheme.MarketTone.DecreaseInterval);
			this.decreaser.Start();
		}
	}
	private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e) {
		bool rebuild = false;
		if (this.vmgr.Settings.MarketTone.Sources.Length != e.OldSettings.MarketTone.Sources.Length) {
			rebuild = true;
		} else {
			for (int i = 0; i < this.vmgr.Settings.MarketTone.Sources.Length; ++i) {
				if (!ToneSource.Equals(this.vmgr.Settings.MarketTone.Sources[i], e.OldSettings.MarketTone.Sources[i])) {
					rebuild = true;
					break;
				}
			}
		}
		if (rebuild) {
			this.Disposing();
			this.Children.Clear();
			this.BuildMeters();
		}
		if (rebuild || e.SchemeChanged
			|| this.vmgr.Settings.MarketTone.Location != e.OldSettings.MarketTone.Location
			|| this.vmgr.Settings.MarketTone.MeterHeight != e.OldSettings.MarketTone.MeterHeight) {
			this.InitMeters();
			foreach (ToneMeter m in this.Children) m.Setup(this.viewHeight);
		}
	}
	public void SetViewHeight(double height) {
		this.viewHeight = height;
		foreach (ToneMeter m in this.Children) m.Setup(height);
	}
	public void Clear() {
		foreach (ToneMeter m in this.Children) m.Clear();
	}
}
}
