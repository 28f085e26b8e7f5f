/*
 * Runs playback of recorded history files in a WPF window. While the window is open, history
 * loading is off, the data provider is offline and trading runs in emulation. OnClosed restores
 * those settings and re-enables history loading only when the workspace setting asks for it. The
 * Player collection of Reader objects is bound to the file list and serves as DataContext. Refresh
 * is polled by the slow refresher; it shows the playback time and resets the controls once the
 * player is no longer playing. Buttons and key shortcuts start, pause, forward and stop playback,
 * and each such change raises the static ExchTimeResetHandler.
 */
using System;
using System.Collections.Specialized;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TaldaNix.Data.History;
using TaldaNix.Data.Provider;
using TaldaNix.Trading.Trader;
using TaldaNix.Windows.History.Internals;
using TaldaNix.Windows.Controls;

namespace TaldaNix.Windows.History {
  sealed partial class PlayerWindow: Window {

    readonly Player player;
    readonly Action<Security> newWindowRequest;

    public static event Action ExchTimeResetHandler;


    public PlayerWindow(Action<Security> newWindowRequest) {
      this.newWindowRequest = newWindowRequest;
      InitializeComponent();
      player = new Player();
      player.CollectionChanged += player_CollectionChanged;
      HistoryLoader.Disable();
      DataProvider.SwitchToOffline();
      TraderProvider.TradeMode = TradeMode.Emulation;
      fileList.ItemsSource = player;
      DataContext = player;
      FwdItem defaultFwd;
      // The parameterless entries sit between the sub-second, second, minute and hour steps; one
      // minute is preselected.
      cbFwd.ItemsSource = new FwdItem[] {
        new FwdItem("0.1s", TimeSpan.FromMilliseconds(100)),
        new FwdItem("0.5s", TimeSpan.FromMilliseconds(500)),
        new FwdItem(),
        new FwdItem("1s", TimeSpan.FromSeconds(1)),
        new FwdItem("5s", TimeSpan.FromSeconds(5)),
        new FwdItem("10s", TimeSpan.FromSeconds(10)),
        new FwdItem("30s", TimeSpan.FromSeconds(30)),
        new FwdItem(),
        defaultFwd = new FwdItem("1m", TimeSpan.FromMinutes(1)),
        new FwdItem("5m", TimeSpan.FromMinutes(5)),
        new FwdItem("10m", TimeSpan.FromMinutes(10)),
        new FwdItem("30m", TimeSpan.FromMinutes(30)),
        new FwdItem(),
        new FwdItem("1h", TimeSpan.FromHours(1)),
        new FwdItem("5h", TimeSpan.FromHours(5))
      };
      cbFwd.SelectedItem = defaultFwd;
      dateMonth.ValueChanged += UpdateMaxDayOfMonth;
      dateYear.ValueChanged += UpdateMaxDayOfMonth;
      // Runs once so the day limit matches the initial year and month; for month 2 the limit
      // becomes 29 in a leap year and 28 otherwise.
      UpdateMaxDayOfMonth(this, EventArgs.Empty);
      Env.Workspace.Settings.PlayerBounds.Apply(this);
      // The add-file dialog opens at Background priority, after the window's loading work queued
      // at higher priority has been handled.
      Loaded += (a, b) => Dispatcher.BeginInvoke(
          System.Windows.Threading.DispatcherPriority.Background, 
          new Action(() => buttonAdd_Click(null, null)));
      Refresher.Slow.Register(Refresh);
    }

    protected override void OnClosed(EventArgs e) {
      // Unregistering before disposing the player keeps later Refresh calls from running against
      // the disposed player.
      Refresher.Slow.Unregister(Refresh);
      player.Dispose();
      TraderProvider.TradeMode = TradeMode.Normal;
      DataProvider.SwitchToOnline();
      if (Env.Workspace.Settings.LoadHistory)
        HistoryLoader.Enable();
      if (ExchTimeResetHandler != null)
        ExchTimeResetHandler();
      Env.Workspace.Settings.PlayerBounds.Read(this);
      base.OnClosed(e);
    }


    void UpdateMaxDayOfMonth(object sender, EventArgs e) {
      dateDay.MaxValue = DateTime.DaysInMonth((int)dateYear.Value,
          (int)dateMonth.Value);
    }


    void Refresh() {
      // buttonPause.IsEnabled marks an active playback session. When the player has stopped
      // playing, StopPlay resets the controls. The Refresh that StopPlay calls finds the button
      // disabled and skips this branch, so the calls do not recurse endlessly.
      if (buttonPause.IsEnabled) {
        if (player.IsPlaying) {
          if (player.IsInitializing)
            dateTimePointer.Text = "Инициализация...";
          else
            dateTimePointer.Text = player.CurrentDateTime.ToLocalTime().
                ToString("dd/MM/yyyy HH:mm:ss");
        } else
          StopPlay();
      }
      foreach (Reader reader in player)
        reader.Refresh();
    }

    void StartPlay(object sender = null, RoutedEventArgs e = null) {
      if (ExchTimeResetHandler != null)
        ExchTimeResetHandler();
      // The six spinners give a local time, which Start receives converted to UTC.
      player.Start(new DateTime((int)dateYear.Value, (int)dateMonth.Value,
          (int)dateDay.Value, (int)timeHour.Value, (int)timeMin.Value,
          (int)timeSec.Value, DateTimeKind.Local).ToUniversalTime());
      buttonPause.IsEnabled = true;
      buttonPause.IsChecked = false;
      Refresh();
    }

