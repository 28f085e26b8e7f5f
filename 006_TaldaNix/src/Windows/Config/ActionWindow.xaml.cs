/*
 * Dialog for creating or editing one action, such as an order, pause, wait, cancel, work-size
 * change or operation call. The constructor copies the action's fields into the controls for its
 * type and gives the price fields the security's precision and step. Tick values are turned into
 * prices with security.GetPrice, and the OK handler turns them back with GetTicks. Change handlers
 * are attached only after loading, then TuneControls runs once to show the panel for the selected
 * type. The OK handler reads back only that type's fields, builds a new OwnAction, and either
 * wraps it in a new ActionItem or replaces the Source of the existing one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TaldaNix.ObjItems;
using TaldaNix.Serialization;
using TaldaNix.Types;
using TaldaNix.Windows.Config.Internals;
using TaldaNix.Windows.Controls;

namespace TaldaNix.Windows.Config
{
    sealed partial class ActionWindow : Window
    {
        bool createNewItem;
        Security security;
        IList<OperationItem> opList;

        public ActionItem ActionItem { get; private set; }

        public ActionWindow(ActionItem actionItem, bool createNewItem,
            Security security, IList<OperationItem> opList)
        {
            InitializeComponent();

            // With no item given, a default Buy action is built with work-size quantity 100, no
            // stop and zeros elsewhere.
            ActionItem = actionItem == null ? new ActionItem(
                new OwnAction(ActionType.Buy, 0, BaseQuote.Counter, 0,
                    QtyType.WorkSize, 100, StopType.None, 0, 0, 0),
                security, opList) : actionItem;
            this.createNewItem = createNewItem;
            this.security = security;
            this.opList = opList;
            Title = createNewItem ? "Новое действие" : "Редактирование действия";

            id.Value = ActionItem.Source.Id;
            actionType.SelectedValue = ActionItem.Source.Type;
            // Subscribing after the initial selection keeps TuneControls from running while other
            // controls are still unset; it is run explicitly at the end instead.
            actionType.SelectionChanged += TuneControls;

            offset.DecimalPlaces = security.Precision;
            offset.Increment = security.Step;
            // These defaults remain for action types that do not load order fields, so switching
            // to an order type later shows work size 100.
            qtyType.SelectedValue = QtyType.WorkSize;
            quantity.Value = 100;
            operations.ItemsSource = opList;

            // Each type stores different meanings in the shared Quote, Value and Quantity fields,
            // so only the fields of the current type are loaded.
            switch (ActionItem.Source.Type)
            {
                case ActionType.Buy:
                case ActionType.Sell:
                case ActionType.Upsize:
                case ActionType.Close:
                    baseQuote.SelectedValue = ActionItem.Source.Quote;
                    offset.Value = security.GetPrice(ActionItem.Source.Value);
                    qtyType.SelectedValue = ActionItem.Source.QtyType;
                    quantity.Value = ActionItem.Source.Quantity;
                    break;
                case ActionType.Pause:
                    pause.Value = ActionItem.Source.Quantity;
                    break;
                case ActionType.Wait:
                    BaseQuote bq = ActionItem.Source.Quote;
                    // BaseQuote.Similar marks waiting for any deals; otherwise Value holds the id
                    // to wait for.
                    if (bq == BaseQuote.Similar) // какие-нибудь сделки
                        waitIsDeals.IsChecked = true;
                    else
                    {
                        waitIsId.IsChecked = true;
                        waitId.Value = ActionItem.Source.Value;
                    }
                    break;
                case ActionType.Kill:
                case ActionType.Cancel:
                    // BaseQuote.Stated marks cancelling at any price; otherwise Value holds an id.
                    if (ActionItem.Source.Quote == BaseQuote.Stated) // любая цена
                        cancelIsPrice.IsChecked = true;
                    else
                    {
                        cancelIsId.IsChecked = true;
                        cancelId.Value = ActionItem.Source.Value;
                    }
                    break;
                case ActionType.WorkSize:
                    // A QtyType other than Absolute or WorkSize leaves both radio buttons
                    // unchecked.
                    switch (ActionItem.Source.QtyType)
                    {
                        case QtyType.Absolute:
                            wsIsAbsolute.IsChecked = true;
                            wsAbsolute.Value = ActionItem.Source.Quantity;
                            break;
                        case QtyType.WorkSize:
                            wsIsRelative.IsChecked = true;
                            wsRelative.Value = ActionItem.Source.Quantity;
                            break;
                    }
                    break;
                case ActionType.Operation:
                    // The stored int is wrapped in a Quid so it can be matched against the
                    // operation list's selected values.
                    operations.SelectedValue = new Quid(ActionItem.Source.Value);
                    break;
            }

            // Non-order types never set a base quote, so the first entry is selected to leave the
            // combo box with a selection.
            if (baseQuote.SelectedIndex < 0)
                baseQuote.SelectedIndex = 0;

            slippage.DecimalPlaces = security.Precision;
            slippage.Increment = security.Step;
            if (ActionItem.Source.StopType != StopType.None)
            {
                isStop.IsChecked = true;
                stopType.SelectedValue = ActionItem.Source.StopType;
                slippage.Value = security.GetPrice(ActionItem.Source.Slippage);
            }
            else
            {
                stopType.SelectedIndex = 0;
                // Without a stop, the slippage field is prefilled with 10 ticks as converted by
                // the security.
                slippage.Value = security.GetPrice(10.0); // 10 тиков
            }

            trailStart.DecimalPlaces = security.Precision;
            trailStart.Increment = security.Step;
            trailStart.Value = security.GetPrice(ActionItem.Source.TrailStart);
            // Trail start decides whether the trail offset is enabled, so its changes re-run
            // TuneControls.
            trailStart.ValueChanged += TuneControls;

            trailOffset.DecimalPlaces = security.Precision;
            trailOffset.Increment = security.Step;
            // The trail offset cannot go below one price step.
            trailOffset.MinValue = security.Step;
            trailOffset.Value = security.GetPrice(ActionItem.Source.TrailOffset);

            baseQuote.SelectionChanged += TuneControls;
            // Attached after loading so the stored quantity is not overwritten by the reset in
            // qtyType_SelectionChanged.
            qtyType.SelectionChanged += qtyType_SelectionChanged;
            isStop.Checked += TuneControls;
            isStop.Unchecked += TuneControls;
            stopType.SelectionChanged += TuneControls;

            // Applies visibility once for the loaded values; the null argument is not used.
            TuneControls(this, null);
        }

        /// <summary>
        /// Делает отображаемыми или скрывает элементы управления.
        /// </summary>
        void TuneControls(object sender, EventArgs e)
        {
            // Everything starts hidden or disabled and the switch enables only what the selected
            // type needs; with no ActionType selected, all panels stay hidden.
            bool idEnabled = false;
            Visibility orderConfigVis = Visibility.Collapsed;
            Visibility pauseConfigVis = Visibility.Collapsed;
            Visibility waitConfigVis = Visibility.Collapsed;
            Visibility cancelConfigVis = Visibility.Collapsed;
            Visibility wsConfigVis = Visibility.Collapsed;
            Visibility execConfigVis = Visibility.Collapsed;
            Visibility stopTabVis = Visibility.Collapsed;
            bool trailStartStatus = false;
            bool trailOffsetStatus = false;

            if (actionType.SelectedValue is ActionType)
            {
                switch ((ActionType)actionType.SelectedValue)
                {
                    case ActionType.Buy:
                    case ActionType.Sell:
                    case ActionType.Upsize:
                    case ActionType.Close:
                        idEnabled = true;
                        orderConfigVis = Visibility.Visible;
                        if (isStop.IsChecked == true)
                            stopTabVis = Visibility.Visible;
                        if (stopType.SelectedValue is StopType)
                        {
                            var st = (StopType)stopType.SelectedValue;

                            // Only Local and Reverse stops trail, and the offset is enabled only
                            // once trail start is above zero; trail start 0 leaves the offset
                            // disabled.
                            if (st == StopType.Local || st == StopType.Reverse)
                            {
                                trailStartStatus = true;
                                trailOffsetStatus = trailStart.Value > 0;
                            }
                        }
                        break;
                    case ActionType.Pause:
                        idEnabled = true;
                        pauseConfigVis = Visibility.Visible;
                        break;
                    case ActionType.Wait:
                        idEnabled = true;
                        waitConfigVis = Visibility.Visible;
                        break;
                    case ActionType.Kill:
                        idEnabled = true;
                        cancelConfigVis = Visibility.Visible;
                        break;
                    // Cancel leaves the id disabled, matching the OK handler, which reads the id
                    // only for Kill.
                    case ActionType.Cancel:
                        cancelConfigVis = Visibility.Visible;
                        break;
                    case ActionType.WorkSize:
                        wsConfigVis = Visibility.Visible;
                        break;
                    case ActionType.Operation:
                        idEnabled = true;
                        execConfigVis = Visibility.Visible;
                        break;
                }
            }

            id.IsEnabled = idEnabled;
            orderConfig.Visibility = orderConfigVis;
            pauseConfig.Visibility = pauseConfigVis;
            waitConfig.Visibility = waitConfigVis;
            cancelConfig.Visibility = cancelConfigVis;
            wsConfig.Visibility = wsConfigVis;
            execConfig.Visibility = execConfigVis;
            // The main tab is selected before the stop tab is hidden, so a hidden tab is not left
            // selected.
            if (stopTabVis != Visibility.Visible)
                mainTab.IsSelected = true;
            stopTab.Visibility = stopTabVis;
            trailStart.IsEnabled = trailStartStatus;
            trailOffset.IsEnabled = trailOffsetStatus;
        }

        /// <summary>
        /// Выбор типа количества или объёма НЬ в активном ордере.
        /// </summary>
        void qtyType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (qtyType.SelectedValue is QtyType)
            {
                QtyType type = (QtyType)qtyType.SelectedValue;
                // Position and WorkSize reset the quantity to 100, every other quantity type to 0.
                if (type == QtyType.Position || type == QtyType.WorkSize) // весь объём
                    quantity.Value = 100;
                else
                    quantity.Value = 0;
            }
        }

        /// <summary>
        /// ОК.
        /// </summary>
        void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Обязательно записываем все поля, т. к. настраиваемый объект
            // потом может перестать настраиваться таким диалогом.
            ActionType type = actionType.SelectedValue is ActionType ?
                (ActionType)actionType.SelectedValue : 0;
            // Fields the selected type does not use stay at zero or None, so values from other
            // panels never leak into the saved action.
            int id = 0;
            BaseQuote quote = BaseQuote.None;
            int value = 0;
            QtyType qtyType = QtyType.None;
            int quantity = 0;
            StopType stopType = StopType.None;
            int slippage = 0;
            int trailStart = 0;
            int trailOffset = 0;

            switch (type)
            {
                case ActionType.Buy:
                case ActionType.Sell:
                case ActionType.Upsize:
                case ActionType.Close:
                    id = (int)this.id.Value;
                    // Quote and offset are read together; with no base quote selected both stay
                    // None and 0.
                    if (baseQuote.SelectedValue is BaseQuote)
                    {
                        quote = (BaseQuote)baseQuote.SelectedValue;
                        value = security.GetTicks(offset.Value);
                    }
                    if (this.qtyType.SelectedValue is QtyType)
                        qtyType = (QtyType)this.qtyType.SelectedValue;
                    quantity = (int)this.quantity.Value;
                    // Stop fields are saved only when the stop box is checked and a stop type is
                    // chosen.
                    if (isStop.IsChecked == true && this.stopType.SelectedValue is StopType)
                    {
                        stopType = (StopType)this.stopType.SelectedValue;
                        slippage = security.GetTicks(this.slippage.Value);
                        if (stopType == StopType.Local || stopType == StopType.Reverse)
                        {
                            trailStart = security.GetTicks(this.trailStart.Value);
                            // As in TuneControls, the trail offset is kept only for a positive
                            // trail start; trail start 0 saves offset 0.
                            if (trailStart > 0)
                                trailOffset = security.GetTicks(this.trailOffset.Value);
                        }
                    }
                    break;
                case ActionType.Pause:
                    id = (int)this.id.Value;
                    quantity = (int)pause.Value;
                    break;
                case ActionType.Wait:
                    id = (int)this.id.Value;
                    if (waitIsDeals.IsChecked == true)
                        quote = BaseQuote.Similar; // какие-нибудь сделки
                    else
                        value = (int)waitId.Value;
                    break;
                case ActionType.Kill:
                case ActionType.Cancel:
                    // Cancel shares the Kill branch but keeps id 0.
                    if (type == ActionType.Kill)
                        id = (int)this.id.Value;
                    if (cancelIsPrice.IsChecked == true)
                        quote = BaseQuote.Stated; // любая цена
                    else
                        value = (int)cancelId.Value;
                    break;
                case ActionType.WorkSize:
                    if (wsIsAbsolute.IsChecked == true)
                    {
                        qtyType = QtyType.Absolute;
                        quantity = (int)wsAbsolute.Value;
                    }
                    else
                    {
                        qtyType = QtyType.WorkSize;
                        quantity = (int)wsRelative.Value;
                    }
                    break;
                case ActionType.Operation:
                    id = (int)this.id.Value;
                    if (operations.SelectedValue is Quid)
                        value = (Quid)operations.SelectedValue;
                    break;
            }

            var ownAction = new OwnAction(type, id, quote, value, qtyType,
                quantity, stopType, slippage, trailStart, trailOffset);
            // When creating, a new ActionItem is built and any item passed to the constructor is
            // discarded; when editing, the existing item is changed in place.
            if (createNewItem)
                ActionItem = new ActionItem(ownAction, security, opList);
            else
                ActionItem.Source = ownAction;

            DialogResult = true;
            Close();
        }
    }
}
