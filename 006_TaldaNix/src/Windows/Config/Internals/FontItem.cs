using System.ComponentModel;
using System.Windows.Media;
using TaldaNix.Windows.Config.FontPicker;
using TaldaNix.Types;

namespace TaldaNix.Windows.Config.Internals
{
    // Класс описывает одну строку в таблице шрифтов DOM.
    // Дополнительно он может описывать ссылку на "дочерний" FontItem.
    // Эта связь работает таким образом, что размер
    // шрифта "дочернего" элемента должен быть не больше "материнского"
    // (на случай наличия Bid-Cell и Ask-Cell).

    sealed class FontItem : INotifyPropertyChanged
    {
        Font source;

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        public string Name { get; private set; }

        // Ссылка на материнский FontItem
        public readonly FontItem Master;

        // Шрифт строки
        public Font Source
        {
            get { return source; }
            set
            {
                source = value;
                // A child larger than its master lifts the master to the same size, e.g. child 12
                // pt, master 10 pt → master 12 pt. The master's notification then reaches
                // MasterPropertyChanged, finds equal sizes and stops, so there is no loop.
                if (Master != null && Master.Source.SizePt < source.SizePt)
                {
                    Master.Source = new Font(Master.Source.Family,
                        Master.Source.Typeface.Weight,
                        Master.Source.Typeface.Style,
                        Master.Source.Typeface.Stretch,
                        source.SizePt);
                }
                // Raised as "Font" because the displayed Font string is derived from source.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Font"));
            }
        }

        public string Font
        {
            get
            {
                return NameDictionaryHelper.GetDisplayName(source.Family.FamilyNames) + " " +
                       NameDictionaryHelper.GetDisplayName(source.Typeface.FaceNames) + ", " +
                       source.SizePt + " pt" + (Master == null ? "" : " *");
            }
        }

        // Цвета текста и фона строки
        public readonly System.Windows.Media.Brush TextBrush;
        public readonly System.Windows.Media.Brush BackBrush;

        public FontItem(string name, Font source, Brush textBrush, Brush backBrush, FontItem master=null)
        {
            Name = name;
            // Assigned to the field, bypassing the setter, so construction neither adjusts the
            // master nor notifies.
            this.source = source;
            this.TextBrush = textBrush;
            this.BackBrush = backBrush;

            if (master != null)
            {
                this.Master = master;
                master.PropertyChanged += MasterPropertyChanged;
            }
        }

        void MasterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FontItem master = sender as FontItem;
            if (master == Master && e.PropertyName == "Font")
                // Материнский шрифт стал меньше нашего - уменьшаем наш размер
                if (source.SizePt > master.Source.SizePt)
                {
                    Source = new Font(source.Family,
                        source.Typeface.Weight,
                        source.Typeface.Style,
                        source.Typeface.Stretch,
                        master.Source.SizePt);
                }
        }
    }
}
