using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TaldaNix.Licensing;
using TaldaNix.RiskMan;
using TaldaNix.Serialization;
using TaldaNix.Types;
using TaldaNix.Windows.History;
using TaldaNix.Windows.MainSettings;
using TaldaNix.Windows.SchemeEditor;
using TaldaNix.Windows.Trade;
using TaldaNix.Workspace;

using License = TaldaNix.Licensing.License;

namespace TaldaNix.Windows.Main
{
	/// <summary>
	/// Панель управления программы (ее показывает MainWindow): меню (новое окно, окно из файла
	/// или шаблона, плеер, запись, риск-менеджер, редактор схемы, схема в файл и из файла,
	/// протокол, настройки, настройки в файл и из файла, выход) и кнопки открытых окон
	/// (WindowButton). Открывает торговые окна и хранит в рабочем окружении
	/// данные закрытых окон (Env.Workspace.WindowData, по Id окна), чтобы окно, снова открытое
	/// из своего файла .qsw, получило свой журнал сделок. Ressource-less.
	/// </summary>
	sealed class TaldaNixWindow : Window, IDisposable
	{
		const string fileDialogsFilter = "Настройки окна TaldaNix (*.qsw)|*.qsw";
		const string schemeFilesFilter =
			"Схема TaldaNix (*." + Env.SchemeFileExt + ")|*." + Env.SchemeFileExt;
		const string settingsFilesFilter =
			"Настройки TaldaNix (*." + Env.SettingsFileExt + ")|*." + Env.SettingsFileExt;

		readonly WrapPanel buttons;
		readonly MenuItem riskManItem;
		readonly MenuItem templatesItem;
		readonly List<TradeWindow> tradeWindows = new List<TradeWindow>();

		PlayerWindow playerWindow;
		RecorderWindow recorderWindow;
		WorkLogWindow workLogWindow;
		// Срок ключа, о котором уже предупреждено.
		DateTime expireWarned;

		public bool IsDisposed { get; private set; }

		public TaldaNixWindow()
		{
			Title = Program.FullName;
			WindowStyle = WindowStyle.ToolWindow;
			ResizeMode = ResizeMode.NoResize;
			SizeToContent = SizeToContent.WidthAndHeight;
			Topmost = Env.Workspace.Settings.WindowTopmost;

			var menuItem = new MenuItem() { Header = "_TaldaNix" };
			menuItem.Items.Add(CreateItem("_Новое окно", delegate { OpenNewWindow(null); }));
			menuItem.Items.Add(CreateItem("_Открыть окно...", delegate { OpenWindowFile(); }));
			templatesItem = new MenuItem() { Header = "Окно из _шаблона" };
			// Заглушка, чтобы пункт раскрывался; список строится при каждом открытии.
			templatesItem.Items.Add(new MenuItem());
			templatesItem.SubmenuOpened += FillTemplates;
			menuItem.Items.Add(templatesItem);
			menuItem.Items.Add(new Separator());
			menuItem.Items.Add(CreateItem("_Плеер", delegate { ShowPlayer(); }));
			menuItem.Items.Add(CreateItem("_Запись", delegate { ShowRecorder(); }));
			riskManItem = CreateItem("_Риск-менеджер...", delegate { ShowRiskManager(); });
			menuItem.Items.Add(riskManItem);
			menuItem.Items.Add(CreateItem("Редактор с_хемы...", delegate { ShowSchemeEditor(); }));
			menuItem.Items.Add(CreateItem("Сохранить схему...", delegate { SaveSchemeFile(); }));
			menuItem.Items.Add(CreateItem("Загрузить схему...", delegate { LoadSchemeFile(); }));
			menuItem.Items.Add(CreateItem("Протокол _работы", delegate { ShowWorkLog(); }));
			menuItem.Items.Add(CreateItem("_Настройки...", delegate { ShowSettings(); }));
			menuItem.Items.Add(CreateItem("Сохранить настройки...", delegate { SaveSettingsFile(); }));
			menuItem.Items.Add(CreateItem("Загрузить настройки...", delegate { LoadSettingsFile(); }));
			menuItem.Items.Add(new Separator());
			// Выход через MainWindow: оно закрывает это окно, а затем закрывается само.
			menuItem.Items.Add(CreateItem("_Выход", delegate { Application.Current.MainWindow.Close(); }));

			var menu = new Menu() { VerticalAlignment = VerticalAlignment.Center };
			menu.Items.Add(menuItem);

			buttons = new WrapPanel();
			var panel = new DockPanel() { LastChildFill = true };
			panel.Children.Add(menu);
			panel.Children.Add(buttons);
			Content = panel;
			UpdateOrientation();

			Env.Workspace.Settings.MainWindowLocation.ApplyAndFix(this);
			// Размер известен только после раскладки.
			Loaded += delegate { WindowLocation.FixByActual(this); };

			// Отслеживание закрытия этого окна (MainWindow.IsClosing).
			new WindowStateHook(this);

			if (Env.Workspace.Settings.LoadHistory)
				Data.History.HistoryLoader.Enable();
			if (Env.Workspace.Settings.TradeLogSave)
				TradeLog.TradeLogStore.Open();

			License.Updated += LicenseUpdated;
			LicenseUpdated();
		}

