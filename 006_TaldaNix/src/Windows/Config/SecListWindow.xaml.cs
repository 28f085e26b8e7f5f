/*
 * Dialog for choosing a security from a named connector's instrument list, or entering its fields
 * by hand. LoadList starts a ListRequest that is answered from SecCache or from the connector.
 * ShowResult caches fresh data and queues CreateView, which wraps the list in a grouped, sorted,
 * filtered view. currentRequest marks the one load whose result is still wanted. The filter box
 * refreshes the view through a debounce timer. Selecting a row copies it into the edit fields, and
 * OK or a double-click builds the resulting Security.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TaldaNix.Connector.Manager;
using TaldaNix.Data.Fixed;
using TaldaNix.Windows.Config.SecList.Internals;

namespace TaldaNix.Windows.Config
{
  internal sealed partial class SecListWindow : Window
  {
    // Фильтрация выполняется с задержкой, т.к. списки инструментов могут быть
    // большими, а сравнение с учетом текущей культуры обходится дорого. Задержка
    // также позволяет пропускать промежуточные значения, когда аргумент фильтра
    // вводится со скоростью печати.
    //
    private readonly TimeSpan FiltrateRefreshDelay =
      new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: 250);

    // Максимальное количество инструментов, при котором группы
    // разворачиваются при фильтрации.
    //
    private const int filtrateExpandLimit = 75;

    /// <summary>
    /// Restarted on every filter change, so it ticks only after 250 ms without typing.
    /// </summary>
    private DispatcherTimer filtrateRefresh;
    /// <summary>
    /// Null when no load is running; connector_TextChanged relies on that to decide whether Reload
    /// may be enabled.
    /// </summary>
    private ListRequest currentRequest;
    /// <summary>
    /// Stays null until the first list is shown, which FiltrateRefreshTick checks.
    /// </summary>
    private ListCollectionView view;

    private void InitializeFilter()
    {
      filtrateRefresh = new DispatcherTimer();
      filtrateRefresh.Interval = FiltrateRefreshDelay;
      filtrateRefresh.Tick += FiltrateRefreshTick;
    }

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
      // Typing anywhere outside a text box moves focus to the filter box.
      if (!(Keyboard.FocusedElement is TextBoxBase))
        filter.Focus();
      base.OnPreviewTextInput(e);
    }

    private void FilterTextChanged(object sender, TextChangedEventArgs e)
    {
      buttonClFilt.IsEnabled = filter.Text.Length > 0;
      // Stop then Start resets the countdown: "abc" typed at 100 ms intervals gives one refresh,
      // 250 ms after "c".
      filtrateRefresh.Stop();
      filtrateRefresh.Start();
    }

    private void FiltrateRefreshTick(object sender, EventArgs e)
    {
      // Stopping here makes each tick a one-shot refresh.
      filtrateRefresh.Stop();
      if (view != null)
      {
        view.Refresh();
        // Dropping the selection lets secList_SelectionChanged clear the fields when the connector
        // box is not editable.
        secList.SelectedIndex = -1;
      }
    }

    private void ClearFilter(object sender, RoutedEventArgs e)
    {
      filter.Clear();
      // Refreshes at once instead of waiting for the timer.
      FiltrateRefreshTick(sender, e);
    }

    // Публичная часть

    public Security Security { get; private set; }

    // Инициализация контрола

    public SecListWindow(Security security)
    {
      InitializeComponent();
      Security = security;
      status.DataContext = "Выберите подключение";
      secList.ItemsSource = new[] { new object() };

      ticker.Text = security.Ticker;
      auxCode.Text = security.AuxCode;
      secId.Value = security.Id;
      priceStep.Value = security.Step;

      var collection = ConnectorManager.GetNames();
      // Only a list of two or more names is copied and sorted; otherwise the collection is used as
      // is.
      if (collection.Count > 1)
      {
        var array = new string[collection.Count];
        collection.CopyTo(array, 0);
        Array.Sort(array);
        connector.ItemsSource = array;
      }
      else
        connector.ItemsSource = collection;

      connector.SelectedItem = security.CName;

      // If the saved name is not in the list and is blank, a single connector is chosen and an
      // empty list switches to manual mode. A non-blank name is entered by hand and its list is
      // loaded.
      if (connector.SelectedIndex == -1)
        if (string.IsNullOrWhiteSpace(security.CName))
          switch (connector.Items.Count)
          {
            case 1:
              connector.SelectedIndex = 0;
              break;
            case 0:
              manMode.DoClick();
              break;
          }
        else
        {
          manMode.DoClick();
          connector.Text = security.CName;
          LoadList(connector.Text, false);
        }

      // FilterTextChanged uses the timer, so the filter text must not change before this call.
      InitializeFilter();
    }

    private void connector_SelectionChanged(object sender,
      SelectionChangedEventArgs e)
    {
      var item = connector.SelectedItem as string;
      if (item != null)
        LoadList(item, false);

      // Контрол в режиме редактирования посылает SelectionChanged
      // даже тогда, когда SelectedIndex не меняется.
      // Пример: SelectedIndex = 0, "abc" -> "ab", TextChanged -> SelectionChanged,
      // лишний обработчик -> ticker.Text & secList.ItemsSource = null,
      // т.к. "ab" не найден в списке. Именно поэтому этот обработчик вызывается
      // с задержкой, пока не закончится цикл обработки редактирования.
      //
      if (!connector.IsEditable)
        Dispatcher.BeginInvoke(DispatcherPriority.Normal,
          (EventHandler)UpdateOkButton, sender, null);
    }

    private void connector_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (currentRequest == null)
        // Синхронизация с механизмом в LoadList()
        //
        buttonReload.IsEnabled = !string.IsNullOrWhiteSpace(connector.Text);

      UpdateOkButton(sender, e);
    }

    private void buttonReload_Click(object sender, RoutedEventArgs e)
    {
      LoadList(connector.Text, true);
    }

    private void UpdateOkButton(object sender, EventArgs e)
    {
      // OK needs both a connector name and a ticker that are not blank.
      buttonOk.IsEnabled = !string.IsNullOrWhiteSpace(connector.Text) &&
        !string.IsNullOrWhiteSpace(ticker.Text);
    }

    private void GridRowMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      var item = secList.SelectedItem as SecurityInfo;
      // A left double-click on a row accepts that row's values directly and closes the dialog.
      if (!string.IsNullOrWhiteSpace(connector.Text) && item != null &&
        e.ChangedButton == MouseButton.Left)
      {
        Security = new Security(connector.Text, item.Ticker,
          item.AuxCode, item.Id, item.Step);
        DialogResult = true;
        Close();
      }
    }

    private void buttonOk_Click(object sender, RoutedEventArgs e)
    {
      // Uses the edit fields, which may have been typed by hand rather than taken from the list.
      Security = new Security(connector.Text, ticker.Text, auxCode.Text,
        (int)secId.Value, priceStep.Value);
      DialogResult = true;
      Close();
    }

    private void LoadList(string cname, bool refresh)
    {
      // Cancelling here, together with the identity check in ShowResult, keeps a late answer to an
      // older request from replacing the new list.
      if (currentRequest != null)
      {
        currentRequest.Cancel();
        currentRequest = null;
      }
      status.Visibility = Visibility.Visible;
      secList.Visibility = Visibility.Hidden;
      // While the list reloads, its selection changes must not overwrite the fields; CreateView
      // reattaches the handler.
      secList.SelectionChanged -= secList_SelectionChanged;

      var connector = ConnectorManager.GetConnector(cname);
      if (connector != null)
      {
        buttonReload.IsEnabled = false;
        status.DataContext = "Загрузка списка инструментов...";
        currentRequest = new ListRequest(UpdateProgress, ShowResult, refresh, connector);
        // Обязателен такой порядок во избежание состояния гонки:
        // - 1) Read, 2) LoadedFromCache;
        // - 1) RequestFixedData, 2) LoadedFromCache - "гонка"
        //
        if (!refresh)
          SecCache.Read(currentRequest);
        // A cache hit is shown at once; otherwise the connector is asked and calls back later.
        if (currentRequest.LoadedFromCache)
          ShowResult(currentRequest);
        else
          connector.RequestFixedData(currentRequest);
      }
      else
        status.DataContext = "Подключение '" + cname + "' не найдено";
    }

    protected override void OnClosed(EventArgs e)
    {
      // Cancels any pending load so it does not call back into a closed window.
      if (currentRequest != null)
      {
        currentRequest.Cancel();
        currentRequest = null;
      }
      base.OnClosed(e);
    }

    private void UpdateProgress(ListRequest request)
    {
      status.DataContext = "Загрузка списка инструментов: " + request.Progress + '%';
    }

    private void ShowResult(ListRequest request)
    {
      // Results from any request other than the current one are ignored.
      if (currentRequest == request)
      {
        currentRequest = null;
        if (request.Error != null)
        {
          status.DataContext = request.Error;
          status.Visibility = Visibility.Visible;
          buttonReload.IsEnabled = true;
          // After an error in list mode the fields return to defaults: empty texts, id 0, step 1.
          if (!connector.IsEditable)
          {
            ticker.Text = string.Empty;
            auxCode.Text = string.Empty;
            secId.Value = 0;
            priceStep.Value = 1;
          }
        }
        else
        {
          status.DataContext = "Обработка списка...";
          // Only freshly fetched lists are written to the cache.
          if (!request.LoadedFromCache)
            SecCache.Write(request);
          // Background priority is below rendering, so the "processing" status can appear before
          // the view is built.
          Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            (Action<IList>)CreateView,
            request.Result
          );
        }
      }
    }

    private void CreateView(IList list)
    {
      view = new ListCollectionView(list);
      view.Filter = ViewFilterPredicate;
      secList.ItemsSource = view;
      view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
      view.SortDescriptions.Add(
        new SortDescription("Group", ListSortDirection.Ascending));
      view.SortDescriptions.Add(
        new SortDescription("Ticker", ListSortDirection.Ascending));

      secList.SelectionChanged += secList_SelectionChanged;
      // The probe row carries the current ticker, aux code and id. If IndexOf finds no match it
      // returns -1, and nothing is selected.
      secList.SelectedIndex = view.IndexOf(new SecurityInfo(string.Empty,
        string.Empty, ticker.Text, auxCode.Text, (int)secId.Value, 0));
      status.Visibility = Visibility.Collapsed;
      secList.Visibility = Visibility.Visible;
      buttonReload.IsEnabled = true;
      secList.Focus();
    }

    private bool ViewFilterPredicate(object obj)
    {
      var value = obj as SecurityInfo;
      // A case-insensitive substring match on ticker or description; an empty filter matches every
      // row, because IndexOf of "" is 0.
      return value != null && (value.Ticker.IndexOf(filter.Text,
        StringComparison.CurrentCultureIgnoreCase) >= 0 || value.Description.IndexOf(
        filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    private void ExpanderLoaded(object sender, RoutedEventArgs e)
    {
      var expander = sender as Expander;
      if (expander == null)
        return;
      // While filtering, every group expands if at most 75 rows match; at 80 they all collapse.
      // Without a filter, only the group of the current item opens, and it is scrolled into view
      // after layout.
      if (filter.Text.Length > 0)
        expander.IsExpanded = view.Count <= filtrateExpandLimit;
      else
      {
        var current = view.CurrentItem as SecurityInfo;
        if (current == null)
          return;
        var collectionViewGroup = expander.DataContext as CollectionViewGroup;
        if (collectionViewGroup == null)
          return;
        if (collectionViewGroup.Name as string == current.Group)
        {
          expander.IsExpanded = true;
          Dispatcher.BeginInvoke(DispatcherPriority.Normal,
            (Action<object>)secList.ScrollIntoView, current);
        }
      }
    }

    private void secList_SelectionChanged(object sender,
      SelectionChangedEventArgs e)
    {
      // With no selection, manual mode keeps whatever was typed; list mode resets the fields.
      var item = secList.SelectedItem as SecurityInfo;
      if (item != null)
      {
        ticker.Text = item.Ticker;
        auxCode.Text = item.AuxCode;
        secId.Value = item.Id;
        priceStep.Value = item.Step;
      }
      else if (!connector.IsEditable)
      {
        ticker.Text = string.Empty;
        auxCode.Text = string.Empty;
        secId.Value = 0;
        priceStep.Value = 1;
      }
    }
  }
}
