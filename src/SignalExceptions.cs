/*
 * Exceptions for server-sent events setup: one when the client does not connect in time, one when
 * the request does not accept an event stream.
 */
using QuaraNo.Cms.Common;

namespace QuaraNo.Cms.Signals
{
    public class SSEClientConnectionTimeoutException : CmsExceptionBase
    {
        public SSEClientConnectionTimeoutException()
            : base("Signal client not connected on time")
        {
        }
    }
    public class SSEClientNotAcceptedException : CmsExceptionBase
    {
        public SSEClientNotAcceptedException()
            : base("Can't setup SSE with client")
        {
        }
    }
}
