/*
 * Chooses and maintains the order-execution backend for one window context and reports its health
 * as a Status. Initialize builds a TraderContext and selects one of three backends: an Emulator,
 * NullTrader.Null, or a trader obtained from the connector named by the security. The choice
 * depends on the emulator setting and the process-wide TradeMode. Reinitialize reruns Initialize
 * when the mode, emulation, security or account changes. Status events from the connector and the
 * context go into a local MemLog and into CalcStatus. CalcStatus combines connection, risk-manager
 * lock, license and broker flags into IsConnected and IsWarning. The static TradeMode and
 * RiskManLock are shared by every instance and raise static events that each instance handles.
 */
using System;
using TaldaNix.Connector;
using TaldaNix.Connector.Manager;
using TaldaNix.Connector.Null;
using TaldaNix.Context;
using TaldaNix.Context.Statuses;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.Licensing;
using TaldaNix.Log;

namespace TaldaNix.Trading.Trader
{
    internal sealed class TraderProvider : Status, IDisposable
    {
        /// <summary>
        /// These are static, so a change made through any instance reaches every TraderProvider;
        /// the setters raise their event only when the value actually changes.
        /// </summary>
        private static TradeMode tradeMode;
        private static bool riskManLock;

        private readonly WindowContext wc;
        private readonly MemLog log;

        private ConnectorContainer cc;
        private TraderContext context;
        /// <summary>
        /// Starts false and is set only by CheckLicense, so a real trader shows a warning until a
        /// license check has passed.
        /// </summary>
        private bool license;
        private bool broker;

        public static event Action TradeModeChanged;
        public static event Action RiskManLockChanged;

        public static TradeMode TradeMode
        {
            get { return TraderProvider.tradeMode; }
            set
            {
                if (TraderProvider.tradeMode != value)
                {
                    TraderProvider.tradeMode = value;
                    if (TradeModeChanged != null)
                        TradeModeChanged();
                }
            }
        }

        public static bool RiskManLock
        {
            get { return TraderProvider.riskManLock; }
            set
            {
                if (TraderProvider.riskManLock != value)
                {
                    TraderProvider.riskManLock = value;
                    if (RiskManLockChanged != null)
                        RiskManLockChanged();
                }
            }
        }

        public override string Text { get { return log.GetText(Env.Workspace.StatusLogDTFormat); } }

        public ITrader Trader { get; private set; }
        public string TraderName { get; private set; }

        public event Action TraderUpdated;

        public bool CanTrade { get { return !IsWarning; } }

        public TraderProvider(WindowContext wc)
        {
            this.wc = wc;
            log = new MemLog("Исполнение заявок", Env.Workspace.StatusLogDepth);

            // The broker flag starts true, before Initialize first calculates the status, and
            // nothing in this class clears it, so it never blocks on its own here.
            broker = true;

            // Initialize runs before the event subscriptions, so the first status is calculated
            // without any handler reacting to it.
            Initialize();
            wc.ContextChanged += ContextChanged;
            TradeModeChanged += OnTradeModeChanged;
            RiskManLockChanged += OnRiskManLockChanged;
            License.Updated += CheckLicense;
            ConnectorManager.ConnectorAdded += ConnectorAdded;
            ConnectorManager.ConnectorRemoved += ConnectorRemoved;
        }

        public void Dispose()
        {
            wc.ContextChanged -= ContextChanged;
            TradeModeChanged -= OnTradeModeChanged;
            RiskManLockChanged -= OnRiskManLockChanged;
            License.Updated -= CheckLicense;
            ConnectorManager.ConnectorAdded -= ConnectorAdded;
            ConnectorManager.ConnectorRemoved -= ConnectorRemoved;

            // For a null container, cc is ConnectorContainer.Null, whose Status is unsubscribed
            // the same way.
            DetachFromConnector();

            if (Trader != null)
            {
                try
                {
                    Trader.Dispose();
                }
                catch (Exception e)
                {
                    PutLogError(e.Message);
                }
            }
        }

