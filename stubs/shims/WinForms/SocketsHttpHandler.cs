// Stand-in for System.Net.Http.SocketsHttpHandler (.NET Core 2.1+), which net48 and Mono lack
// (AppNoticeChecker creates one). It is Mono's HttpClientHandler; the connect timeout is kept as
// a value only, the HttpClient's own Timeout bounds the whole request.
namespace System.Net.Http;

internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;
}
