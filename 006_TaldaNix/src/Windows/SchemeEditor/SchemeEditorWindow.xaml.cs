/*
 * Edits a WindowScheme as a node tree: the scheme is serialized into rootNode, and its subnodes
 * are shown in nodeList for editing. Apply and OK deserialize the edited tree into a new
 * WindowScheme and pass it to the Apply subscribers. ValueChanged enables the Apply button, and a
 * successful Apply disables it again. Cancel only closes the window, so results already passed on
 * by Apply stay in effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TaldaNix.Workspace;
using TaldaNix.Serialization;


namespace TaldaNix.Windows.SchemeEditor
{
	internal partial class SchemeEditorWindow : Window
	{
		#region Поля

		private readonly ObjectNode rootNode;
		private Action<WindowScheme> applyHandlers;

		#endregion

		#region Открытые члены

		public event Action<WindowScheme> Apply
		{
			// Lock-free add: the combined delegate is written only if applyHandlers still equals
			// the value that was read; otherwise the loop rereads and retries. remove follows the
			// same pattern.
			add
			{
				Action<WindowScheme> oldHandlers;
				Action<WindowScheme> newHandlers;
				do
				{
					oldHandlers = applyHandlers;
					newHandlers = (Action<WindowScheme>)Delegate.Combine(oldHandlers, value);
				}
				while (! object.ReferenceEquals(
						System.Threading.Interlocked.CompareExchange(ref applyHandlers, newHandlers, oldHandlers),
						oldHandlers));
			}
			remove
			{
				Action<WindowScheme> oldHandlers;
				Action<WindowScheme> newHandlers;
				do
				{
					oldHandlers = applyHandlers;
					newHandlers = (Action<WindowScheme>)Delegate.Remove(oldHandlers, value);
				}
				while (! object.ReferenceEquals(
						System.Threading.Interlocked.CompareExchange(ref applyHandlers, newHandlers, oldHandlers),
						oldHandlers));
			}
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		public SchemeEditorWindow(WindowScheme scheme)
		{
			InitializeComponent();

			Title = "Редактор схемы TaldaNix";

			try
			{
				this.rootNode = Serializer.Serialize(string.Empty, typeof(WindowScheme), scheme);
				this.nodeList.ItemsSource = ((CompositeNode)this.rootNode).Subnodes;
			}
			catch
			{
				// When serialization fails, the list shows this text line instead of the nodes.
				nodeList.Items.Add("Scheme serialization error");
			}
		}

		#endregion

		#region Закрытые члены

		private void ValueChanged(object sender, EventArgs e)
		{
			buttonApply.IsEnabled = true;
		}

		/// <summary>
		/// Пытается применить изменения.
		/// </summary>
		/// <returns>Возвращает true, если изменения применены успешно.</returns>
		private bool TryApply()
		{
			WindowScheme scheme;
			try
			{
				// If the edited values do not deserialize, an error is shown, no handler is called
				// and the window stays open.
				scheme = (WindowScheme)Serializer.Deserialize(typeof(WindowScheme), rootNode);
			}
			catch
			{
				MessageBox.Show(this, "Задано некорректное значение параметра схемы", "TaldaNix", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			if (applyHandlers != null)
				applyHandlers(scheme);

			return true;
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			if (TryApply())
			{
				Hide();
				Close();
			}
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonApply_Click(object sender, RoutedEventArgs e)
		{
			if (TryApply())
				buttonApply.IsEnabled = false;
		}

		#endregion
	}
}
