/*
 * Holds one stream request, stored per instrument by subscription channels.
 */
using TaldaNix.Data;

namespace qsc.Rithmic
{
	class RequestBundle
	{
		public readonly StreamDataRequest Request;

		public RequestBundle(StreamDataRequest request)
		{
			Request = request;
		}
	}
}