        private void OnTradeModeChanged()
        {
            switch (TraderProvider.tradeMode)
            {
                case TradeMode.Normal:
                    PutLogText("Обычный режим работы");
                    break;
                case TradeMode.Emulation:
                    PutLogText("Принудительный режим эмуляции");
                    break;
                case TradeMode.Blocking:
                    PutLogText("Блокировка исполнения заявок");
                    break;
            }
            // SetTrader recalculates status only when the trader instance changes; this extra call
            // covers the case where Initialize ends with the same NullTrader.Null.
            Reinitialize();
            CalcStatus();
        }

        private void OnRiskManLockChanged()
        {
            string text = "Блокировка по указанию риск-менеджера";
            if (!TraderProvider.riskManLock)
                text += " отменена";
            PutLogText(text);
            CalcStatus();
        }

        private void CalcStatus()
        {
            // The emulator never counts as connected, and it warns only under the risk-manager
            // lock.
            if (Trader is Emulator)
            {
                IsConnected = false;
                IsWarning = TraderProvider.riskManLock;
                return;
            }

            // The null trader always warns, so CanTrade is false.
            if (Trader is NullTrader)
            {
                IsConnected = false;
                IsWarning = true;
                return;
            }

            // A real trader needs both the connector and the context to report connected. Example:
            // connected, no lock, license true and broker true gives no warning; if license is
            // false, it warns even while connected.
            IsConnected = cc.Status.IsConnected && context.Status.IsConnected;
            IsWarning = !IsConnected || TraderProvider.riskManLock || !license || !broker;
        }

        private void CheckLicense()
        {
            // The check is made against the context's account, and the log text tells an invalid
            // key apart from an account that the license does not cover.
            if (!License.CanTrade(context.Account))
            {
                if (License.IsValid)
                    PutLogError("Выбран счет, не предусмотренный лицензией: " + context.Account.ToString());
                else
                    PutLogError("Для реального исполнения заявок требуется действующий лицензионный ключ");
                license = false;
            }
            else
            {
                license = true;
            }
            CalcStatus();
        }

        private void ConnectorAdded(ConnectorContainer cc)
        {
            // Re-attaches only when the provider is in Normal mode with no connector and the null
            // trader, and the new connector's name matches the security's CName. This is the case
            // after Initialize logged that no connection was found.
            if ((Trader is NullTrader &&
                TraderProvider.tradeMode == TradeMode.Normal &&
                this.cc == ConnectorContainer.Null &&
                cc.Name == context.Security.CName))
            {
                AttachToConnector(cc);
            }
        }

        private void ConnectorRemoved(ConnectorContainer cc)
        {
            if (this.cc == cc)
            {
                DetachFromConnector();
                // This is reset after the detach, because DetachFromConnector unsubscribes from
                // the old cc's status.
                this.cc = ConnectorContainer.Null;
                PutLogError("Подключение удалено");
                SetTrader(NullTrader.Null);
            }
        }

        private void SetTrader(ITrader trader)
        {
            // Setting the same instance again does nothing, so the shared NullTrader.Null is not
            // disposed when it is assigned twice.
            if (Trader != trader)
            {
                if (Trader != null)
                {
                    try
                    {
                        Trader.Dispose();
                    }
                    catch (Exception e)
                    {
                        PutLogError(e.Message);
                    }
                }
                Trader = trader;
                // For a real trader the name comes from cc, so cc must be assigned before
                // SetTrader is called; AttachToConnector does that first.
                if (Trader is Emulator || Trader is NullTrader)
                    TraderName = Trader.GetType().Name;
                else
                    TraderName = cc.Name;
                // Status is recalculated before TraderUpdated fires, so subscribers see the new
                // IsWarning.
                CalcStatus();
                if (TraderUpdated != null)
                    TraderUpdated();
            }
        }

        private void AttachToConnector(ConnectorContainer cc)
        {
            this.cc = cc;

            StatusRequest sr = cc.Status;
            sr.SafeHandler += StatusHandler;
            // && binds tighter than ||, so this means (not connected and had an error) or was
            // disconnected. It carries the connector's existing trouble into this log on attach.
            if (!sr.IsConnected && sr.WasError || sr.WasDisconnected)
            {
                log.Put(sr.LastText);
                SetError();
            }

            ITraderProvider tr = cc.Connector as ITraderProvider;
            if (tr == null)
            {
                this.PutLogError("Подключение не поддерживает исполнение заявок");
                SetTrader(NullTrader.Null);
                return;
            }

            // Any exception from GetTrader is logged, and the provider falls back to the null
            // trader.
            try
            {
                var trader = tr.GetTrader(context);
                if (trader == null)
                {
                    this.PutLogError("Коннектор не предоставил возможности исполнения заявок");
                    SetTrader(NullTrader.Null);
                }
                else
                {
                    SetTrader(trader);
                }
            }
            catch (Exception e)
            {
                PutLogError(e.Message);
                SetTrader(NullTrader.Null);
            }
        }

