/*
 * Shows one key binding item as its data context and closes with a true dialog result on OK.
 */
using System.Windows;
using TaldaNix.Windows.Config.Internals;
namespace TaldaNix.Windows.Config {
internal sealed partial class KbWindow: Window {
	public KbWindow(KeyBindingItem item) {
		this.InitializeComponent();
		this.DataContext = item;
	}
	private void ButtonOkClick(object sender, RoutedEventArgs e) {
		this.DialogResult = true;
		this.Close();
	}
}
}
