using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TaldaNix.Context;
using TaldaNix.Trading;
using TaldaNix.Windows.Trade;

namespace TaldaNix.TradeLog
{
	/// <summary>
	/// Журнал сделок торгового окна: строки TradeLogView (колонки и формат времени и цен - по
	/// wc.Settings.TradeLog, меняются контекстным меню таблицы) и под ними сводка, биржевые
	/// сведения и позиция. Положение, ширины колонок и выбор в меню записываются в настройки
	/// окна при закрытии и перед их сохранением (SaveSettings).
	/// </summary>
	internal sealed partial class TradeLogWindow : Window
	{
		readonly WindowContext wc;
		readonly TradeWindow owner;
		readonly TradeManager tmgr;
		readonly TradeLogView tradeLog;
		readonly MenuItem[] columnItems;
		int extraPrecision;
		bool isClosed;

		public TradeLogWindow(WindowContext wc, TradeWindow owner, TradeManager tmgr,
			TradeLogView tradeLog)
		{
			InitializeComponent();
			this.wc = wc;
			this.owner = owner;
			this.tmgr = tmgr;
			this.tradeLog = tradeLog;

			// Колонки, которые можно скрыть, в порядке таблицы; у колонок времени открытия и
			// закрытия пункты меню задают показ даты.
			columnItems = new MenuItem[] { null, menuOpenQty, menuOpenPrice, null, menuCloseQty,
				menuClosePrice, menuResult, menuRPerLot, menuTotal, menuTPerLot, menuDuration };

			LoadSettings();
			grid.ItemsSource = tradeLog;

			tradeLog.Updated += UpdateSummary;
			tradeLog.CollectionChanged += TradeLogChanged;
			wc.ContextChanged += ContextChanged;
			owner.PublicTitleUpdated += UpdateTitle;
			Refresher.Slow.Register(RefreshInfo);

			UpdateTitle();
			UpdateSummary();
			RefreshInfo();
		}

		void LoadSettings()
		{
			var s = wc.Settings.TradeLog;
			s.Bounds.Apply(this);

			menuOpenDate.IsChecked = s.OpenDate;
			menuOpenQty.IsChecked = s.OpenQty;
			menuOpenPrice.IsChecked = s.OpenPrice;
			menuCloseDate.IsChecked = s.CloseDate;
			menuCloseQty.IsChecked = s.CloseQty;
			menuClosePrice.IsChecked = s.ClosePrice;
			menuResult.IsChecked = s.Result;
			menuRPerLot.IsChecked = s.RPerLot;
			menuTotal.IsChecked = s.Total;
			menuTPerLot.IsChecked = s.TPerLot;
			menuDuration.IsChecked = s.Duration;
			menuMilliseconds.IsChecked = s.Milliseconds;
			menuSummary.IsChecked = s.Summary;
			menuExchInfo.IsChecked = s.ExchInfo;
			menuPosition.IsChecked = s.Position;
			extraPrecision = s.ExtraPrecision;

			for (int i = 0; i < grid.Columns.Count && i < s.ColumnWidths.Length; i++)
				grid.Columns[i].Width = new DataGridLength(s.ColumnWidths[i]);

			ApplyOptions();
		}

		/// <summary>
		/// Записывает положение окна, ширины колонок и выбранное в меню в настройки окна.
		/// </summary>
		public void SaveSettings()
		{
			var s = wc.Settings.TradeLog;
			s.Bounds.Read(this);

			s.OpenDate = menuOpenDate.IsChecked;
			s.OpenQty = menuOpenQty.IsChecked;
			s.OpenPrice = menuOpenPrice.IsChecked;
			s.CloseDate = menuCloseDate.IsChecked;
			s.CloseQty = menuCloseQty.IsChecked;
			s.ClosePrice = menuClosePrice.IsChecked;
			s.Result = menuResult.IsChecked;
			s.RPerLot = menuRPerLot.IsChecked;
			s.Total = menuTotal.IsChecked;
			s.TPerLot = menuTPerLot.IsChecked;
			s.Duration = menuDuration.IsChecked;
			s.Milliseconds = menuMilliseconds.IsChecked;
			s.Summary = menuSummary.IsChecked;
			s.ExchInfo = menuExchInfo.IsChecked;
			s.Position = menuPosition.IsChecked;
			s.ExtraPrecision = extraPrecision;

			// Скрытая колонка сохраняет прежнюю ширину.
			var widths = new double[grid.Columns.Count];
			for (int i = 0; i < widths.Length; i++)
				widths[i] = grid.Columns[i].ActualWidth > 0 || s.ColumnWidths == null ||
					i >= s.ColumnWidths.Length ? grid.Columns[i].ActualWidth : s.ColumnWidths[i];
			s.ColumnWidths = widths;
		}

