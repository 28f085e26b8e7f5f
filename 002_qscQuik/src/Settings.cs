/*
 * Holds the connector's folder path and flag, and can be copied for editing.
 */
using System;

namespace qsc.Quik
{
	public sealed class Settings : ICloneable
	{
		public string QuikFolder { get; set; }
		public bool StartQuik { get; set; }

		public Settings()
		{
			QuikFolder = String.Empty;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
