/*
 * Connector settings with a default server and empty login; Clone is a MemberwiseClone, so
 * reference-typed members are shared with the copy.
 */
using System;

using TaldaNix.Shared;

namespace qsc.SmartCom {
	public sealed class Settings: ICloneable {
		public string Server { get; set; }
		public string Login { get; set; }
		public Password Password { get; set; }
		public int LogLevel { get; set; }

		public Settings() {
			Server = "MatriX";
			Login = string.Empty;
		}

		// ICloneable
		public object Clone() { return this.MemberwiseClone(); }
	}
}
