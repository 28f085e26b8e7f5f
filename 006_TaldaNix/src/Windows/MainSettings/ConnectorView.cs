/*
 * Shows one loaded connector in the settings window and keeps its connection status current for
 * WPF binding. The constructor builds the description text once, from the connector's assembly
 * metadata and capability flags. It seeds the status from the container's current state and
 * subscribes to the container's status stream. StatusHandler then updates IsConnected, StatusBrush
 * and StatusText and raises PropertyChanged for all three. Dispose removes that subscription and
 * must be called when the view is dropped.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Text;
using System.Reflection;
namespace TaldaNix.Windows.MainSettings {
    sealed class ConnectorView : INotifyPropertyChanged, IDisposable {
        static readonly Brush connectedBrush = Brushes.LimeGreen;
        static readonly Brush errorBrush = Brushes.LightPink;
        public readonly Connector.Manager.ConnectorContainer Container;
        public string Name { get { return Container.Name; } }
        public Connector.ConnectorAttribute Attribute {
            get { return Container.Attribute; }
        }
        public Connector.IConfigurable Config { get; private set; }
        public string Description { get; private set; }
        public bool IsConnected { get; private set; }
        public Brush StatusBrush { get; private set; }
        public string StatusText { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public ConnectorView(Connector.Manager.ConnectorContainer cc) {
            Container = cc;
            // Config is null when the connector does not implement IConfigurable, because the `as`
            // cast yields null instead of throwing.
            Config = cc.Connector as Connector.IConfigurable;
            Assembly asm = cc.Connector.GetType().Assembly;
            StringBuilder desc = new StringBuilder(512);
            desc.AppendLine(asm.Location);
            desc.Append(cc.Attribute.Name);
            desc.Append(", ");
            AssemblyName an = asm.GetName();
            desc.Append("версия ");
            desc.Append(an.Version.Major);
            desc.Append(".");
            desc.Append(an.Version.Minor);
            desc.Append(".");
            desc.Append(an.Version.Build);
            desc.Append(", ");
            desc.Append(an.ProcessorArchitecture.ToString());
            // Only the first description attribute is used, and inherited attributes are not
            // searched.
            object[] descriptionAttrs = asm.GetCustomAttributes(
                typeof(AssemblyDescriptionAttribute), false);
            if(descriptionAttrs.Length > 0) {
                desc.AppendLine();
                desc.Append(((AssemblyDescriptionAttribute)descriptionAttrs[0]).Description);
            }
            desc.AppendLine();
            // Records the length of the fixed header so the check below can tell whether any
            // capability line was added after it.
            int descLength = desc.Length;

            if(Attribute.AllowMultiple) {
                desc.AppendLine();
                desc.Append("Возможность создания нескольких экземпляров");
            }
            if(Attribute.QuotesProvider) {
                desc.AppendLine();
                desc.Append("Провайдер данных биржевого стакана");
            }
            if(Attribute.DealsProvider) {
                desc.AppendLine();
                desc.Append("Провайдер тиков всех сделок");
            }
            if(Attribute.AuxInfoProvider) {
                desc.AppendLine();
                desc.Append("Провайдер вспомогательной информации");
            }
            if(Attribute.TraderProvider) {
                desc.AppendLine();
                desc.Append("Поддержка исполнения заявок");
            }
            if(Attribute.StopOrderTrader) {
                desc.AppendLine();
                desc.Append("Поддержка внешних стоп-заявок");
            }
            // Reached only when none of the six capability flags is set, because each set flag
            // makes the builder longer than descLength.
            if(desc.Length == descLength)
                desc.Append("Возможности не определены");
            Description = desc.ToString();
            
            // When disconnected, IsConnected stays false and StatusBrush stays null unless the
            // last status was an error.
            if(cc.Status.IsConnected) {
                IsConnected = true;
                StatusText = cc.Status.ConnectedText;
                StatusBrush = connectedBrush;
            } else {
                StatusText = cc.Status.LastText;
                if(cc.Status.WasError) StatusBrush = errorBrush;
            }
            // The container holds this handler and so keeps the view reachable until Dispose
            // unsubscribes it.
            cc.Status.SafeHandler += StatusHandler;
        }
        void StatusHandler(Data.StreamData data) {
            // The cast assumes every item on this stream is a StatusInfo; any other type throws
            // InvalidCastException.
            Data.StatusInfo s = (Data.StatusInfo)data;
            switch(s.Type) {
                case Data.StatusType.Connected:
                    IsConnected = true;
                    StatusBrush = connectedBrush;
                    break;
                case Data.StatusType.Disconnected:
                    IsConnected = false;
                    StatusBrush = null;
                    break;
                case Data.StatusType.Error:
                    // While connected, error and other statuses are ignored entirely, so the
                    // connected text stays in place. For example, an Error after Connected returns
                    // here with nothing changed.
                    if(IsConnected) return;
                    StatusBrush = errorBrush;
                    break;
                default:
                    if(IsConnected) return;
                    break;
            }
            StatusText = s.Text;
            // All three properties are announced on every accepted status, even when only the text
            // changed.
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs("IsConnected"));
                PropertyChanged(this, new PropertyChangedEventArgs("StatusBrush"));
                PropertyChanged(this, new PropertyChangedEventArgs("StatusText"));
            }
        }
        public void Dispose() {
            Container.Status.SafeHandler -= StatusHandler;
        }
    }
}
