using TaldaNix.Data;

namespace TaldaNix.History.Writer
{
	/// <summary>
	/// Поток файла истории для записи. Заголовок потока пишется при создании, Write добавляет
	/// запись (кадр) со временем dateTime.
	/// </summary>
	interface IQshWriterStream
	{
		void Write(System.DateTime dateTime, StreamData data);
	}
}
