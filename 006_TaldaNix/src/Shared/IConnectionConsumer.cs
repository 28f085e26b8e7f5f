namespace TaldaNix.Shared
{
	/// <summary>
	/// Получатель событий подключения от <see cref="ConnectionManager"/>.
	/// </summary>
	public interface IConnectionConsumer
	{
		void OnConnected();
		void OnDisconnected(bool detaching);
		void OnError(string text);
	}
}
