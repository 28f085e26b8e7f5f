/*
 * A window that drives a Recorder: the user picks which kinds of market and local data to write
 * into a .qsh file and watches its progress. The record button and Escape both stop an active
 * recording. When nothing is recording, the button asks for a file and collects the matching
 * requests from DataProvider, while Escape closes the window. Refresh runs on the slow refresher
 * from construction until closing and repaints counters and status only when they change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using TaldaNix.Data;
using TaldaNix.Data.Provider;
using TaldaNix.Data.Requests;
using TaldaNix.Licensing;
using TaldaNix.Windows.History.Internals;

namespace TaldaNix.Windows.History
{
    internal sealed partial class RecorderWindow : Window
    {
        /// <summary>
        /// The default file name is built from the current local time as year-month-day@hourminute,
        /// followed by the extension.
        /// </summary>
        const string fileNameFormat = "TradeHistory {0:yyyy-MM-dd@HHmm}.{1}";

        const string dateTimeFormat = "HH:mm:ss.fff";

        readonly Recorder recorder;

        /// <summary>
        /// Last written count that was shown; -1 makes the next Refresh repaint the counters even
        /// when nothing has been written yet.
        /// </summary>
        int lastCount;

        public RecorderWindow()
        {
            InitializeComponent();

            // Quote recording is offered, and ticked by default, only when the license is valid.
            writeQuotes.IsChecked = writeQuotes.IsEnabled = License.IsValid;

            recorder = new Recorder();
            lastCount = -1;

            Env.Workspace.Settings.RecorderLocation.ApplyAndFix(this);
            Refresh();
            Refresher.Slow.Register(Refresh);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregistering first stops further Refresh calls before the recorder is stopped and
            // the window position saved.
            Refresher.Slow.Unregister(Refresh);

            recorder.Stop();
            Env.Workspace.Settings.RecorderLocation.Read(this);

            base.OnClosed(e);
        }

        void buttonRec_Click(object sender, RoutedEventArgs e)
        {
            if (recorder.IsRecording)
            {
                recorder.Stop();
                Refresh();
            }
            else
            {
                var d = new SaveFileDialog();
                d.Title = "Файл для записи истории торгов";
                d.Filter = string.Format("История торгов TaldaNix (*.{0})|*.{0}", "qsh");
                d.FileName = string.Format(fileNameFormat, DateTime.Now, "qsh");
                if (d.ShowDialog(this) == true)
                {
                    fileName.Content = d.SafeFileName;
                    // Reset so the counters for the new file show from the start.
                    lastCount = -1;

                    var marketRequests = new List<MarketDataRequest>(DataProvider.MarketRequests.Count);
                    var localRequests = new List<LocalDataRequest>(DataProvider.LocalRequests.Count);
                    // Only quote, deal and auxiliary info requests whose checkbox is ticked are
                    // recorded, and other stream types are ignored. Local requests are filtered
                    // the same way for own orders, own trades and messages.
                    foreach (var r in DataProvider.MarketRequests)
                    {
                        switch (r.Type)
                        {
                            case StreamDataRequestType.Quotes:
                                if (writeQuotes.IsChecked == true) marketRequests.Add(r);
                                break;
                            case StreamDataRequestType.Deals:
                                if (writeDeals.IsChecked == true) marketRequests.Add(r);
                                break;
                            case StreamDataRequestType.AuxInfo:
                                if (writeAuxInfo.IsChecked == true) marketRequests.Add(r);
                                break;
                        }
                    }
                    foreach (var r in DataProvider.LocalRequests)
                    {
                        switch (r.LocalDataType)
                        {
                            case LocalDataType.OwnOrder:
                                if (writeOwnOrders.IsChecked == true) localRequests.Add(r);
                                break;
                            case LocalDataType.OwnTrade:
                                if (writeOwnTrades.IsChecked == true) localRequests.Add(r);
                                break;
                            case LocalDataType.Message:
                                if (writeMessages.IsChecked == true) localRequests.Add(r);
                                break;
                        }
                    }

                    recorder.Start(d.FileName, marketRequests, localRequests);
                    Refresh();
                }
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Repeated key events are ignored, so holding Escape does not stop a recording and
            // then also close the window.
            if (e.Key == Key.Escape && !e.IsRepeat)
            {
                if (recorder.IsRecording)
                {
                    recorder.Stop();
                    Refresh();
                }
                else
                {
                    Close();
                }
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        void Refresh()
        {
            // The counters change only when the written count grows, which avoids reformatting
            // them on every tick.
            if (lastCount < recorder.WrittenCount)
            {
                lastCount = recorder.WrittenCount;

                lastDateTime.Text = recorder.LastDateTime == DateTime.MinValue ? "-" : recorder.LastDateTime.ToLocalTime().ToString(dateTimeFormat);
                count.Text = recorder.WrittenCount.ToString("N", Env.BaseFormat);
                // File size is shown in kilobytes, so 2048 bytes becomes 2 before formatting.
                fileSize.Text = (recorder.FileSize / 1024D).ToString("N", Env.BaseFormat);
            }

            if (recorder.StatusUpdated)
            {
                status.Text = recorder.Status;
                // While recording, the options group is disabled so the chosen data kinds cannot
                // change partway through a file, and the button caption switches to stop.
                if (recorder.IsRecording)
                {
                    recGroupBox.IsEnabled = false;
                    buttonRec.Content = "Остановить";
                }
                else
                {
                    recGroupBox.IsEnabled = true;
                    buttonRec.Content = "Начать";
                }
            }
        }
    }
}
