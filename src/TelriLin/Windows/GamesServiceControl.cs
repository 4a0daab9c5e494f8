/*
 * Creates an HttpClient with no proxy, redirects, cookies or timeout. SendAsync posts an empty
 * JSON body to an activate or shutdown path under the service URI, with session and Windows-user
 * headers, and returns only the status code.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriVioCore.Common;

namespace TelriLin.Windows;

internal static class GamesServiceControl
{
    internal static HttpClient CreateClient() =>
        new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false })
        {
            // With no client timeout, the cancellation token passed to SendAsync is the only bound
            // on a request.
            Timeout = Timeout.InfiniteTimeSpan
        };

    internal static async Task<HttpStatusCode> SendAsync(
        HttpClient client,
        Uri service,
        string session,
        bool shutdown,
        CancellationToken cancellation)
    {
        var path = shutdown ? "control/shutdown" : "control/activate";
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(service, path));
        using var content = new StringContent(string.Empty, Encoding.UTF8, "application/json");
        request.Content = content;
        request.Headers.TryAddWithoutValidation(GameProfileHost.AdapterSessionHeaderName, session);
        request.Headers.TryAddWithoutValidation(GameProfileHost.AdapterWindowsUserHeaderName, WindowsUserIdentity.CurrentSidDecimal());
        using var response = await client.SendAsync(request, cancellation).ConfigureAwait(false);
        // The body is read to the end and discarded before the response is disposed, so only the
        // status code is returned.
        await response.Content.CopyToAsync(Stream.Null, cancellation).ConfigureAwait(false);
        return response.StatusCode;
    }
}
