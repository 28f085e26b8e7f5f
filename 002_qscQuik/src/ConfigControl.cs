namespace qsc.Quik
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Diagnostics;
    using System.IO;

    sealed partial class ConfigControl : UserControl
    {
        public ConfigControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Запускается при загрузке списка каталогов Quik.
        /// </summary>
        private void InitFolderList(object sender, EventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                // This sort applies to every later ItemsSource, so each refreshed list is ordered
                // by Content, error entries included.
                comboBox.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

                var settings = DataContext as Settings;
                // Until the drop-down is opened, only the saved folder is shown and no processes
                // are queried.
                if (settings != null && !string.IsNullOrWhiteSpace(settings.QuikFolder))
                    comboBox.ItemsSource = new ComboBoxItem[] { new ComboBoxItem { Content = settings.QuikFolder } };
            }
        }

        /// <summary>
        /// Обновляет список каталогов Quik.
        /// </summary>
        private void UpdateFolderList(object sender, EventArgs e)
        {
            // получить список элементов ComboBox
            var comboBox = sender as ComboBox;
            var settings = DataContext as Settings;
            if (comboBox != null && settings != null)
            {
                ComboBoxItem[] items;

                // сохранить во флаге, был ли ранее сохранённый адрес Quik обнаружен среди запущенных экземпляров
                // чтобы контрол выбора каталога можно было продолжать использовать в случае закрытия QUIK
                bool isSelected = false;

                try
                {
                    // запросить все процессы с именем info.exe
                    var infoProcesses = Process.GetProcessesByName("info");

                    // если процессы не найдены, то QUIK не запущен
                    if (infoProcesses.Length == 0)
                        throw new Exception("Ни одного экземпляра QUIK не обнаружено");

                    // ввести в список все обнаруженные каталоги для info.exe, выделив среди них тот, с которым QSC использовался ранее
                    items = new ComboBoxItem[infoProcesses.Length + 1];

                    // The array has one slot more than there are processes; that last slot is
                    // reserved for the saved folder.
                    for (int i = 0; i < infoProcesses.Length; i++)
                    {
                        // Reading MainModule can throw for a single process, so the failure
                        // becomes a disabled entry and the other processes are still listed.
                        try
                        {
                            string path = Path.GetDirectoryName(infoProcesses[i].MainModule.FileName);
                            items[i] = new ComboBoxItem { Content = path };

                            // Ordinal, case-sensitive comparison; a path differing only in letter
                            // case is not matched.
                            if (path == settings.QuikFolder)
                            {
                                // выделить обнаруженный элемент
                                comboBox.SelectedItem = items[i];

                                isSelected = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            items[i] = new ComboBoxItem { Content = ex.Message, IsEnabled = false };
                        }

                        infoProcesses[i].Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // ошибка, список будет содержать только элемент ошибки
                    items = new ComboBoxItem[2];
                    // Slot 0 holds the error and slot 1 the saved folder, since isSelected is
                    // still false here.
                    items[0] = new ComboBoxItem { Content = ex.Message, IsEnabled = false };
                }

                if (!isSelected)
                {
                    // The saved folder fills the reserved last slot and is selected but collapsed,
                    // so the setting survives a closed QUIK while the entry stays hidden in the
                    // drop-down.
                    comboBox.SelectedItem = items[items.Length - 1] = new ComboBoxItem { Content = settings.QuikFolder, Visibility = Visibility.Collapsed };
                }
                else
                    Array.Resize(ref items, items.Length - 1);

                comboBox.ItemsSource = items;
            }
        }
    }
}