		static MenuItem CreateItem(string header, RoutedEventHandler click)
		{
			var item = new MenuItem() { Header = header };
			item.Click += click;
			return item;
		}

		void UpdateOrientation()
		{
			var panel = (DockPanel)Content;
			var menu = panel.Children[0];
			if (Env.Workspace.Settings.VertOrientation)
			{
				DockPanel.SetDock(menu, Dock.Top);
				buttons.Orientation = Orientation.Vertical;
			}
			else
			{
				DockPanel.SetDock(menu, Dock.Left);
				buttons.Orientation = Orientation.Horizontal;
			}
		}

		/// <summary>
		/// Риск-менеджер работает, пока действующий ключ его включает. Если до конца срока
		/// действующего ключа меньше LicenseExpireWarning дней, об этом сообщается (при запуске и
		/// при смене ключа, один раз для каждого срока).
		/// </summary>
		void LicenseUpdated()
		{
			if (!CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(LicenseUpdated));
				return;
			}
			if (License.IsValid && License.GetKey().RiskManager)
				RiskManager.Activate();
			else
				RiskManager.Deactivate();
			riskManItem.IsEnabled = RiskManager.Instance != null;

			var key = License.GetKey();
			if (License.IsValid && key.ExpireDateTime != expireWarned &&
				(key.ExpireDateTime - License.Now).TotalDays < Env.Workspace.LicenseExpireWarning)
			{
				expireWarned = key.ExpireDateTime;
				MessageBox.Show("Срок действия ключа истекает " +
					key.ExpireDateTime.ToString("dd/MM/yyyy HH:mm:ss"), Program.FullName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		#region Торговые окна

		/// <summary>
		/// Новое окно с настройками по умолчанию; security, если задан, - его инструмент.
		/// Каждое следующее окно смещается на Env.NewWindowOffset от последнего открытого.
		/// </summary>
		void OpenNewWindow(Security security)
		{
			var settings = new WindowSettings();
			Finisher.FinishInitialization(typeof(WindowSettings), settings);
			settings.Id = Quid.Create();
			if (security != null)
				settings.Security = security;
			if (tradeWindows.Count > 0)
			{
				var last = tradeWindows[tradeWindows.Count - 1];
				settings.WindowBounds.Left = last.Left + Env.NewWindowOffset;
				settings.WindowBounds.Top = last.Top + Env.NewWindowOffset;
			}
			OpenTradeWindow(settings);
		}

		void OpenWindowFile()
		{
			var d = new OpenFileDialog();
			d.Title = "Открыть окно из файла настроек";
			d.Filter = fileDialogsFilter;
			if (d.ShowDialog(this) == true)
				OpenWindowFile(d.FileName, false);
		}

		/// <summary>
		/// Окно из файла .qsw. Окно из шаблона получает новый Id, из своего файла - сохраняет
		/// записанный (и с ним журнал сделок), если окно с таким Id еще не открыто.
		/// </summary>
		void OpenWindowFile(string fileName, bool isTemplate)
		{
			var settings = (WindowSettings)Serializer.Load(fileName, typeof(WindowSettings), TaldaNixWorkspace.Version);
			if (settings == null)
				return;
			Finisher.FinishInitialization(typeof(WindowSettings), settings);
			if (isTemplate)
				settings.Id = Quid.Create();
			OpenTradeWindow(settings);
		}

		void FillTemplates(object sender, RoutedEventArgs e)
		{
			templatesItem.Items.Clear();
			string dir = Path.Combine(Program.ExeFolder, Env.Workspace.TemplatesFolder);
			string[] files = Directory.Exists(dir)
				? Directory.GetFiles(dir, "*." + Env.WindowFileExt) : new string[0];
			Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
			foreach (string file in files)
			{
				string fileName = file;
				// Без "_" в заголовке: подчеркивание в имени файла не должно стать клавишей доступа.
				var item = new MenuItem() {
					Header = new TextBlock() { Text = Path.GetFileNameWithoutExtension(file) }
				};
				item.Click += delegate { OpenWindowFile(fileName, true); };
				templatesItem.Items.Add(item);
			}
			if (files.Length == 0)
				templatesItem.Items.Add(new MenuItem() {
					Header = "(нет шаблонов в " + Env.Workspace.TemplatesFolder + ")", IsEnabled = false });
		}

		void OpenTradeWindow(WindowSettings settings)
		{
			foreach (var tw in tradeWindows)
				if (tw.WindowContext.Settings.Id == settings.Id)
				{
					settings.Id = Quid.Create();
					break;
				}

			var w = new TradeWindow(Env.Workspace.Settings.WindowScheme, settings,
				TakeWindowData(settings.Id));
			// Торговые окна принадлежат MainWindow и сворачиваются вместе с ним.
			w.Owner = Application.Current.MainWindow;
			w.DublicateClicked += TradeWindowDublicateClicked;
			w.Closed += TradeWindowClosed;
			tradeWindows.Add(w);
			// Кнопка до показа: уже при первом Activated окна она отдает ему панель (ее ищет FShowMain).
			AddWindowButton(w);
			w.Show();
			// Представления окна подключили свои обработчики истории; загрузка для них начинается,
			// как после смены настроек окна (WindowContext.ApplySettings).
			Data.History.HistoryLoader.Start();
		}

		void TradeWindowDublicateClicked(object sender, EventArgs e)
		{
			var source = (TradeWindow)sender;
			// Окно-копия получает новый Id и свой журнал сделок.
			var settings = source.WindowContext.Settings.Clone();
			settings.Id = Quid.Create();
			settings.WindowBounds.Read(source);
			settings.WindowBounds.Left += Env.NewWindowOffset;
			settings.WindowBounds.Top += Env.NewWindowOffset;
			OpenTradeWindow(settings);
		}

		void TradeWindowClosed(object sender, EventArgs e)
		{
			var w = (TradeWindow)sender;
			w.DublicateClicked -= TradeWindowDublicateClicked;
			w.Closed -= TradeWindowClosed;
			tradeWindows.Remove(w);
			// Журнал сделок записан в WindowData при закрытии (TradeWindow.Dispose).
			PutWindowData(w.WindowContext.Data);
		}

		/// <summary>
		/// Данные окна с заданным Id, сохраненные при его закрытии, или новые; взятые данные
		/// убираются из рабочего окружения, пока окно открыто.
		/// </summary>
		static WindowData TakeWindowData(Quid id)
		{
			var list = Env.Workspace.WindowData;
			if (list != null)
				for (int i = 0; i < list.Length; i++)
					if (list[i] != null && list[i].WindowId == id)
					{
						var data = list[i];
						var rest = new WindowData[list.Length - 1];
						Array.Copy(list, 0, rest, 0, i);
						Array.Copy(list, i + 1, rest, i, list.Length - i - 1);
						Env.Workspace.WindowData = rest;
						return data;
					}
			return new WindowData(id);
		}

		/// <summary>
		/// Сохраняет данные закрытого окна (дату журнала ведет TradeLogView); окно без сделок не
		/// хранится.
		/// </summary>
		static void PutWindowData(WindowData data)
		{
			if (data.TradeLog == null || data.TradeLog.Length == 0)
				return;
			var list = Env.Workspace.WindowData ?? new WindowData[0];
			var all = new WindowData[list.Length + 1];
			list.CopyTo(all, 0);
			all[list.Length] = data;
			Env.Workspace.WindowData = all;
		}

		#endregion

		#region Прочие окна

		void AddWindowButton(Window w)
		{
			var button = new WindowButton(this, w) { MinWidth = 60, Margin = new Thickness(1) };
			buttons.Children.Add(button);
			w.Closed += delegate { buttons.Children.Remove(button); };
		}

		void ShowPlayer()
		{
			if (playerWindow != null)
			{
				ActivateWindow(playerWindow);
				return;
			}
			playerWindow = new PlayerWindow(OpenNewWindow);
			playerWindow.Owner = Application.Current.MainWindow;
			playerWindow.Closed += delegate { playerWindow = null; };
			playerWindow.Show();
			AddWindowButton(playerWindow);
		}

		void ShowRecorder()
		{
			if (recorderWindow != null)
			{
				ActivateWindow(recorderWindow);
				return;
			}
			recorderWindow = new RecorderWindow();
			recorderWindow.Owner = Application.Current.MainWindow;
			recorderWindow.Closed += delegate { recorderWindow = null; };
			recorderWindow.Show();
			AddWindowButton(recorderWindow);
		}

		void ShowWorkLog()
		{
			if (workLogWindow != null)
			{
				ActivateWindow(workLogWindow);
				return;
			}
			workLogWindow = new WorkLogWindow();
			workLogWindow.Owner = Application.Current.MainWindow;
			workLogWindow.Closed += delegate { workLogWindow = null; };
			// Неактивным: активное окно протокола заморожено и новых записей не показывает.
			workLogWindow.ShowActivated = false;
			workLogWindow.Show();
			AddWindowButton(workLogWindow);
		}

		/// <summary>
		/// Окно, скрытое своей кнопкой (свернутое), показывается снова.
		/// </summary>
		static void ActivateWindow(Window w)
		{
			WindowStateHook.RestoreWindow(w);
			if (w.WindowState == WindowState.Minimized)
				w.WindowState = WindowState.Normal;
			w.Activate();
		}

		void ShowRiskManager()
		{
			if (RiskManager.Instance != null)
				new RiskManWindow(RiskManager.Instance) { Owner = this }.ShowDialog();
		}

		void ShowSchemeEditor()
		{
			var w = new SchemeEditorWindow(Env.Workspace.Settings.WindowScheme) { Owner = this };
			w.Apply += ApplyScheme;
			w.ShowDialog();
		}

		void ApplyScheme(WindowScheme scheme)
		{
			Env.Workspace.Settings.WindowScheme = scheme;
			foreach (var tw in tradeWindows)
				tw.WindowContext.ApplyScheme(scheme);
		}

		void SaveSchemeFile()
		{
			var d = new SaveFileDialog();
			d.Title = "Сохранить схему в файл";
			d.Filter = schemeFilesFilter;
			if (d.ShowDialog(this) == true)
				Serializer.Save(d.FileName, typeof(WindowScheme), TaldaNixWorkspace.Version,
					Env.Workspace.Settings.WindowScheme);
		}

		/// <summary>
		/// Схема из файла .qss применяется, как схема из редактора.
		/// </summary>
		void LoadSchemeFile()
		{
			var d = new OpenFileDialog();
			d.Title = "Загрузить схему из файла";
			d.Filter = schemeFilesFilter;
			if (d.ShowDialog(this) != true)
				return;
			var scheme = (WindowScheme)Serializer.Load(d.FileName, typeof(WindowScheme), TaldaNixWorkspace.Version);
			if (scheme == null)
				return;
			Finisher.FinishInitialization(typeof(WindowScheme), scheme);
			ApplyScheme(scheme);
		}

		void ShowSettings()
		{
			var w = new MainSettingsWindow() { Owner = this };
			w.OrientationChanged += UpdateOrientation;
			w.WindowTopMostChanged += UpdateTopmost;
			w.TradeWindowTitleChanged += UpdateTitles;
			w.ShowDialog();
		}

		void UpdateTopmost()
		{
			Topmost = Env.Workspace.Settings.WindowTopmost;
			Application.Current.MainWindow.Topmost = Env.Workspace.Settings.WindowTopmost;
		}

		void UpdateTitles()
		{
			foreach (var tw in tradeWindows)
				tw.UpdateTitle();
		}

		/// <summary>
		/// Настройки программы в файл .cfg, с подключениями (во время работы их хранит
		/// ConnectorManager, а Settings.Connectors пуст).
		/// </summary>
		void SaveSettingsFile()
		{
			var d = new SaveFileDialog();
			d.Title = "Сохранить настройки программы в файл";
			d.Filter = settingsFilesFilter;
			if (d.ShowDialog(this) != true)
				return;
			Env.Workspace.Settings.Connectors = Connector.Manager.ConnectorManager.GetSettings();
			Serializer.Save(d.FileName, typeof(TaldaNixSettings), TaldaNixWorkspace.Version, Env.Workspace.Settings);
			Env.Workspace.Settings.Connectors = null;
		}

		/// <summary>
		/// Настройки программы из файла .cfg заменяют текущие и применяются, как при запуске и
		/// при их изменении в окне настроек.
		/// </summary>
		void LoadSettingsFile()
		{
			var d = new OpenFileDialog();
			d.Title = "Загрузить настройки программы из файла";
			d.Filter = settingsFilesFilter;
			if (d.ShowDialog(this) != true)
				return;
			var settings = (TaldaNixSettings)Serializer.Load(d.FileName, typeof(TaldaNixSettings), TaldaNixWorkspace.Version);
			if (settings == null)
				return;
			Finisher.FinishInitialization(typeof(TaldaNixSettings), settings);
			Env.Workspace.Settings = settings;
			ApplyScheme(settings.WindowScheme);
			UpdateOrientation();
			UpdateTopmost();
			Connector.Manager.ConnectorManager.ApplySettings(settings.Connectors);
			settings.Connectors = null;
			UpdateTitles();
			if (settings.LoadHistory)
				Data.History.HistoryLoader.Enable();
			else
				Data.History.HistoryLoader.Disable();
			if (settings.TradeLogSave)
				TradeLog.TradeLogStore.Open();
			else
				TradeLog.TradeLogStore.Close();
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			var key = e.Key == Key.System ? e.SystemKey : e.Key;
			if (key == Env.Workspace.FKeyRecord)
			{
				ShowRecorder();
				e.Handled = true;
			}
			else if (key == Env.Workspace.FKeyReplay)
			{
				ShowPlayer();
				e.Handled = true;
			}
			base.OnPreviewKeyDown(e);
		}

		#endregion

		#region Закрытие

		/// <summary>
		/// Выход: по желанию подтверждается, затем закрываются торговые окна (каждое может
		/// спросить о сохранении и отменить выход). Событие Closing (на него подписано MainWindow)
		/// поднимается, только если выход не отменен.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (!IsDisposed)
			{
				if (Env.Workspace.Settings.ConfirmExit &&
					MessageBox.Show(this, "Завершить работу TaldaNix?", Program.FullName,
						MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
						!= MessageBoxResult.Yes)
					e.Cancel = true;

				if (!e.Cancel)
					foreach (var tw in tradeWindows.ToArray())
					{
						tw.Close();
						if (tradeWindows.Contains(tw))
						{
							e.Cancel = true;
							break;
						}
					}
			}
			if (!e.Cancel)
				base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			Dispose();
			base.OnClosed(e);
		}

		/// <summary>
		/// Сохраняет положение окна и данные торговых окон, которые еще открыты (при завершении
		/// сеанса Windows окна не закрываются), и закрывает общий журнал сделок.
		/// </summary>
		public void Dispose()
		{
			if (IsDisposed)
				return;
			IsDisposed = true;

			License.Updated -= LicenseUpdated;
			foreach (var tw in tradeWindows.ToArray())
			{
				tw.Dispose();
				TradeWindowClosed(tw, EventArgs.Empty);
			}
			Env.Workspace.Settings.MainWindowLocation.Read(this);
			TradeLog.TradeLogStore.Close();
		}

		#endregion
	}
}
