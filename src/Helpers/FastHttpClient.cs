using System;
using System.Net.Http;
using System.Threading;

namespace FreeJackLauncher.Helpers;

/// <summary>
/// The patch server's HttpClient. Relative paths resolve under baseUrl even when it has a path and
/// no trailing slash, and the client sets no timeout of its own, so a long download is bounded
/// only by the caller's token.
/// </summary>
public static class FastHttpClient
{
    public static HttpClient Create(string baseUrl) => new()
    {
        BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
        Timeout     = Timeout.InfiniteTimeSpan,
    };
}
