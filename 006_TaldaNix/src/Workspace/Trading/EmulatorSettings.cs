/*
 * Trading emulator settings.
 */
namespace TaldaNix.Workspace.Trading
{
	struct EmulatorSettings
	{
		public bool IsEnabled;
		public int DeliveryMin, DeliveryMax, ExecutionMin, ExecutionMax, PosLimit;
		public int Reliability;

		/// <summary>
		/// The argument is unused; it only lets callers get these defaults, which
		/// default(EmulatorSettings) would leave zeroed.
		/// </summary>
		public EmulatorSettings(object initialize)
		{
			IsEnabled = false;
			DeliveryMin = 10; DeliveryMax = 50;
			ExecutionMin = 100; ExecutionMax = 500;
			PosLimit = 1000;
			Reliability = 100000;
		}
	}
}
