/*
 * Ties one StreamDataRequest to the per-request state that subclasses add.
 */
using TaldaNix.Data;

namespace qsc.Plaza2
{
    internal class RequestBundle
    {
        public readonly StreamDataRequest Request;

        public RequestBundle(StreamDataRequest request)
        {
            Request = request;
        }
    }
}
