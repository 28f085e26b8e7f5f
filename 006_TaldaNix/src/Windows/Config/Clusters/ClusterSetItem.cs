using System.ComponentModel;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.Windows.Config.Clusters
{
	/// <summary>
	/// Набор кластеров в списке окна настроек: редактируемая копия настроек набора.
	/// </summary>
	internal sealed class ClusterSetItem : INotifyPropertyChanged
	{
		public ClusterSetSettings Source { get; private set; }

		public int Id { get { return Source.Id; } }

		public string Name { get { return Source.Name; } }

		public event PropertyChangedEventHandler PropertyChanged;

		public ClusterSetItem(ClusterSetSettings source, Security security)
		{
			Source = source;
		}

		/// <summary>
		/// Сообщает привязкам, что набор изменен в окне редактирования.
		/// </summary>
		public void SourceUpdated()
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(null));
		}

		public ClusterSetSettings GetSet()
		{
			return Source;
		}
	}
}