		/// <summary>
		/// Применяет выбранное в меню: видимость колонок и сведений, формат времени и цен.
		/// </summary>
		void ApplyOptions()
		{
			for (int i = 0; i < columnItems.Length && i < grid.Columns.Count; i++)
				if (columnItems[i] != null)
					grid.Columns[i].Visibility =
						columnItems[i].IsChecked ? Visibility.Visible : Visibility.Collapsed;

			summaryText.Visibility = menuSummary.IsChecked ? Visibility.Visible : Visibility.Collapsed;
			exchInfoText.Visibility = menuExchInfo.IsChecked ? Visibility.Visible : Visibility.Collapsed;
			positionText.Visibility = menuPosition.IsChecked ? Visibility.Visible : Visibility.Collapsed;

			foreach (MenuItem item in menuExtraPrecision.Items)
				item.IsChecked = Convert.ToInt32(item.Tag, CultureInfo.InvariantCulture) == extraPrecision;

			tradeLog.DataConverter.SetFormat(menuOpenDate.IsChecked, menuCloseDate.IsChecked,
				menuMilliseconds.IsChecked);
			tradeLog.DataConverter.SetExtraPrecision(extraPrecision);
			// Строки форматируются при чтении свойств, поэтому привязки читаются заново.
			grid.Items.Refresh();
			UpdateSummary();
			RefreshInfo();
		}

		void OptionClick(object sender, RoutedEventArgs e)
		{
			ApplyOptions();
		}

		void ExtraPrecisionClick(object sender, RoutedEventArgs e)
		{
			extraPrecision = Convert.ToInt32(((MenuItem)sender).Tag, CultureInfo.InvariantCulture);
			ApplyOptions();
		}

		void UpdateTitle()
		{
			Title = "Журнал сделок: " + owner.PublicTitle;
		}

		string Price(double ticks)
		{
			return tradeLog.DataConverter.ToString(wc.Settings.Security, ticks);
		}

		void UpdateSummary()
		{
			if (isClosed || !menuSummary.IsChecked)
				return;
			summaryText.Text =
				"Позиций: " + tradeLog.TradeCount.ToString("N", Env.BaseFormat) +
				", оборот: " + tradeLog.Turnover.ToString("N", Env.BaseFormat) +
				", итог: " + Price(tradeLog.OverallResult) +
				" (средний " + Price(tradeLog.AverageResult) + ")" +
				", на лот: " + Price(tradeLog.OverallResultPerLot) +
				" (средний " + Price(tradeLog.AverageResultPerLot) + ")";
		}

		/// <summary>
		/// Биржевое время и сведения об инструменте, позиция окна; обновляются по Refresher.Slow.
		/// </summary>
		void RefreshInfo()
		{
			if (isClosed)
				return;
			DateTime exchTime = tmgr.GetExchDateTime();

			if (menuExchInfo.IsChecked)
			{
				var ai = wc.DataProvider.LastAuxInfo;
				exchInfoText.Text = "Биржевое время: " + exchTime.ToString("HH:mm:ss") +
					", открытые позиции: " + ai.OI.ToString("N", Env.BaseFormat);
			}

			if (menuPosition.IsChecked)
			{
				int qty = tmgr.Position.Quantity;
				if (qty == 0)
					positionText.Text = "Позиция: нет";
				else
					positionText.Text = "Позиция: " + qty.ToString("N", Env.BaseFormat) +
						" по " + Price(tmgr.AvgPosPrice) + ", текущий доход " +
						Price(tradeLog.CurrentTotal) + ", удержание " +
						tradeLog.DataConverter.TimeSpanHard(exchTime - tradeLog.PosOpenDateTime);
			}
		}

		void TradeLogChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Новая строка прокручивается в видимую часть.
			if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null && e.NewItems.Count > 0)
				grid.ScrollIntoView(e.NewItems[e.NewItems.Count - 1]);
		}

		void ContextChanged(WindowContext wc, WindowContextEventArgs e)
		{
			// Окно могло быть уже закрыто предыдущим обработчиком (TradeWindow).
			if (isClosed)
				return;
			// Новые настройки окна: свои сведения переносятся в них или берутся из них.
			if (e.SaveLocalSettings)
				SaveSettings();
			else
				LoadSettings();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (!e.Cancel)
				SaveSettings();
		}

		protected override void OnClosed(EventArgs e)
		{
			isClosed = true;
			Refresher.Slow.Unregister(RefreshInfo);
			tradeLog.Updated -= UpdateSummary;
			tradeLog.CollectionChanged -= TradeLogChanged;
			wc.ContextChanged -= ContextChanged;
			owner.PublicTitleUpdated -= UpdateTitle;
			grid.ItemsSource = null;
			base.OnClosed(e);
		}
	}
}
