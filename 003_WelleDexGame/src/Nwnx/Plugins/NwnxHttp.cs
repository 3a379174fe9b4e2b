using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WelleDex.Aurora;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// Outbound HTTP support for plugins: requests run on a worker thread and their results are posted
/// back through the registry to the server's main thread.
/// </summary>
public static class NwnxHttp
{
    /// Shared across plugins that did not configure their own: pooling per plugin would open a second
    /// pool for each one, and a connection established once is worth far more here than its footprint.
    private static readonly HttpClient Shared = new(
        new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) });

    /// Per registry, so each one can carry its own configured client.
    private static readonly ConditionalWeakTable<NwnxRegistry, HttpMessageInvoker> Clients = new();

    /// Lets a registry configure its outbound client, a test host for example. Null restores the
    /// shared default.
    public static void SetClient(NwnxRegistry reg, HttpMessageInvoker client)
    {
        // Removing a registry that never had a client does nothing.
        if (client == null) Clients.Remove(reg);
        else Clients.AddOrUpdate(reg, client);
    }

    /// The client configured for this registry, or null when none was set.
    public static HttpMessageInvoker ClientFor(NwnxRegistry reg)
        => Clients.TryGetValue(reg, out var client) ? client : null;

    /// A hostile server can stream forever, so responses are capped rather than buffered whole.
    public const int MaxResponseBytes = 1024 * 1024;

    /// <summary>
    /// The full cap is allocated up front whatever the body size. A longer body is cut at the cap
    /// rather than reported as an error, so a 3 MiB body yields its first 1,048,576 bytes.
    /// </summary>
    private static async Task<byte[]> ReadCapped(HttpContent content, CancellationToken ct)
    {
        using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[MaxResponseBytes];
        int total = 0, read;
        // Stops when the buffer is full or when a read returns 0 at the end of the stream.
        while (total < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false)) > 0)
            total += read;
        // Copies only the bytes read, so a 2 KB body comes back as a 2 KB array.
        return buffer[..total];
    }

    /// <summary>A scheme-less host gets http:// on port 80 and https:// otherwise; an explicit
    /// scheme on the host wins, and a positive port is always written into the URL.</summary>
    public static Uri Url(string host, int port, string path)
    {
        // Every port but 80 defaults to https, including 0, 443 and 8080.
        var scheme = port == 80 ? "http" : "https";
        foreach (var s in new[] { "http://", "https://" })
        {
            if (!host.StartsWith(s, StringComparison.OrdinalIgnoreCase)) continue;
            // Drops the trailing "://", leaving "http" or "https".
            scheme = s[..^3];
            host = host[s.Length..];
        }
        host = host.TrimEnd('/');
        if (path.Length > 0 && path[0] != '/') path = "/" + path;
        return new Uri($"{scheme}://{host}{(port > 0 ? ":" + port.ToString(CultureInfo.InvariantCulture) : "")}{path}");
    }

    /// The rate-limit headers a script needs to back off properly: Retry-After on a 429 especially,
    /// since a loop that ignores it gets the whole server blocked for everyone.
    private static Dictionary<string, string> RateLimits(HttpResponseMessage response)
    {
        // Only the first value of a repeated header is kept. Only response headers are searched,
        // not content headers.
        string Header(string name) => response.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault() : null;
        // Absent headers become empty strings, so all four keys are always present.
        return new(StringComparer.Ordinal)
        {
            ["RATELIMIT_LIMIT"] = Header("X-RateLimit-Limit") ?? "",
            ["RATELIMIT_REMAINING"] = Header("X-RateLimit-Remaining") ?? "",
            ["RATELIMIT_RESET"] = Header("X-RateLimit-Reset") ?? "",
            ["RETRY_AFTER"] = Header("Retry-After") ?? "",
        };
    }

    /// Every non-2xx status is a refusal or a server fault: none of it is treated as a success a
    /// script could act on.
    public static bool Succeeded(int status) => status is >= 200 and < 300;

    /// <summary>
    /// Status is -1 for a caught failure and the HTTP status code otherwise.
    /// </summary>
    public sealed record Result(int Status, string Body, Dictionary<string, string> Headers);

    /// Sends on a worker thread and posts the result to the registry. Failures are a status of -1
    /// with the error text in place of the body.
    public static void Send(NwnxRegistry reg, HttpRequestMessage request, int timeoutMs,
        Action<Result> done, HttpMessageInvoker client = null)
    {
        // Fire-and-forget: the caller returns at once and learns the outcome only through done.
        _ = Task.Run(async () =>
        {
            Result result;
            try
            {
                // No context: this must run anywhere, and the done callback is what lands on the main thread.
                // A per-request client is disposed after the read instead, by whoever created it.
                using var cts = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : Timeout.Infinite);
                using var response = await (client != null
                    ? client.SendAsync(request, cts.Token)
                    : Shared.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)).ConfigureAwait(false);
                // The timeout bounds the body read as well as the send. Zero or less never times
                // out.
                var body = await ReadCapped(response.Content, cts.Token).ConfigureAwait(false);
                result = new Result((int)response.StatusCode, Text.Windows1252.GetString(body), RateLimits(response));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                or OperationCanceledException or InvalidOperationException or IOException)
            {
                // TaskCanceledException derives from OperationCanceledException, so every
                // cancellation reads as a timeout.
                result = new Result(-1, e is OperationCanceledException ? "request timed out" : e.Message,
                    new());
            }
            finally { request.Dispose(); }
            // Runs after the request is disposed. done runs on the registry's thread, once for
            // each caught outcome.
            reg.Post(() => done(result));
        });
    }
}
