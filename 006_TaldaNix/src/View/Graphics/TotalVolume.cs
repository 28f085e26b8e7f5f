/*
 * Draws the total ask and bid volume strip of a view. Each side gets a background band and a
 * border line, and two VolMeter children show AskTotal and BidTotal from the AuxInfo stream. The
 * location setting picks Edges, Top, Bottom or none. CalcHeights reports the reserved space
 * through HeightChanged, and InitVolMeters lays out the drawing. Whether the meters are children
 * doubles as the flag that the AuxInfo subscription is active, kept in step by ContextChanged,
 * ResizeView and Disposing.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Data;
using TaldaNix.Context;

namespace TaldaNix.View.Graphics {
	internal sealed class TotalVolume : DrawingVisual {
		public double UpperHeight { get; private set; }
		
		public double LowerHeight { get; private set; }
		
		public event Action HeightChanged;
		
		private readonly ViewManager vmgr;
		
		private readonly VolMeter askMeter;
		
		private readonly VolMeter bidMeter;
		
		private double width;
		
		public TotalVolume(ViewManager vmgr) {
			this.vmgr = vmgr;
			askMeter = new VolMeter(vmgr);
			bidMeter = new VolMeter(vmgr);
			CalcHeights();
			vmgr.ContextChanged += ContextChanged;
			vmgr.Disposing += Disposing;
		}
		
		/// <summary>
		/// Unsubscribes using the current settings' security.
		/// </summary>
		private void Disposing() {
			vmgr.DataProvider.UnsubscribeSafe(
				StreamDataRequestType.AuxInfo, vmgr.Settings.Security, AuxInfoHandler);
			Children.Clear();
		}
		
		/// <summary>
		/// Edges reserves one font height plus border at top and bottom; Top or Bottom reserves
		/// twice that on one side; any other location reserves none. HeightChanged fires only when
		/// a height actually changes.
		/// </summary>
		private void CalcHeights() {
			double newUpperHeight, newLowerHeight;
			switch (vmgr.Settings.TotalVolume.Location) {
				case ViewItemLocation.Edges:
					newUpperHeight =
						+ vmgr.Scheme.TotalVolume.Font.FullHeight
						+ vmgr.Scheme.TotalVolume.BorderPen.Thickness;
					newLowerHeight = newUpperHeight;
					break;
				case ViewItemLocation.Top:
					newUpperHeight =
						(vmgr.Scheme.TotalVolume.Font.FullHeight
						+ vmgr.Scheme.TotalVolume.BorderPen.Thickness) * 2.0;
					newLowerHeight = 0.0;
					break;
				case ViewItemLocation.Bottom:
					newUpperHeight = 0.0;
					newLowerHeight =
						(vmgr.Scheme.TotalVolume.Font.FullHeight
						+ vmgr.Scheme.TotalVolume.BorderPen.Thickness) * 2.0;
					break;
				default:
					newUpperHeight = 0.0;
					newLowerHeight = 0.0;
					break;
			}
			if (UpperHeight != newUpperHeight || LowerHeight != newLowerHeight) {
				UpperHeight = newUpperHeight;
				LowerHeight = newLowerHeight;
				if (HeightChanged != null)
					HeightChanged();
			}
		}
		
		/// <summary>
		/// Example with font height 14, border 2 and view height 300: Edges puts meters at 0 and
		/// 286 with lines at 15 and 285, Top at 0 and 16 with lines at 15 and 31, and Bottom at 270
		/// and 286 with lines at 269 and 285.
		/// </summary>
		private void InitVolMeters() {
			VolMeterBasis vmb = new VolMeterBasis(vmgr, width);
			double halfThickness = vmgr.Scheme.TotalVolume.BorderPen.Thickness * 0.5;
			double askMeterY, bidBorderY, bidMeterY, askBorderY;
			switch (vmgr.Settings.TotalVolume.Location) {
				case ViewItemLocation.Edges:
					askMeterY = 0.0;
					bidMeterY = vmgr.Height - vmb.Font.FullHeight;
					askBorderY = vmb.Font.FullHeight + halfThickness;
					bidBorderY = vmgr.Height - askBorderY;
					break;
				case ViewItemLocation.Top:
					askMeterY = 0.0;
					bidMeterY = vmb.Font.FullHeight + vmgr.Scheme.TotalVolume.BorderPen.Thickness;
					askBorderY = vmb.Font.FullHeight + halfThickness;
					bidBorderY = bidMeterY + askBorderY;
					break;
				case ViewItemLocation.Bottom:
					bidMeterY = vmgr.Height - vmb.Font.FullHeight;
					askMeterY = bidMeterY - vmb.Font.FullHeight - vmgr.Scheme.TotalVolume.BorderPen.Thickness;
					askBorderY = askMeterY - halfThickness;
					bidBorderY = bidMeterY - halfThickness;
					break;
				default:
					// With no location the drawing is emptied, and the meters keep their previous
					// setup.
					RenderOpen().Close();
					return;
			}
			
			using (DrawingContext dc = RenderOpen()) {
				Rect rect = new Rect(0.0, askMeterY, width, vmb.Font.FullHeight);
				dc.DrawRectangle(vmgr.Scheme.TotalVolume.BackBrush, null, rect);
				rect.Y = bidMeterY;
				dc.DrawRectangle(vmgr.Scheme.TotalVolume.BackBrush, null, rect);
				Point p1 = new Point(0.0, askBorderY);
				Point p2 = new Point(width, askBorderY);
				dc.DrawLine(vmgr.Scheme.TotalVolume.BorderPen, p1, p2);
				p1.Y = bidBorderY;
				p2.Y = bidBorderY;
				dc.DrawLine(vmgr.Scheme.TotalVolume.BorderPen, p1, p2);
			}
			
			// Meters are set up after the background is drawn; the ask meter is placed at
			// askMeterY and the bid meter at bidMeterY.
			askMeter.Setup(ref vmb,
				vmgr.Scheme.TotalVolume.AskMeterBrush, vmgr.Scheme.TotalVolume.AskTextBrush);
			bidMeter.Setup(ref vmb,
				vmgr.Scheme.TotalVolume.BidMeterBrush, vmgr.Scheme.TotalVolume.BidTextBrush);
			askMeter.Offset = new Vector(0.0, askMeterY);
			bidMeter.Offset = new Vector(0.0, bidMeterY);
		}
		
		/// <summary>
		/// Meters are zeroed first, so no earlier value shows until AuxInfo arrives.
		/// </summary>
		private void Subscribe() {
			askMeter.PutVolume(0);
			bidMeter.PutVolume(0);
			vmgr.DataProvider.SubscribeSafe(
				StreamDataRequestType.AuxInfo, vmgr.Settings.Security, AuxInfoHandler);
		}
		
		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e) {
			bool needRedraw = true;
			if (e.SecurityChanged || e.SchemeChanged ||
					vmgr.Settings.TotalVolume.Location != e.OldSettings.TotalVolume.Location) {
				// Hiding unsubscribes from the old security, resets heights and clears children
				// only if the meters were showing.
				if (vmgr.Settings.TotalVolume.Location == ViewItemLocation.None) {
					if (Children.Count != 0) {
						vmgr.DataProvider.UnsubscribeSafe(
							StreamDataRequestType.AuxInfo, e.OldSettings.Security, AuxInfoHandler);
						CalcHeights();
						Children.Clear();
						RenderOpen().Close();
					}
					return;
				}
				
				if (e.SecurityChanged && Children.Count != 0)
					vmgr.DataProvider.UnsubscribeSafe(
						StreamDataRequestType.AuxInfo, e.OldSettings.Security, AuxInfoHandler);
				
				// A rebuilt layout sets needRedraw false, so a FillVolume change below does not
				// redraw the meters a second time.
				if (e.SchemeChanged ||
						vmgr.Settings.TotalVolume.Location != e.OldSettings.TotalVolume.Location) {
					CalcHeights();
					InitVolMeters();
					needRedraw = false;
				}
				
				// Meters are added and subscribed when the security changed or they were not yet
				// shown, such as after a switch from no location.
				if (e.SecurityChanged || Children.Count == 0) {
					if (Children.Count == 0) {
						Children.Add(askMeter);
						Children.Add(bidMeter);
					}
					Subscribe();
				}
			}
			
			if (vmgr.Settings.TotalVolume.FillVolume != e.OldSettings.TotalVolume.FillVolume) {
				if (needRedraw) {
					askMeter.Redraw();
					bidMeter.Redraw();
				}
			}
		}
		
		/// <summary>
		/// Stores the width and relayouts. While a location is set, the first call also adds the
		/// meters and subscribes.
		/// </summary>
		public void ResizeView(double width) {
			this.width = width;
			if (vmgr.Settings.TotalVolume.Location != ViewItemLocation.None) {
				InitVolMeters();
				if (Children.Count == 0) {
					Children.Add(askMeter);
					Children.Add(bidMeter);
					Subscribe();
				}
			}
		}
		
		/// <summary>
		/// The cast relies on this handler being subscribed only to the AuxInfo stream.
		/// </summary>
		private void AuxInfoHandler(StreamData data) {
			AuxInfo auxInfo = (AuxInfo)data;
			askMeter.PutVolume(auxInfo.AskTotal);
			bidMeter.PutVolume(auxInfo.BidTotal);
		}
	}
}