    void buttonPause_Click(object sender, RoutedEventArgs e) {
      // A checked pause button means paused; the Space shortcut flips IsChecked before calling
      // this handler.
      if (buttonPause.IsChecked==true)
        player.Pause();
      else
        player.Continue();
      if (ExchTimeResetHandler != null)
        ExchTimeResetHandler();
      Refresh();
    }

    void StopPlay(object sender = null, RoutedEventArgs e = null) {
      player.Stop();
      dateTimePointer.Text = null;
      buttonPause.IsEnabled = false;
      buttonPause.IsChecked = false;
      if (ExchTimeResetHandler != null)
        ExchTimeResetHandler();
      Refresh();
    }

    void buttonFwd_Click(object sender, RoutedEventArgs e) {
      FwdItem fi = cbFwd.SelectedItem as FwdItem;
      if (fi != null)
        player.Forward(fi.Value);
      if (ExchTimeResetHandler != null)
        ExchTimeResetHandler();
    }

    void buttonAdd_Click(object sender, RoutedEventArgs e) {
      OpenFileDialog o = new OpenFileDialog();
      o.Title = "Добавить файлы для воспроизведения";
      o.Filter = string.Format("История торгов TaldaNix (*.{0};*.{0}.gz)|" +
      "*.{0};*.{0}.gz", "qsh");
      o.Multiselect = true;
      if (o.ShowDialog(this) == true) {
        // Playback stops before any file is added.
        StopPlay();
        foreach (string name in o.FileNames) {
          bool add = true;
          // Paths already in the player are skipped, compared as exact strings.
          for (int i = 0; i < player.Count; i++)
            if (player[i].FilePath == name) {
              add = false;
              break;
            }
          if (!add)
            continue;
          Reader reader = new Reader(name);
          player.Add(reader);
          fileList.ScrollIntoView(reader);
          // Only the first file added to an empty player with a known recording time sets the
          // start spinners, in local time. Year and month are set before the day, so the day's
          // maximum already fits the new month.
          if (player.Count == 1
          && reader.RecDateTime != DateTime.MinValue) {
            DateTime t = reader.RecDateTime.ToLocalTime();
            dateYear.Value = t.Year;
            dateMonth.Value = t.Month;
            dateDay.Value = t.Day;
            timeHour.Value = t.Hour;
            timeMin.Value = t.Minute;
            timeSec.Value = t.Second;
          }
          // For quote or order-log streams whose ReqList holds at most one request, the user is
          // asked whether a trading window should be opened for that security through
          // newWindowRequest.
          foreach (ReaderStream stream in reader.Streams)
            if ((stream.Type == TaldaNix.History.QshStreamType.Quotes
            || stream.Type == TaldaNix.History.QshStreamType.OrdLog)
            &&  stream.ReqList.Count <= 1
            &&  MessageBox.Show(this, "В добавляемом файле " +
                "обнаружены данные биржевого стакана\n" +
                stream.Security.ToString("c / t a i, s пт") + ". " +
                "Однако ни в одном торговом окне нет инструмента, " +
                "с которым можно было бы сопоставить эти данные.\n\n" +
                "Создать новое торговое окно с указанным " +
                "инструментом?", "TaldaNix", MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
              newWindowRequest(stream.Security);
        }
      }
      // Focus returns to the window whether or not the dialog was confirmed.
      Focus();
    }

    void buttonRmv_Click(object sender, RoutedEventArgs e) {
      // Each removal changes the selection, so the loop goes on until no selected row is left.
      while (fileList.SelectedIndex >= 0)
        player.RemoveAt(fileList.SelectedIndex);
    }

    void player_CollectionChanged(object sender,
    NotifyCollectionChangedEventArgs e) {
      buttonStart.IsEnabled = player.Count > 0;
      Refresh();
    }

    void fileList_SelectionChanged(object sender,
    SelectionChangedEventArgs e) {
      buttonRmv.IsEnabled = fileList.SelectedItem != null;
    }


    protected override void OnPreviewKeyDown(KeyEventArgs e) {
      switch (e.Key) {
        case Key.Space:
          if (buttonPause.IsEnabled) {
            buttonPause.IsChecked = !buttonPause.IsChecked;
            buttonPause_Click(this, null);
            e.Handled = true;
          }
          break;
        // Escape stops playback if a session is active and otherwise closes the window. Repeats
        // are ignored but still marked handled, so holding the key cannot close the window right
        // after stopping.
        case Key.Escape:
          if (!e.IsRepeat)
            if (buttonPause.IsEnabled)
              StopPlay();
            else
              Close();
          e.Handled = true;
          break;
        case Key.Right:
          buttonFwd_Click(this, null);
          e.Handled = true;
          break;
        case Key.Insert:
        case Key.Add:
          buttonAdd_Click(this, null);
          e.Handled = true;
          break;
        case Key.Delete:
        case Key.Subtract:
          buttonRmv_Click(this, null);
          e.Handled = true;
          break;
      }
      base.OnKeyDown(e);
    }

    void SelectRowDetails(object sender, MouseButtonEventArgs e) {
      DataGridRow row = sender as DataGridRow;
      // For an unselected row, the row is made focusable just long enough to take focus and pass
      // it on to the next element, then set back to non-focusable.
      if (row != null  &&  !row.IsSelected) {
        row.Focusable = true;
        row.Focus();
        TraversalRequest request =
            new TraversalRequest(FocusNavigationDirection.Next);
        UIElement focus = Keyboard.FocusedElement as UIElement;
        if (focus != null)
          focus.MoveFocus(request);
        row.Focusable = false;
      }
    }
  }
}
