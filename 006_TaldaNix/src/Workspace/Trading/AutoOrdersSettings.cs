using TaldaNix.Serialization;
using TaldaNix.Types;

namespace TaldaNix.Workspace.Trading
{
	// Настройки авторезервации позиции
	internal struct AutoOrdersSettings
	{
		// Позиция стопов
		public int StopOffset;
		public int StopSlippage;
		public StopType StopType;

		public int StopTrailStart;		// Трейлинг стопа (начало)
		public int StopTrailOffset;		// Трейлинг стопа (хвост)

		public int TakeOffset;			// Позиция тэйков
		public InitialPlace InitialPlace;

		public int Delay;				// Задержка авторезервации (мс)

		/// <summary>
		/// The argument is unused; it exists to give a struct a constructor with defaults.
		/// </summary>
		public AutoOrdersSettings(object initialize)
		{
			StopOffset = 0;
			// Default slippage is 10, stop type Local, and delay 100 ms.
			StopSlippage = 10;
			StopType = StopType.Local;

			StopTrailStart = 0;
			StopTrailOffset = 0;

			TakeOffset = 0;
			InitialPlace = InitialPlace.Last;

			Delay = 100;
		}
	}
}
