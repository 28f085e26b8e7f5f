using TaldaNix.Data;

namespace TaldaNix.History.Reader
{
	/// <summary>
	/// Поток файла истории для чтения. Read читает одну запись потока; received - время кадра.
	/// С push == false данные только учитываются, подписчикам ничего не передается.
	/// </summary>
	interface IQshReaderStream
	{
		QshStreamType Type { get; }
		Security Security { get; }
		void Subscribe(StreamDataRequest request);
		void Unsubscribe(StreamDataRequest request);
		void Read(bool push, System.DateTime received);
	}
}
