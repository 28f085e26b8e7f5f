/*
 * Holds a window's id and its trade log: Base64 trade records plus the date they were saved.
 */
using System;
using TaldaNix.Serialization;
using TaldaNix.Types;

namespace TaldaNix.Workspace
{
	internal sealed class WindowData
	{
		public Quid WindowId;
		public DateTime TradeLogDate;
		public string[] TradeLog;

		public WindowData() { }
		public WindowData(Quid windowId) { WindowId = windowId; }
	}
}
