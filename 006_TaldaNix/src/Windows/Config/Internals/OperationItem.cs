/*
 * Holds an operation's identifier, a bindable name that raises a change notification on every
 * assignment, and an observable list of its action items that starts empty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using TaldaNix.ObjItems;
using TaldaNix.Types;

namespace TaldaNix.Windows.Config.Internals
{
	internal sealed class OperationItem : INotifyPropertyChanged
	{
		public Quid Id { get; private set; }

		string name;

		public ObservableCollection<ActionItem> ActionItems { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public string Name
		{
			get { return name; }
			set
			{
				name = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("Name"));
			}
		}

		public OperationItem(Quid quid, string name)
		{
			Id = quid;
			// Writes the field directly rather than through Name, so construction raises no
			// PropertyChanged event.
			this.name = name;
			ActionItems = new ObservableCollection<ActionItem>();
		}
	}
}
