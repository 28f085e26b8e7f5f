/*
 * A stream data item carrying a status type and text, stamped with the current UTC time.
 */
using System;

namespace TaldaNix.Data {
	internal sealed class StatusInfo: StreamData {
		public readonly StatusType Type;
		public readonly string Text;

		public StatusInfo(StreamDataRequest request, StatusType type, string text)
			: base(request, DateTime.UtcNow) {
			Type = type;
			Text = text;
		}
	}
}
