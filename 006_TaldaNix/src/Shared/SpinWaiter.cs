using System.Threading;

namespace TaldaNix.Shared {
	/// <summary>
	/// Обеспечивает простой ожидающий механизм.
	/// </summary>
	public static class SpinWaiter {
		// &
		private const int pollInterval = 10;

		/// <summary>
		/// Активно ожидает, когда location будет равно value.
		/// </summary>
		/// <param name="location">Значение, доступ к которому не синхронизируется.</param>
		/// <param name="value">Значение, наличия которого ожидаем.</param>
		/// <param name="timeout">Время ожидания в миллисекундах.</param>
		public static void WaitFor<T>(ref T location, T value, int timeout) {
			// The value is polled every 10 ms, up to timeout / 10 times. A timeout below 10
			// returns at once. Running out of time returns silently.
			int i = timeout / pollInterval;
			for(int j = 0; j < i && !value.Equals(location); ++j)
				Thread.CurrentThread.Join(pollInterval);
		}
	}
}
