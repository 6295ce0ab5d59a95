using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace QuaraNo.Cms.Common;

public static class HttpRequestExtensions
{
    /// <summary>
    /// The Accept header of the request takes text/event-stream
    /// </summary>
    public static bool HasAcceptTypeEventStream(this HttpRequest request)
    {
        return request.GetTypedHeaders().Accept.Any(a => a.MediaType.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase));
    }
}
