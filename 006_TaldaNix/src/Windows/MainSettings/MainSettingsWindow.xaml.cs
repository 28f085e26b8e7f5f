/*
 * Code-behind of the main settings window, whose constructor wires up four areas: window options,
 * the licence key, connector instances and other switches. Each check box handler writes its value
 * straight into Env.Workspace.Settings and, for orientation, topmost and title format, also raises
 * an event for subscribers. The licence part re-reads the key on every text change and colours its
 * fields against the current user and time. The connector part mirrors ConnectorManager's
 * containers into cvList through its added and removed events and marks blank items occupied or
 * free; these subscriptions are dropped when the window closes.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

using TaldaNix.Licensing;
using TaldaNix.TradeLog;
using TaldaNix.Types;
using TaldaNix.Connector.Manager;
using TaldaNix.Data.History;

using License = TaldaNix.Licensing.License;

namespace TaldaNix.Windows.MainSettings
{
	internal sealed partial class MainSettingsWindow: Window
	{
		// Цвет текста подтвержденных полей информации по ключу
		static readonly Brush acceptableTextBrush = Brushes.Black;
		// Цвет текста неподтвержденных полей информации по ключу
		static readonly Brush unacceptableTextBrush = Brushes.Red;
		// Форматирование даты и времени подтвержденных полей информации по ключу
		const string dateTimeFmt = "dd/MM/yyyy HH:mm:ss";

		/// <summary>
		/// One list item per connector blank from ConnectorManager, built once in InitConnectors
		/// and searched by attribute name when connectors are added or removed.
		/// </summary>
		ConnectorBlankItem[] cbItems;
		/// <summary>
		/// Views of existing connector containers, bound to connList; a view is disposed when its
		/// container is removed or when the window closes.
		/// </summary>
		ObservableCollection<ConnectorView> cvList;

		// информирует об изменении ориентации окна 
		public event Action OrientationChanged;

		// информирует о смене верхнего положения окна
		public event Action WindowTopMostChanged;

		// информирует об изменении формата заголовка торгового окна
		public event Action TradeWindowTitleChanged;
	
		/// <summary>
		/// The check boxes are set from the stored settings before any handler is attached, so
		/// these first assignments neither write settings back nor raise the change events.
		/// </summary>
		void InitWindows()
		{
			hrztOrientation.IsChecked = !Env.Workspace.Settings.VertOrientation;
			vertOrientation.IsChecked = Env.Workspace.Settings.VertOrientation;
			windowTopMost.IsChecked = Env.Workspace.Settings.WindowTopmost;
			confirmExit.IsChecked = Env.Workspace.Settings.ConfirmExit;
			// TradeWindowTitle is a flag set and each box shows whether its bit is present; for
			// example CName|WinId checks only titleCName and titleWinId.
			titleCName.IsChecked = (Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.CName) != TradeWindowTitle.None;
			titleAuxCode.IsChecked = (Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.AuxCode) != TradeWindowTitle.None;
			titleAccount.IsChecked = (Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.Account) != TradeWindowTitle.None;
			titleWinId.IsChecked = (Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.WinId) != TradeWindowTitle.None;
			// Only vertOrientation is watched; the stored orientation flag is taken from that box
			// alone.
			vertOrientation.Checked += OrientationBoxChanged;
			vertOrientation.Unchecked += OrientationBoxChanged;
			windowTopMost.Checked += WindowTopMostBoxChanged;
			windowTopMost.Unchecked += WindowTopMostBoxChanged;
			confirmExit.Checked += ConfirmExitBoxChanged;
			confirmExit.Unchecked += ConfirmExitBoxChanged;
			titleCName.Checked += TradeWindowTitleBoxChanged;
			titleCName.Unchecked += TradeWindowTitleBoxChanged;
			titleAuxCode.Checked += TradeWindowTitleBoxChanged;
			titleAuxCode.Unchecked += TradeWindowTitleBoxChanged;
			titleAccount.Checked += TradeWindowTitleBoxChanged;
			titleAccount.Unchecked += TradeWindowTitleBoxChanged;
			titleWinId.Checked += TradeWindowTitleBoxChanged;
			titleWinId.Unchecked += TradeWindowTitleBoxChanged;
		}
		
		void WindowTopMostBoxChanged(object sender, RoutedEventArgs e)
		{
			// An indeterminate (null) box counts as off.
			Env.Workspace.Settings.WindowTopmost = windowTopMost.IsChecked ?? false;
			if (WindowTopMostChanged != null)
				WindowTopMostChanged();
		}

		void ConfirmExitBoxChanged(object sender, RoutedEventArgs e)
		{
			Env.Workspace.Settings.ConfirmExit = confirmExit.IsChecked ?? false;
		}

		/// <summary>
		/// The whole flag set is rebuilt from all four boxes rather than toggling one bit, so the
		/// stored value matches what is shown; with only titleAccount and titleWinId checked it
		/// becomes Account|WinId.
		/// </summary>
		void TradeWindowTitleBoxChanged(object sender, RoutedEventArgs e)
		{
			var tradeWindowTitle = TradeWindowTitle.None;
			if (titleCName.IsChecked ?? false)
				tradeWindowTitle |= TradeWindowTitle.CName;
			if (titleAuxCode.IsChecked ?? false)
				tradeWindowTitle |= TradeWindowTitle.AuxCode;
			if (titleAccount.IsChecked ?? false)
				tradeWindowTitle |= TradeWindowTitle.Account;
			if (titleWinId.IsChecked ?? false)
				tradeWindowTitle |= TradeWindowTitle.WinId;
			Env.Workspace.Settings.TradeWindowTitle = tradeWindowTitle;
			if (TradeWindowTitleChanged != null)
				TradeWindowTitleChanged();
		}
	
		void OrientationBoxChanged(object sender, RoutedEventArgs e)
		{
			Env.Workspace.Settings.VertOrientation = vertOrientation.IsChecked ?? false;
			if (OrientationChanged != null)
				OrientationChanged ();
		}
	
		/// <summary>
		/// InitializeComponent must run first, because every Init method reads or subscribes to the
		/// controls it creates.
		/// </summary>
		public MainSettingsWindow()
		{
			InitializeComponent();
			Title += " TaldaNix";
			InitConnectors();
			InitWindows();
			InitLicense();
			InitOther();
		}
		
		void ButtonCloseClick(object sender, RoutedEventArgs e)
		{
			Close ();
		}
		
		/// <summary>
		/// The stored key text is put in the box before TextChanged is hooked, so that assignment
		/// does not pass through keyCode_TextChanged; UpdateKeyInfo is then called once directly.
		/// </summary>
		void InitLicense()
		{
			keyCode.Text = License.KeyText;
			keyCode.SelectAll();
			keyCode.TextChanged += keyCode_TextChanged;
			UpdateKeyInfo();
		}
		
		void SelectKeyCode(object sender, EventArgs e)
		{
			keyCode.SelectAll();
		}
		
		/// <summary>
		/// Every edit stores the text in License.KeyText and re-evaluates the key, so the info
		/// panel follows each keystroke.
		/// </summary>
		void keyCode_TextChanged(object sender, TextChangedEventArgs e)
		{
			License.KeyText = keyCode.Text;
			UpdateKeyInfo();
		}
		
		/// <summary>
		/// Shows either the key details or an error line. A null from License.GetKey means no
		/// usable key; otherwise each field appears only when the key sets it, and checkable fields
		/// are black when they hold and red when they do not.
		/// </summary>
		void UpdateKeyInfo()
		{
			var key = License.GetKey();
			if (key != null)
			{
				keyInfo.Visibility = Visibility.Visible;
				keyError.Visibility = Visibility.Collapsed;
				string co = null;
				// Owner and contact are joined as "Owner (Contact)" when both exist, otherwise
				// whichever one is present is used; with neither the line is hidden.
				if (key.Owner != null && key.Contact != null)
					co = key.Owner + " (" + key.Contact + ")";
				else if (key.Owner != null)
					co = key.Owner;
				else if (key.Contact != null)
					co = key.Contact;
				if (co != null)
				{
					keyOwner.Visibility = Visibility.Visible;
					keyOwner.Text = co;
				}
				else
					keyOwner.Visibility = Visibility.Collapsed;
				// A zero UserId means the key names no user; otherwise the id is red unless it
				// equals Env.UserId.
				if (key.UserId != 0)
				{
					keyUserId.Visibility = Visibility.Visible;
					keyUserId.Text = key.UserId.ToString();
					if (key.UserId == Env.UserId)
						keyUserId.Foreground = acceptableTextBrush;
					else
						keyUserId.Foreground = unacceptableTextBrush;
				}
				else
					keyUserId.Visibility = Visibility.Collapsed;
				if (key.Accounts != null)
				{
					keyAccounts.Visibility = Visibility.Visible;
					var sb = new System.Text.StringBuilder();
					foreach (var acc in key.Accounts)
					{
						sb.Append(acc);
						sb.Append(", ");
					}
					// Drops the trailing separator: accounts A and B give "A, B, " and then "A,
					// B"; an empty list leaves an empty string.
					if (sb.Length > 0)
						sb.Length -= ", ".Length;
					keyAccounts.Text = sb.ToString();
				}
				else
					keyAccounts.Visibility = Visibility.Collapsed;
				// The time is read once, so the start and expiry checks are judged against the
				// same moment.
				var now = License.Now;
				// DateTime.MinValue marks a key with no start limit; otherwise the start is fine
				// once now has reached it.
				if (key.StartDateTime != DateTime.MinValue)
				{
					keyStart.Visibility = Visibility.Visible;
					keyStart.Text = key.StartDateTime.ToString(dateTimeFmt);
					if (now >= key.StartDateTime)
						keyStart.Foreground = acceptableTextBrush;
					else
						keyStart.Foreground = unacceptableTextBrush;
				}
				else
					keyStart.Visibility = Visibility.Collapsed;
				// DateTime.MaxValue marks no expiry; the key is valid strictly before the expiry
				// time, so a now equal to it shows red.
				if (key.ExpireDateTime != DateTime.MaxValue)
				{
					keyExpire.Visibility = Visibility.Visible;
					keyExpire.Text = key.ExpireDateTime.ToString(dateTimeFmt);
					if (now < key.ExpireDateTime)
						keyExpire.Foreground = acceptableTextBrush;
					else
						keyExpire.Foreground = unacceptableTextBrush;
				}
				else
					keyExpire.Visibility = Visibility.Collapsed;
			}
			else
			{
				keyInfo.Visibility = Visibility.Collapsed;
				keyError.Visibility = Visibility.Visible;
				// Blank or whitespace text gives a neutral prompt in black; any other text that
				// yields no key is shown as an error in red.
				if (String.IsNullOrWhiteSpace(License.KeyText))
				{
					keyError.Text = "введите ключ";
					keyError.Foreground = Brushes.Black;
				}
				else
				{
					keyError.Text = "неверный ключ";
					keyError.Foreground = Brushes.Red;
				}
			}
		}

		void BuyLinkClick(object sender, RoutedEventArgs e)
		{
			// Opens the purchase page with the user id in the query; a failure to start it is
			// reported in a warning box instead of being thrown.
			try
			{
				Process.Start("http://www.shop.example/buy?utm_source=buy&id=" + 
					Env.UserId);
			}
			catch
			{
				MessageBox.Show (this, "Ошибка открытия ссылки", "TaldaNix", 
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
	
		void InitConnectors()
		{
			// Both lists sort through their item views (blanks by Content, connectors by Name), so
			// the array and collection behind them can stay in any order.
			blanksBox.Items.SortDescriptions.Add(
				new SortDescription ("Content", ListSortDirection.Ascending));
			var blanks = ConnectorManager.GetBlanks();
			cbItems = new ConnectorBlankItem[blanks.Count];
			int i = 0;
			foreach (var blank in blanks)
				cbItems[i++] = new ConnectorBlankItem(blank);
			blanksBox.ItemsSource = cbItems;
			var connectors = ConnectorManager.GetConnectors();
			cvList = new ObservableCollection<ConnectorView>();
			foreach (var c in connectors)
				AddConnectorView(c);
			connList.Items.SortDescriptions.Add(
				new SortDescription ("Name", ListSortDirection.Ascending));
			connList.ItemsSource = cvList;
			// From here the window follows manager changes; Closed removes these subscriptions
			// again.
			ConnectorManager.ConnectorAdded += AddConnectorView;
			ConnectorManager.ConnectorRemoved += RmvConnectorView;
			Closed += FreeConnectors;
		}
		
		/// <summary>
		/// Unsubscribing comes before disposal, so later manager events no longer reach cvList.
		/// </summary>
		void FreeConnectors (object sender, EventArgs e)
		{
			ConnectorManager.ConnectorAdded -= AddConnectorView;
			ConnectorManager.ConnectorRemoved -= RmvConnectorView;
			foreach (var view in cvList)
				view.Dispose();
		}
	
		/// <summary>
		/// Marks the first blank item whose attribute name matches the container as occupied, then
		/// adds a view; a container with no matching blank still gets its view.
		/// </summary>
		void AddConnectorView(ConnectorContainer cc)
		{
			foreach (var item in cbItems)
			{
				if (item.Blank.Attribute.Name == cc.Attribute.Name)
				{
					item.Occupy();
					break;
				}
			}
			cvList.Add(new ConnectorView(cc));
		}
		
		void RmvConnectorView(ConnectorContainer cc)
		{
			foreach (var item in cbItems)
			{
				if (item.Blank.Attribute.Name == cc.Attribute.Name)
				{
					item.Release();
					break;
				}
			}
			// Views are matched by connector name, which BlanksSelectionChanged keeps distinct;
			// only the first match is disposed and removed.
			for (int i = 0; i < cvList.Count; ++i)
			{
				if (cvList[i].Name == cc.Name)
				{
					cvList[i].Dispose();
					cvList.RemoveAt(i);
					break;
				}
			}
		}
		
		void connList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Remove is enabled for any selected connector, Setup only when that connector has a
			// Config to edit.
			var cv = connList.SelectedItem as ConnectorView;
			if (cv == null)
			{
				buttonRemove.IsEnabled = false;
				buttonSetup.IsEnabled = false;
			}
			else
			{
				buttonRemove.IsEnabled = true;
				buttonSetup.IsEnabled = cv.Config != null;
			}
		}
		
		void ConnDoubleClick (object sender, MouseButtonEventArgs e)
		{
			// Only a left double click opens setup, and it goes through the same checks as the
			// button.
			if (e.ChangedButton == MouseButton.Left)
				buttonSetup_Click (sender, e);
		}
	
		// Создание экземпляра подключения
		void BlanksSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var box = sender as ComboBox;
			if (box == null)
				return;
			var bitem = box.SelectedItem as ConnectorBlankItem;
			// Clearing the selection lets the combo box act as a menu, so the same blank can be
			// picked again; this raises SelectionChanged once more with no item, which the null
			// check below ends.
			box.SelectedIndex = -1;
			if (bitem == null)
				return;
			var blank = bitem.Blank;
			string name = blank.Attribute.Name;
			// Finds a name used by no view: the blank's own name first, then name-2, name-3 and so
			// on, so with X and X-2 taken the result is X-3. Setting name to null marks a clash.
			for (int x = 2; ; ++x)
			{
				foreach (var view in cvList)
				{
					if (name == view.Name)
					{
						name = null;
						break;
					}
				}
				if (name != null)
					break;
				name = blank.Attribute.Name + "-" + x;
			}
			try
			{
				// Each instance gets a new Quid. The new view is then looked up in cvList, which
				// AddConnectorView fills on ConnectorAdded; if none matches, nothing is selected
				// or configured.
				var cc = ConnectorManager.Create(name, Quid.Create(), blank);
				foreach (var view in cvList)
				{
					if (view.Container == cc)
					{
						connList.SelectedItem = view;
						if (view.Config != null)
						{
							var result = new ConnectorWindow (view) { Owner = this }.ShowDialog();
							// A connector that has a Config is deleted again unless its dialog
							// returns true, so cancelling or closing the dialog leaves no
							// half-set-up instance.
							if (!result.HasValue || result == false)
								ConnectorManager.Delete(view.Container);
						}
						connList.Focus();
						break;
					}
				}
			}
			catch (Exception ex)
			{
				// Errors from creating or configuring are shown together with the blank's name
				// instead of being propagated.
				MessageBox.Show (this, "Ошибка создания экземпляра подключения " + blank.Attribute.Name + ":\n" + ex.Message,
					"TaldaNix", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		
		// Удаление экземпляра подключения
		void buttonRemove_Click(object sender, RoutedEventArgs e)
		{
			// cvList is not touched here; views are removed only in RmvConnectorView, on
			// ConnectorRemoved.
			var cv = connList.SelectedItem as ConnectorView;
			if (cv != null)
				ConnectorManager.Delete(cv.Container);
		}
		
		// Настройка подключения
		void buttonSetup_Click(object sender, RoutedEventArgs e)
		{
			var cv = connList.SelectedItem as ConnectorView;
			if (cv != null)
			{
				if (cv.Config != null)
					new ConnectorWindow(cv) { Owner = this }.ShowDialog();
			}
		}
		
		/// <summary>
		/// Same order as InitWindows: the boxes are set before handlers are attached, so startup
		/// neither opens or closes the trade log nor toggles history loading.
		/// </summary>
		void InitOther()
		{
			tradeLogSave.IsChecked = Env.Workspace.Settings.TradeLogSave;
			loadHistory.IsChecked = Env.Workspace.Settings.LoadHistory;
			tradeLogSave.Checked += TradeLogSaveBoxChecked;
			tradeLogSave.Unchecked += TradeLogSaveBoxUnchecked;
			loadHistory.Checked += LoadHistoryBoxChecked;
			loadHistory.Unchecked += LoadHistoryBoxUnchecked;
		}

		/// <summary>
		/// Each handler pair stores the flag and applies it at once: the trade log store is opened
		/// or closed, and history loading is enabled or disabled.
		/// </summary>
		private void TradeLogSaveBoxChecked(object sender, RoutedEventArgs e)
		{
			Env.Workspace.Settings.TradeLogSave = true;
			TradeLogStore.Open();
		}

		private void TradeLogSaveBoxUnchecked(object sender, RoutedEventArgs e)
		{
			Env.Workspace.Settings.TradeLogSave = false;
			TradeLogStore.Close();
		}

		private void LoadHistoryBoxChecked(object sender, RoutedEventArgs e)
		{
			Env.Workspace.Settings.LoadHistory = true;
			HistoryLoader.Enable();
		}
		
		private void LoadHistoryBoxUnchecked(object sender, RoutedEventArgs e)
		{
			Env.Workspace.Settings.LoadHistory = false;
			HistoryLoader.Disable();
		}
	}
}
