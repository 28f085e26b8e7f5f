/*
 * Shows the element from the connector's Config in a dialog and, on OK, hands that same element
 * back to ApplyConfig; the dialog closes with a true result only if applying throws nothing.
 */
using System;
using System.Windows;

namespace TaldaNix.Windows.MainSettings
{
	/// <summary>
	/// Окно настройки подключения: показывает элемент настройки коннектора и по OK применяет его.
	/// </summary>
	internal partial class ConnectorWindow : Window
	{
		readonly ConnectorView view;
		readonly FrameworkElement element;

		public ConnectorWindow(ConnectorView view)
		{
			InitializeComponent();
			this.view = view;
			Title = "Настройка подключения " + view.Name;
			element = view.Config.GetConfigElement();
			configHost.Content = element;
		}

		void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			try {
				view.Config.ApplyConfig(element);
			}
			catch (Exception ex) {
				MessageBox.Show(this, "Ошибка настройки подключения " + view.Name + ":\n" + ex.Message,
					"TaldaNix", MessageBoxButton.OK, MessageBoxImage.Error);
				// On failure the dialog stays open and keeps the edits, so they can be corrected.
				return;
			}
			DialogResult = true;
		}
	}
}
