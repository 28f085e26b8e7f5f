using System.ComponentModel;
using System.Windows.Input;

namespace TaldaNix.Windows.Config.Internals
{
    /// <summary>
    /// Строка таблицы назначений мыши: операции, выполняемые кнопкой Button по щелчку на аске,
    /// спреде и биде. null или пустой выбор (Id 0) - операция не назначена.
    /// </summary>
    internal sealed class MouseBindingItem : INotifyPropertyChanged
    {
        OperationItem onAsk, onSpread, onBid;

        public event PropertyChangedEventHandler PropertyChanged;

        public MouseButton Button { get; private set; }

        public OperationItem OnAsk
        {
            get { return onAsk; }
            set { onAsk = value; OnPropertyChanged("OnAsk"); }
        }

        public OperationItem OnSpread
        {
            get { return onSpread; }
            set { onSpread = value; OnPropertyChanged("OnSpread"); }
        }

        public OperationItem OnBid
        {
            get { return onBid; }
            set { onBid = value; OnPropertyChanged("OnBid"); }
        }

        public MouseBindingItem(MouseButton button)
        {
            Button = button;
        }

        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