        private void Initialize()
        {
            context = new TraderContext(wc);
            StatusRequest sr = context.Status;
            sr.SafeHandler += StatusHandler;

            // The emulator setting, or any mode other than Normal, bypasses connectors entirely.
            // Blocking gives the null trader, and the other cases give an Emulator, so Emulation
            // mode forces it even with the setting off.
            if (wc.Settings.Emulator.IsEnabled || TraderProvider.tradeMode != TradeMode.Normal)
            {
                cc = ConnectorContainer.Null;
                if (TraderProvider.tradeMode == TradeMode.Blocking)
                    SetTrader(NullTrader.Null);
                else
                    SetTrader(new Emulator(context, wc));
            }
            else
            {
                cc = ConnectorManager.GetConnector(context.Security.CName);
                if (cc == null)
                {
                    if (String.IsNullOrWhiteSpace(context.Security.CName))
                        PutLogError("Не задан рабочий инструмент");
                    else
                        PutLogError("Подключение не найдено");
                    cc = ConnectorContainer.Null;
                    SetTrader(NullTrader.Null);
                }
                else
                {
                    AttachToConnector(cc);
                    // The license is checked here only for real connectors, and only once the
                    // license subsystem is ready; otherwise the License.Updated subscription
                    // triggers the check later.
                    if (License.IsInitialized)
                        CheckLicense();
                }
            }
        }

        private void DetachFromConnector()
        {
            StatusRequest sr = cc.Status;
            sr.SafeHandler -= StatusHandler;
        }

        private void DetachFromRequest()
        {
            StatusRequest sr = context.Status;
            sr.SafeHandler -= StatusHandler;
        }

        private void Reinitialize()
        {
            // No handler was attached to the null container, so detaching is skipped.
            if (cc != ConnectorContainer.Null)
                DetachFromConnector();
            Initialize();
        }

        public void SwitchEmulation()
        {
            wc.Settings.Emulator.IsEnabled = !wc.Settings.Emulator.IsEnabled;
            // In the other modes Initialize ignores the emulator setting, so rebuilding would
            // select the same backend.
            if (TraderProvider.tradeMode == TradeMode.Normal)
                Reinitialize();
        }

        private void ContextChanged(WindowContext wc, WindowContextEventArgs e)
        {
            // When local settings are being saved, the previous emulator flag is restored, and the
            // emulator comparison below then sees no change.
            if (e.SaveLocalSettings)
                wc.Settings.Emulator.IsEnabled = e.OldSettings.Emulator.IsEnabled;
            // && binds tighter than ||, so the Blocking check applies only to an emulator change;
            // a security or account change always reinitializes.
            if (e.SecurityChanged ||
                wc.Settings.Account != e.OldSettings.Account ||
                wc.Settings.Emulator.IsEnabled != e.OldSettings.Emulator.IsEnabled &&
                TraderProvider.tradeMode != TradeMode.Blocking)
            {
                Reinitialize();
            }
        }

        private void StatusHandler(StreamData data)
        {
            StatusInfo si = (StatusInfo)data;
            if (si.Type == StatusType.Success)
                return;

            log.Put(si.Text);
            SetUpdated();
            // Errors set the error state directly, and other non-success types recompute the
            // status from the flags.
            if (si.Type == StatusType.Error)
                SetError();
            else
                CalcStatus();
        }

        private void PutLogText(string text)
        {
            // The shared program log gets the context's prefix to show which window the line came
            // from, while the local log stores the bare text.
            Program.Log.Put(context.Status.LogPrefix + text);
            log.Put(text);
            SetUpdated();
        }

        private void PutLogError(string text)
        {
            Program.Log.Put(context.Status.LogPrefix + text);
            log.Put(text);
            SetError();
        }
    }
}
