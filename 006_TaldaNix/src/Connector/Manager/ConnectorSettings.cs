using TaldaNix.Serialization;
using TaldaNix.Types;

namespace TaldaNix.Connector.Manager
{
	/// <summary>
	/// Сохраняемые настройки подключения: имя, идентификатор и настройки коннектора.
	/// </summary>
	internal sealed class ConnectorSettings
	{
		public string Name;
		public Quid Id;
		public ObjectNode Connector;
	}

	internal delegate void ConnectorContainerEvent(ConnectorContainer cc);
}
