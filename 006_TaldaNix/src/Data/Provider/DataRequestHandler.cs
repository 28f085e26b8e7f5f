/*
 * Delegate type for callbacks that receive one DataRequest.
 */
using TaldaNix.Data.Requests;

namespace TaldaNix.Data.Provider
{
	internal delegate void DataRequestHandler(DataRequest request);
}
