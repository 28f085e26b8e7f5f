using System;

using TaldaNix.Shared;

namespace qsc.Transaq {
	/// <summary>
	/// TaldaNix.Connector settings
	/// </summary>
	public sealed class Settings : ICloneable {
		/// <summary>
		/// TRANSAQ server
		/// </summary>
		public string Server { get; set; }

		/// <summary>
		/// Login
		/// </summary>
		public string Login { get; set; }

		/// <summary>
		/// Password
		/// </summary>
		public Password Password { get; set; }

		/// <summary>
		/// Proxy type
		/// </summary>
		public string ProxyType { get; set; }

		/// <summary>
		/// Proxy address
		/// </summary>
		public string ProxyAddr { get; set; }

		/// <summary>
		/// Proxy port
		/// </summary>
		public ushort ProxyPort { get; set; }

		/// <summary>
		/// Proxy login
		/// </summary>
		public string ProxyLogin { get; set; }

		/// <summary>
		/// Proxy password
		/// </summary>
		public Password ProxyPassword { get; set; }

		/// <summary>
		/// Ready check flag
		/// </summary>
		public bool ReadyCheck { get; set; }

		/// <summary>
		/// Server connect timeout
		/// </summary>
		public int ConnectTimeout { get; set; }

		/// <summary>
		/// Session timeout
		/// </summary>
		public int SessionTimeout { get; set; }

		/// <summary>
		/// Request timeout
		/// </summary>
		public int RequestTimeout { get; set; }

		/// <summary>
		/// Maximum delay in history data getting (sec)
		/// </summary>
		public int HistoryMaxDelay { get; set; }

		/// <summary>
		/// Log level
		/// </summary>
		public int LogLevel { get; set; }

		/// <summary>
		/// Default settings
		/// </summary>
		public Settings() {
			// Default server name used until the user picks another one.
			Server = "Finam2";
			Login = string.Empty;
			Password = string.Empty;

			ProxyType = string.Empty;
			ProxyAddr = string.Empty;
			ProxyPort = 8080;
			ProxyLogin = string.Empty;

			ReadyCheck = true;
			ConnectTimeout = 120;
			SessionTimeout = 30;
			RequestTimeout = 20;
			// Value is in seconds, per the property's own summary.
			HistoryMaxDelay = 15;
			LogLevel = 2;
		}

		#region ICloneable Members

		/// <summary>
		/// Returns a clone of the current settings
		/// </summary>
		/// <returns>A clone of the current settings</returns>
		public object Clone() {
			// Shallow copy: every property value is copied as-is into the clone. Reference-typed
			// values are shared with the original, not duplicated. Changing a property on the
			// clone does not affect the original.
			return MemberwiseClone();
		}

		#endregion
	}
}
