/*
 * Hosts one WPF trading window for a single security. The constructor builds a WindowContext first
 * and hands it to the trade manager, trade log view and scalp view; every later step reads
 * settings through it. Key presses and quote clicks are turned into configured actions, which run
 * through the trade manager at the scalp view's selected price. A slow refresher timer redraws the
 * status bar, including a position mismatch warning. Closing first asks whether to save settings
 * to a file, then Dispose unsubscribes from static events and saves the trade log and window
 * state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TaldaNix.AppService;
using TaldaNix.Connector.Manager;
using TaldaNix.Context;
using TaldaNix.Context.Statuses;
using TaldaNix.Data;
using TaldaNix.Serialization;
using TaldaNix.Trading;
using TaldaNix.Trading.Trader;
using TaldaNix.TradeLog;
using TaldaNix.View;
using TaldaNix.Windows.Main;
using TaldaNix.Workspace;

namespace TaldaNix.Windows.Trade
{
	internal sealed partial class TradeWindow : Window, IPublicTitle
	{
		// Public:
		private EventHandler dublicateClicked;
		/// <summary>
		/// Raised only by MenuDublicateClick, with this window as sender; the window leaves the
		/// work to its subscribers.
		/// </summary>
		public event EventHandler DublicateClicked
		{
			add { dublicateClicked += value; }
			remove { dublicateClicked -= value; }
		}

		public WindowContext WindowContext { get { return wc; } }
		public TradeManager TradeManager { get { return tmgr; } }

		/// <summary>
		/// The order matters: wc must exist before the manager, log view and scalp view, which all
		/// take it, and the input tables must be built before any key or click can arrive.
		/// </summary>
		public TradeWindow(WindowScheme scheme, WindowSettings settings, WindowData data)
		{
			InitializeComponent();

			wc = new WindowContext(scheme, settings, data);
			wc.ContextChanged += ContextChanged;

			Program.Log.Put(wc.IdText + " Initializaion");

			tmgr = new TradeManager(wc);
			tmgr.WorkSizeChanged += WorkSizeChanged;

			tradeLog = new TradeLogView(wc);
			// The handler ignores its argument, so null is passed.
			tradeLog.Updated += delegate() { UpdateResultStatus(null); };

			pressedKeys = new HashSet<Key>();
			// Starts at the saved scale; LoadWindowState later sets the slider to the same value.
			svTransform = new ScaleTransform(wc.Settings.ViewScale, wc.Settings.ViewScale);

			sv = new ScalpView(wc);
			sv.LayoutTransform = svTransform;
			sv.AutoCenteringChanged += UpdateAcStatus;
			sv.QuoteClicked += QuoteClicked;
			// The scalp view's order-move requests go straight to the trade manager.
			sv.MoveOrdersHandler += tmgr.MoveOrders;
			dock.Children.Add(sv);

			InitUserActions();
			InitMenuTips();
			UpdateEmuMenu();
			InitScaleSlider();
			UpdateAcStatus();
			UpdateResultStatus(null);
			workSize.Value = wc.Settings.WorkSize;
			LoadWindowState();
			UpdateTitle();

			UpdateStatusBar();

			// These subscriptions are on static publishers, so Dispose must remove each one or the
			// window would keep getting callbacks after it closes.
			TraderProvider.TradeModeChanged += UpdateEmuMenu;
			ConnectorManager.ConnectorAdded += ConnectorChanged;
			ConnectorManager.ConnectorRemoved += ConnectorChanged;

			// UpdateStatusBar runs once per slow refresher tick from here until Dispose.
			Refresher.Slow.Register(UpdateStatusBar);
			wc.DataProvider.OwnTrades.Handler += UpdateResultStatus;
			// Paired with TradeLogSaver.Save in Dispose.
			TradeLogSaver.Load(wc, tmgr);

			ToolTipService.SetShowDuration(connectorStatus, Env.Workspace.StatusShowDuration);
			ToolTipService.SetShowDuration(traderStatus, Env.Workspace.StatusShowDuration);
			ToolTipService.SetShowDuration(opqStatus, Env.Workspace.StatusShowDuration);

			// The trade log window is opened only after Loaded, because WPF refuses a window as
			// Owner before that window has been shown.
			this.Loaded += WindowLoaded;
		}

		private void WindowLoaded(object sender, RoutedEventArgs e) { InitTradeLogWindow(); }

		protected override void OnClosed(EventArgs e)
		{
			// Runs only after OnClosing has let the close go ahead.
			Dispose();
			base.OnClosed(e);
		}

		/// <summary>
		/// The isDisposed flag makes repeat calls do nothing. OnClosing also reads it and skips its
		/// save prompt once the window is disposed. The trade log is saved before wc.Dispose
		/// because the saver is handed wc.
		/// </summary>
		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;

			TraderProvider.TradeModeChanged -= UpdateEmuMenu;
			ConnectorManager.ConnectorAdded -= ConnectorChanged;
			ConnectorManager.ConnectorRemoved -= ConnectorChanged;

			Refresher.Slow.Unregister(UpdateStatusBar);
			wc.DataProvider.OwnTrades.Handler -= UpdateResultStatus;

			tmgr.Dispose();
			TradeLogSaver.Save(tradeLog, wc);
			wc.Dispose();
			SaveWindowState();
			Program.Log.Put(wc.IdText + " Disposed");
		}

		// Public Title
		private Action publicTitleUpdated;
		public event Action PublicTitleUpdated
		{
			add { publicTitleUpdated += value; }
			remove { publicTitleUpdated -= value; }
		}
		public string PublicTitle { get; private set; }
		/// <summary>
		/// Builds the title from the parts enabled in the workspace TradeWindowTitle flags. For
		/// example, with CName and Account enabled, CName "A", ticker "T" and account 5, the result
		/// is "A / T 5". PublicTitle is taken before the connector's text logo is appended, so the
		/// logo appears only in the window's own Title. With no ticker, both titles get the
		/// placeholder. Subscribers are notified in both branches.
		/// </summary>
		public void UpdateTitle()
		{
			Security sec = wc.Settings.Security;

			if (String.IsNullOrWhiteSpace(sec.Ticker))
				Title = PublicTitle = "{новое окно}";
			else
			{
				var sb = new System.Text.StringBuilder();

				if ((Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.CName) != 0)
				{
					sb.Append(sec.CName);
					sb.Append(" / ");
				}
				sb.Append(sec.Ticker);

				if ((Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.AuxCode) != 0 &&
					!String.IsNullOrWhiteSpace(sec.AuxCode))
				{
					sb.Append(" ");
					sb.Append(sec.AuxCode);
				}

				if ((Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.Account) != 0)
				{
					sb.Append(" ");
					sb.Append(wc.Settings.Account.ToString());
				}

				if ((Env.Workspace.Settings.TradeWindowTitle & TradeWindowTitle.WinId) != 0)
				{
					sb.Append(" ");
					sb.Append(wc.IdText);
				}

				if (!String.IsNullOrWhiteSpace(wc.Settings.UserTitle))
				{
					sb.Append(" ");
					sb.Append(wc.Settings.UserTitle);
				}

				PublicTitle = sb.ToString();

				// This returns null when no connector with that name is registered, and then the
				// logo is skipped; ConnectorChanged calls this method again when connectors come
				// and go.
				var cc = ConnectorManager.GetConnector(sec.CName);
				if (cc != null && !String.IsNullOrWhiteSpace(cc.Attribute.TextLogo))
				{
					sb.Append(" ");
					sb.Append(cc.Attribute.TextLogo);
				}

				Title = sb.ToString();

			}
			
			if (publicTitleUpdated != null) publicTitleUpdated();
		}

		//
		// Private:
		private readonly WindowContext wc;
		private readonly TradeManager tmgr;
		private readonly TradeLogView tradeLog;
		/// <summary>
		/// Holds the keys seen going down and not yet up, so that an auto-repeated KeyDown gives
		/// isFirst false.
		/// </summary>
		private readonly HashSet<Key> pressedKeys;

		private readonly ScaleTransform svTransform;
		private readonly ScalpView sv;

		/// <summary>
		/// Blocks only KeyAction.Operation bindings; navigation and function keys still work.
		/// </summary>
		private bool isKeyOpBlocked = false;
		/// <summary>
		/// Counts down slow refresher ticks after an operation key fires; while it is above zero
		/// the key status shows the activity mark.
		/// </summary>
		private int keyEventShowTick = 0;

		/// <summary>
		/// The number of consecutive slow ticks in which the filled balance and the position
		/// quantity have differed.
		/// </summary>
		private int posMistimingCount = 0;

		/// <summary>
		/// Holds the one open config window, or null; its Closed handler clears it.
		/// </summary>
		private ConfigWindow cfgw;
		private TradeLogWindow tlw;

		private bool isDisposed;

		// Actions preparation:
		private KeyEventActions GetKeyEventActions(string eventName, KeyBinding[] bindings, int extCapacity = 0)
		{
			// extCapacity reserves room for entries the caller adds after the user bindings.
			var keyActions = new KeyEventActions(eventName, bindings.Length + extCapacity);
			Operation op;

			foreach (var binding in bindings)
			{
				// A binding with an explicit action is stored by its action and Id. A binding with
				// KeyAction.Operation refers to a configured operation. If no operation exists for
				// its Id, the binding is silently dropped.
				if (binding.Action != KeyAction.Operation)
					keyActions[binding.Key] = new KeyEventAction(binding.Action, binding.Id);
				else if (wc.Settings.Operations.TryGetValue(binding.Id, out op))
					keyActions[binding.Key] = new KeyEventAction(binding.Action, op.Actions);
			}
			return keyActions;
		}

		/// <summary>
		/// Shared empty array, so mouse action slots are never null and need no checks.
		/// </summary>
		private static readonly OwnAction[] emptyActions = new OwnAction[0];
		
		/// <summary>
		/// An id of zero or less means no operation is bound; an unknown id also gives the empty
		/// array.
		/// </summary>
		private OwnAction[] GetMouseActions(int id)
		{
			Operation op;

			if (id > 0 && wc.Settings.Operations.TryGetValue(id, out op))
				return op.Actions;
			else
				return emptyActions;
		}

		/// <summary>
		/// Rebuilt from scratch on every context change, so edited bindings apply at once. The
		/// workspace function keys are added after the user's KeyDown bindings.
		/// </summary>
		private void InitUserActions()
		{
			keyDownActions = GetKeyEventActions("KeyDown", wc.Settings.KeyDownBindings, 9);
			keyUpActions = GetKeyEventActions("KeyUp", wc.Settings.KeyUpBindings);

			/* Check FKeys: */
			keyDownActions.Add(Env.Workspace.FKeyShowMain, new KeyEventAction(KeyAction.FShowMain));
			keyDownActions.Add(Env.Workspace.FKeySaveConf, new KeyEventAction(KeyAction.FSaveSettings));
			keyDownActions.Add(Env.Workspace.FKeyLoadConf, new KeyEventAction(KeyAction.FLoadSettings));
			keyDownActions.Add(Env.Workspace.FKeyCfgOrExit, new KeyEventAction(KeyAction.FCfgOrClose));
			keyDownActions.Add(Env.Workspace.FKeyTradeLog, new KeyEventAction(KeyAction.FTradeLog));
			keyDownActions.Add(Env.Workspace.FKeyEmulator, new KeyEventAction(KeyAction.FEmulator));
			keyDownActions.Add(Env.Workspace.FKeyPosWindow, new KeyEventAction(KeyAction.FPosEditWindow));
			keyDownActions.Add(Env.Workspace.FKeyClearGraph, new KeyEventAction(KeyAction.FClearGraphics));
			keyDownActions.Add(Env.Workspace.FKeyClearLevels, new KeyEventAction(KeyAction.FClearLevels));
			keyDownActions.Add(Env.Workspace.FKeyShowMenu, new KeyEventAction(KeyAction.FShowMenu));

			// Indexed by mouse button number; bindings for buttons past the array length are
			// skipped.
			mouseActions = new MouseActions[MouseBinding.MouseButtonsCount];
			foreach (MouseBinding binding in wc.Settings.MouseBindings)
			{
				int btn = (int)binding.Button;
				if (btn >= mouseActions.Length) continue;

				// Quote types other than these three are ignored.
				switch (binding.Quote)
				{
					case QuoteType.Ask:
						mouseActions[btn].Ask = GetMouseActions(binding.Id);
						continue;
					case QuoteType.Spread:
						mouseActions[btn].Spread = GetMouseActions(binding.Id);
						continue;
					case QuoteType.Bid:
						mouseActions[btn].Bid = GetMouseActions(binding.Id);
						continue;
				}
			}
			// Fills each slot left unbound with the empty array, so QuoteClicked can execute any
			// slot directly.
			for (int i = 0; i < mouseActions.Length; ++i)
			{
				if (mouseActions[i].Ask == null) mouseActions[i].Ask = emptyActions;
				if (mouseActions[i].Spread == null) mouseActions[i].Spread = emptyActions;
				if (mouseActions[i].Bid == null) mouseActions[i].Bid = emptyActions;
			}
		}

		private void InitMenuTips()
		{
			// The tooltips and gesture texts show the function keys as configured in the
			// workspace.
			menu.ToolTip = "Меню окна (" + Env.Workspace.FKeyShowMenu + ")";
			menuSaveConf.InputGestureText = Env.Workspace.FKeySaveConf.ToString();
			menuLoadConf.InputGestureText = Env.Workspace.FKeyLoadConf.ToString();
			menuSettings.InputGestureText = Env.Workspace.FKeyCfgOrExit.ToString();
			menuTradeLog.InputGestureText = Env.Workspace.FKeyTradeLog.ToString();
			menuEmulation.InputGestureText = Env.Workspace.FKeyEmulator.ToString();
			menuDropPos.InputGestureText = Env.Workspace.FKeyPosWindow.ToString();
			menuClearGraph.InputGestureText = Env.Workspace.FKeyClearGraph.ToString();
			menuClearLevels.InputGestureText = Env.Workspace.FKeyClearLevels.ToString();
		}

		/// <summary>
		/// Emulation can be toggled only in Normal trade mode. The item shows as checked when this
		/// window's emulator is on, or when the global mode is not Normal.
		/// </summary>
		private void UpdateEmuMenu()
		{
			menuEmulation.IsEnabled =
				TraderProvider.TradeMode == TradeMode.Normal;
			menuEmulation.IsChecked =
				wc.Settings.Emulator.IsEnabled || (TraderProvider.TradeMode != TradeMode.Normal);
		}

		// Key processing:
		private bool ProcessKey(Key key, bool isFirst, KeyEventActions keyEventActions)
		{
			KeyEventAction keyEventAction;

			if (keyEventActions.TryGetValue(key, out keyEventAction))
			{
				switch (keyEventAction.KeyAction)
				{
					case KeyAction.Operation:
					{
						if (!isFirst || isKeyOpBlocked) break;
						ExecActions(keyEventActions.EventName, keyEventAction.OwnActions);
						// Keeps the activity mark in the key status for the scheme's number of
						// slow ticks.
						keyEventShowTick = wc.Scheme.KeyEventShowTicks;
						break;
					}
					case KeyAction.KeyOpBlock:
					{
						if (!isFirst) break;
						isKeyOpBlocked = true;
						Program.Log.Put(wc.IdText + " Клавиатура блокирована");
						break;
					}
					case KeyAction.KeyOpUnblock:
					{
						if (!isFirst) break;
						isKeyOpBlocked = false;
						keyEventShowTick = 0;
						Program.Log.Put(wc.IdText + " Клавиатура разблокирована");
						break;
					}
					case KeyAction.CenterSpread: sv.CenterSpread(); break;
					case KeyAction.PageUp: sv.Page(1); break;
					case KeyAction.PageDown: sv.Page(-1); break;
					// The slider clamps the value to its Minimum and Maximum, which
					// InitScaleSlider takes from the scheme.
					case KeyAction.ScaleUp: svScale.Value += wc.Scheme.ViewScaleDelta; break;
					case KeyAction.ScaleDown: svScale.Value -= wc.Scheme.ViewScaleDelta; break;
					case KeyAction.ClustersBkwd: sv.ClustersScrollLeft(keyEventAction.Id); break;
					case KeyAction.ClustersFwd: sv.ClustersScrollRight(keyEventAction.Id); break;
					case KeyAction.ClustersClear: sv.ClustersClear(keyEventAction.Id); break;
					case KeyAction.FShowMain:
						foreach (Window w in OwnedWindows) if (w is TaldaNixWindow) w.Activate();
						break;
					case KeyAction.FSaveSettings: MenuSaveSettingsClick(this, null); break;
					case KeyAction.FLoadSettings: MenuLoadSettingsClick(this, null); break;
					case KeyAction.FCfgOrClose:
					{
						switch (Keyboard.Modifiers)
						{
							// Control closes the window; with Alt the key is left unhandled so the
							// system can process it; any other modifier opens the settings.
							case ModifierKeys.Control: MenuCloseClick(this, null); break;
							case ModifierKeys.Alt: return false;
							default: MenuSettingsClick(this, null); break;
						}
						break;
					}
					case KeyAction.FTradeLog: MenuTradeLogClick(this, null); break;
					case KeyAction.FEmulator: MenuEmulationClick(this, null); break;
					case KeyAction.FPosEditWindow: MenuPosEditClick(this, null); break;
					case KeyAction.FClearGraphics: MenuClearGraphicsClick(this, null); break;
					case KeyAction.FClearLevels: MenuClearLevelsClick(this, null); break;
					case KeyAction.FShowMenu: menu.IsSubmenuOpen = true; menu.Focus(); break;
					// No UpdateKeyStatus here, since nothing happened.
					default: return false; // Unknown key
				}
				UpdateKeyStatus();
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// IsKeyboardFocused is true only when the window itself holds focus, so keys typed into a
		/// focused child control are not turned into trade actions.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (IsKeyboardFocused)
			{
				// While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
				var key = e.Key == Key.System ? e.SystemKey : e.Key;
				bool isFirst = pressedKeys.Add(key);
				e.Handled = ProcessKey(key, isFirst, keyDownActions);
			}
			base.OnPreviewKeyDown(e);
		}

		protected override void OnPreviewKeyUp(KeyEventArgs e)
		{
			if (IsKeyboardFocused)
			{
				var key = e.Key == Key.System ? e.SystemKey : e.Key;
				// Remove returns false for a key whose press was not seen here, so KeyUp
				// operations fire only for keys pressed while this window had focus.
				bool isFirst = pressedKeys.Remove(key);
				e.Handled = ProcessKey(key, isFirst, keyUpActions);
			}
			base.OnPreviewKeyUp(e);
		}

		// Mouse processing:
		private void ExecActions(string descr, OwnAction[] actions)
		{
			for (int i = 0; i < actions.Length; ++i)
				tmgr.ExecAction(descr, actions[i], sv.SelectedPrice);
		}

		/// <summary>
		/// The clicked price picks the side. With Bid 100 and Ask 102, a price of 102 or more runs
		/// the Ask actions, 100 or less runs the Bid actions, and 101 runs the Spread actions. Ask
		/// is checked first, so crossed quotes resolve to Ask.
		/// </summary>
		private void QuoteClicked(MouseButton button, int price)
		{
			int btn = (int)button;
			Quotes quotes = wc.DataProvider.LastQuotes;

			if (btn < mouseActions.Length)
			{
				if (price >= quotes.Ask)
					ExecActions("MouseAsk", mouseActions[btn].Ask);
				else if (price <= quotes.Bid)
					ExecActions("MouseBid", mouseActions[btn].Bid);
				else
					ExecActions("MouseSpread", mouseActions[btn].Spread);
			}

		}

		private void ResetViewScale(object sender, MouseButtonEventArgs e)
		{
			svScale.Value = 1.0;
		}

		/// <summary>
		/// Keeps the scalp view's layout scale equal to the slider value.
		/// </summary>
		private void ViewScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			svTransform.ScaleX = e.NewValue;
			svTransform.ScaleY = e.NewValue;
		}

		/// <summary>
		/// The setting is written before the manager and the config window are told, since they
		/// read it back from wc.Settings.
		/// </summary>
		private void ApplyWorkSize(object sender, Windows.Controls.ValueChangedEventArgs e)
		{
			wc.Settings.WorkSize = (int)workSize.Value;
			tmgr.WorkSizeUpdated();
			if (cfgw != null) cfgw.UpdateWorkSize();
		}

		private void KeyStatusClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && e.ClickCount > 1)
			{
				// MenuSettingsClick always leaves cfgw set, so the next call can go straight to a
				// page of the config window.
				MenuSettingsClick(sender, e);
				cfgw.ShowManagement();
			}
		}

		private void OpqStatusClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && e.ClickCount > 1)
			{
				MenuSettingsClick(sender, e);
				cfgw.ShowOperations();
			}
		}

		private void PosStatusClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && e.ClickCount > 1)
			{
				MenuSettingsClick(sender, e);
				cfgw.ShowTrade();
			}
		}

		private void ResultStatusClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && e.ClickCount > 1)
			{
				MenuTradeLogClick(sender, e);
			}
		}

		// Status bar updates:
		private void UpdateStatusIndicator(StatusBarItem sbItem, Status status)
		{
			if (status.Updated)
			{
				if (status.IsError) sbItem.Background = Brushes.Red;
				else if (status.IsWarning) sbItem.Background = Brushes.Orange;
				else if (status.IsConnected) sbItem.Background = Brushes.LimeGreen;
				else sbItem.Background = Brushes.Silver;
				sbItem.ToolTip = status.Text;
			}
		}

		private void UpdateStatusBar()
		{
			// Connector staus:
			UpdateStatusIndicator(connectorStatus, wc.DataProvider.Status);

			// Trader staus:
			UpdateStatusIndicator(traderStatus, tmgr.TraderProvider);

			// Keys status:
			if (keyEventShowTick > 0)
			{
				// The key status is redrawn only when the countdown reaches zero, which removes
				// the activity mark.
				--keyEventShowTick;
				if (keyEventShowTick == 0) UpdateKeyStatus();
			}

			// Op queue status:
			if (tmgr.QueueUpdated)
			{
				opqStatus.Text = (tmgr.QueueLength > 0) ? ("• " + tmgr.QueueLength + " •") : "· · ·";
				opqStatus.ToolTip = tmgr.GetQueueText();
			}

			// Position status:
			if (tmgr.FilledBalanceUpdated)
			{
				// Shows "L" plus the size for a long balance and "S" plus its magnitude for a
				// short one; a balance of -3 shows as S followed by 3 in the base number format. A
				// zero balance shows "Ø".
				posStatus.Text =
					(tmgr.FilledBalance > 0) ? ("L " + tmgr.FilledBalance.ToString("N", Env.BaseFormat)) :
					(tmgr.FilledBalance < 0) ? ("S " + (-tmgr.FilledBalance).ToString("N", Env.BaseFormat)) :
					"Ø";
			}

			if (tmgr.FilledBalance != tmgr.Position.Quantity)
			{
				// The count stops rising once past the threshold, so the warning fires once per
				// mismatch run. With a threshold of 3, ticks 0 to 2 only count, and the tick with
				// count 3 turns the item red, warns and reports; after that nothing more happens
				// until the values agree.
				if (posMistimingCount <= wc.Scheme.PosMistimingWarning)
				{
					if (posMistimingCount == wc.Scheme.PosMistimingWarning)
					{
						posStatusItem.Background = Brushes.Red;
						wc.DataProvider.PutMessage(MessageType.Warning,
							"Внимание!\n" +
							"В течение " + (Env.SlowRefreshInterval * wc.Scheme.PosMistimingWarning * 0.001)
							+ " секунд наблюдается рассинхронизация информации о позиции.\n"
							+ "\n" +
							"Позиция «по заявкам»: " + tmgr.FilledBalance + "\n" +
							"Позиция «по сделкам»: " + tmgr.Position.Quantity + "\n\n" +
							"Это может быть следствием сбоя в подключении к торгам. "
							+ "Для продолжения работы рекомендуется восстановить синхронизицию. "
							+ "При необходимости воспользуйтесь меню «Корректировка позиции».");

						Program.Log.Put(wc.IdText +
							" Рассинхронизация позиции: по заявкам " + tmgr.FilledBalance +
							", по сделкам " + tmgr.Position.Quantity);

						// The error report is sent on a thread pool thread so the UI thread does
						// not wait for it.
						ThreadPool.QueueUserWorkItem(delegate
						{
							AppServiceRequest.Send(RequestType.Error,
								"Mistiming. " + Program.Log.GetText(Env.Workspace.WorkLogDTFormat),
								wc.Settings.Security.ToString());
						});
					}

					++posMistimingCount;
				}
			}
			else
			{
				// Once the values agree again, the count and the red background are cleared, which
				// re-arms the warning.
				if (posMistimingCount != 0)
				{
					posMistimingCount = 0;
					posStatusItem.Background = Brushes.Transparent;
				}
			}
		}

		private void InitScaleSlider()
		{
			svScale.Minimum = wc.Scheme.ViewScaleMin;
			svScale.Maximum = wc.Scheme.ViewScaleMax;
			svScale.TickFrequency = wc.Scheme.ViewScaleDelta;
		}

		private void UpdateAcStatus()
		{
			acStatus.Text = sv.AutoCentering ? "↑↓" : "-";
		}

		private void UpdateKeyStatus()
		{
			// When the window lacks focus, the scalp view is dimmed to the scheme's opacity as a
			// sign that keys will not trade.
			if (IsKeyboardFocused)
			{
				sv.Opacity = 1.0;

				if (isKeyOpBlocked)
				{
					keyStatus.Text = "×";
					keyStatusItem.Background = System.Windows.Media.Brushes.Silver;
				}
				else
				{
					keyStatus.Text = keyEventShowTick > 0 ? "℗" : "○";
					keyStatusItem.Background = System.Windows.Media.Brushes.Transparent;
				}
			}
			else
			{
				sv.Opacity = wc.Scheme.LostFocusOpacity;
				keyStatusItem.Background = System.Windows.Media.Brushes.Silver;
				keyStatus.Text = "нет фокуса";
			}
		}

		private void OnFocusChanged()
		{
			Program.Log.Put(wc.IdText + " Фокус изменен, нажатых клавиш: " + pressedKeys.Count);
			UpdateKeyStatus();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			OnFocusChanged();
			base.OnLostKeyboardFocus(e);
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			// Drops keys released while focus was elsewhere; otherwise their next press would
			// count as a repeat and operations bound to them would not fire.
			pressedKeys.RemoveWhere(key => !Keyboard.IsKeyDown(key));
			OnFocusChanged();
			base.OnGotKeyboardFocus(e);
		}

		/// <summary>
		/// The argument is unused; the text is always read again from the trade log view.
		/// </summary>
		private void UpdateResultStatus(StreamData data)
		{
			avgResultPerLot.Text = wc.Settings.Security.GetString(tradeLog.AverageResultPerLot);
			tradesCount.Text = tradeLog.TradeCount.ToString("N", Env.BaseFormat);
			lastResult.Text = wc.Settings.Security.GetString(tradeLog.CurrentTotal);
		}

		private KeyEventActions keyDownActions;
		private MouseActions[] mouseActions;
		private KeyEventActions keyUpActions;

		// Save / Load settings:

		private const string fileDialogsFilter = "Настройки окна TaldaNix (*.qsw)|*.qsw";
		private void MenuDublicateClick(object sender, RoutedEventArgs e)
		{
			if (dublicateClicked != null) dublicateClicked(this, EventArgs.Empty);
		}

		/// <summary>
		/// Returns true only when the user confirms and Serializer.Save succeeds; OnClosing cancels
		/// the close otherwise. Trade log window settings and window state are written into
		/// wc.Settings first, so the file holds the current layout. The default file name gets the
		/// extension only when it is not empty.
		/// </summary>
		private bool ShowSaveSettingsDialog()
		{
			SaveFileDialog d = new SaveFileDialog();
			d.Title = "Сохранить настройки окна в файл";
			d.Filter = fileDialogsFilter;
			d.FileName = wc.Settings.Security.ToString("c.t.a.i");
			if (!String.IsNullOrEmpty(d.FileName)) d.FileName = d.FileName + ".qsw";

			if (d.ShowDialog(this) == true)
			{
				if (tlw != null) tlw.SaveSettings();
				SaveWindowState();
				return Serializer.Save(d.FileName, typeof(WindowSettings),
					TaldaNixWorkspace.Version, wc.Settings);
			}
			else return false;
		}

		private void MenuSaveSettingsClick(object sender, RoutedEventArgs e)
		{
			ShowSaveSettingsDialog(); this.Focus();
		}

		private void MenuLoadSettingsClick(object sender, RoutedEventArgs e)
		{
			OpenFileDialog d = new OpenFileDialog();
			d.Title = "Загрузить настройки окна из файла";
			d.Filter = fileDialogsFilter;

			if (d.ShowDialog(this) == true)
			{
				// A null result leaves the current settings untouched.
				WindowSettings settings = (WindowSettings)Serializer.Load(
					d.FileName, typeof(WindowSettings), TaldaNixWorkspace.Version);

				if (settings != null)
				{
					// Completes the loaded object before it is applied.
					Finisher.FinishInitialization(typeof(WindowSettings), settings);

					// Owned windows other than TaldaNixWindow instances are closed before the new
					// settings apply. This is why the config and trade log windows are not left
					// bound to the old settings.
					foreach (Window w in OwnedWindows)
						if (!(w is TaldaNixWindow)) w.Close();
					// The window stays hidden while ApplySettings runs and is shown again
					// afterwards.
					Hide();
					wc.ApplySettings(settings, false);
					Show();
				}
			}
			this.Focus();
		}

		/// <summary>
		/// Keeps a single config window: a second request only activates the open one. Closing it
		/// gives focus back to this window.
		/// </summary>
		private void MenuSettingsClick(object sender, RoutedEventArgs e)
		{
			if (cfgw == null)
			{
				cfgw = new ConfigWindow(wc);
				cfgw.Owner = this;
				cfgw.Closing += (a, b) => Activate();
				cfgw.Closed += (a, b) => { cfgw = null; };
				cfgw.Show();
			}
			else cfgw.Activate();
		}

		private void MenuTradeLogClick(object sender, RoutedEventArgs e)
		{
			// The persisted flag is flipped first, and InitTradeLogWindow then opens or closes the
			// window to match it.
			wc.Settings.TradeLog.Show = !wc.Settings.TradeLog.Show;
			InitTradeLogWindow();
		}

		private void MenuEmulationClick(object sender, RoutedEventArgs e)
		{
			// Allowed only in Normal trade mode. No prompt appears when the queue is empty and
			// both the filled balance and the position are zero; otherwise the user must answer
			// Yes. The && binds tighter than ||, so those three tests form one group.
			if (TraderProvider.TradeMode == TradeMode.Normal &&
				(tmgr.QueueLength == 0 && tmgr.FilledBalance == 0 && tmgr.Position.Quantity == 0 ||
				MessageBox.Show(this,
				"Переключение режима эмуляции приведет к сбросу информации об активных заявках и рыночной позиции. Продолжить?",
				PublicTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
			{
				tmgr.TraderProvider.SwitchEmulation();
				UpdateEmuMenu();
			}
		}

		private void MenuPosEditClick(object sender, RoutedEventArgs e)
		{
			// Modal, so the window stays blocked until the position edit closes.
			PosEditWindow w = new PosEditWindow(wc, tmgr, tradeLog);
			w.Owner = this;
			w.ShowDialog();
		}

		private void MenuClearGraphicsClick(object sender, RoutedEventArgs e)
		{
			sv.ClearGraphics();
		}

		private void MenuClearLevelsClick(object sender, RoutedEventArgs e)
		{
			sv.ClearLevels();
		}

		private void MenuCloseClick(object sender, RoutedEventArgs e) { Close(); }

		/// <summary>
		/// Brings the trade log window in line with the setting. Its Closed handler clears the
		/// field and the menu check, so a later call can open a new one.
		/// </summary>
		private void InitTradeLogWindow()
		{
			menuTradeLog.IsChecked = wc.Settings.TradeLog.Show;

			if (tlw == null)
			{
				if (wc.Settings.TradeLog.Show)
				{
					tlw = new TradeLogWindow(wc, this, tmgr, tradeLog);
					tlw.Owner = this;
					tlw.Closed += (a, b) =>
					{
						menuTradeLog.IsChecked = false;
						tlw = null;
					};
					tlw.Show();
				}
			}
			else
			{
				if (!wc.Settings.TradeLog.Show) tlw.Close();
			}
		}

		/// <summary>
		/// When the change does not keep local settings, window state and the trade log window are
		/// reloaded. Input bindings are always rebuilt. The rest compares old and new settings, so
		/// only what changed is refreshed.
		/// </summary>
		private void ContextChanged(WindowContext wc, WindowContextEventArgs e)
		{
			if (e.SchemeChanged) InitScaleSlider();

			if (!e.SaveLocalSettings)
			{
				LoadWindowState();
				InitTradeLogWindow();
			}

			InitUserActions();

			if (wc.Settings.Emulator.IsEnabled != e.OldSettings.Emulator.IsEnabled)
				UpdateEmuMenu();

			if (wc.Settings.WorkSize != e.OldSettings.WorkSize)
				workSize.Value = wc.Settings.WorkSize;

			if (e.SecurityChanged
				|| wc.Settings.Account != e.OldSettings.Account
				|| wc.Settings.UserTitle != e.OldSettings.UserTitle)
				UpdateTitle();
		}

		private void ConnectorChanged(ConnectorContainer cc)
		{
			// The title carries the connector's logo, so it is rebuilt only for this window's own
			// connector.
			if (cc.Name == wc.Settings.Security.CName) UpdateTitle();
		}

		/// <summary>
		/// The manager may raise this off the UI thread, so the method queues itself on the
		/// dispatcher and runs again there.
		/// </summary>
		private void WorkSizeChanged()
		{
			if (CheckAccess()) workSize.Value = wc.Settings.WorkSize;
			else Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(WorkSizeChanged));
		}

		private void LoadWindowState()
		{
			// A saved Minimized state is not restored, so a window never reopens minimized.
			wc.Settings.WindowBounds.Apply(this);
			if (wc.Settings.WindowState != WindowState.Minimized)
				WindowState = wc.Settings.WindowState;
			svScale.Value = wc.Settings.ViewScale;
		}

		private void SaveWindowState()
		{
			// Writes the live scale, bounds and state back into settings, to be read by the next
			// save or by Dispose.
			wc.Settings.ViewScale = svScale.Value;
			wc.Settings.WindowBounds.Read(this);
			wc.Settings.WindowState = this.WindowState;
		}

		// Closing:
		protected override void OnClosing(CancelEventArgs e)
		{
			try
			{
				// Once disposed, the prompt is skipped. Answering No closes the window without
				// saving.
				if (!isDisposed)
				{
					string qMessage = "Сохранить настройки окна в файл?";
					MessageBoxImage messageBoxImage = MessageBoxImage.Question;
					MessageBoxResult defMBResult = MessageBoxResult.Yes;

					// When operations are queued, the prompt warns that they will be lost and
					// defaults to Cancel.
					if (tmgr.QueueLength != 0)
					{
						qMessage =
							"Внимание! В операционной очереди имеются активные\n"
							+ "действия. При закрытии окна они будут потеряны.\n"
							+ "\n" + qMessage;
						messageBoxImage = MessageBoxImage.Exclamation;
						defMBResult = MessageBoxResult.Cancel;
					}

					switch (
						MessageBox.Show(this, qMessage, PublicTitle, MessageBoxButton.YesNoCancel,
							messageBoxImage, defMBResult))
					{
						case MessageBoxResult.Cancel:
							e.Cancel = true;
							break;

						case MessageBoxResult.Yes:
							// A cancelled or failed save keeps the window open.
							e.Cancel = !ShowSaveSettingsDialog();
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Any error in the prompt is reported, and the close proceeds unless it was
				// already cancelled.
				AppServiceRequest.Send(
					RequestType.Error, "#### " + this.GetType().Name + " OnClosing crash: " + ex, null);
			}

			// The base handler runs only when the close goes ahead.
			if (!e.Cancel) base.OnClosing(e);
		}

	}
}
