/*
 * Wraps one stream data request; subclasses add per-subscription state alongside it.
 */
using TaldaNix.Data;

namespace qsc.Transaq {
    internal class RequestBundle {
        public readonly StreamDataRequest Request;

        public RequestBundle(StreamDataRequest request) {
            Request = request;
        }
    }
}
