// The HTTPClient plugin: outbound HTTP for scripts.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using WelleDex.Aurora;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// Outbound HTTP for scripts. A script queues a request, and <c>NWNX_ON_HTTPCLIENT_SUCCESS</c> or
/// <c>NWNX_ON_HTTPCLIENT_FAILED</c> fires on the module when it completes, with the response and
/// its rate-limit headers in the event data.
/// </summary>
public static class HTTPClientPlugin
{
    private const string P = "HTTPClient";

    private static readonly ConditionalWeakTable<NwnxRegistry, State> States = new();

    /// <summary>
    /// Scripts pass an index into this array, so the order is part of the contract. Build's body
    /// rules test indexes 0, 1, 3, 4 and 6, and an index outside 0 to 6 throws.
    /// </summary>
    private static readonly HttpMethod[] Methods =
    [
        HttpMethod.Get, HttpMethod.Post, HttpMethod.Delete, HttpMethod.Patch, HttpMethod.Put,
        HttpMethod.Options, HttpMethod.Head,
    ];

    /// <summary>
    /// Also indexed by a script value. Anything out of range falls back to text/plain.
    /// </summary>
    private static readonly string[] ContentTypes =
        ["text/html", "text/plain", "application/json", "application/x-www-form-urlencoded", "application/xml"];

    /// <summary>
    /// Headers is a '|'-separated list of "Name: value" entries.
    /// </summary>
    public sealed record Request(string Tag, int Method, string Host, string Path, int ContentType, string Data,
        int AuthType, string AuthUserOrToken, string AuthPassword, int Port, string Headers,
        string Custom1, string Custom2, string Custom3);

    private sealed class State
    {
        public int NextId;
        /// <summary>
        /// Keyed by the id that scripts pass to GetRequest.
        /// </summary>
        public readonly Dictionary<int, Request> Requests = new();
    }

    /// Builds the HTTP request a stored script request describes.
    public static HttpRequestMessage Build(Request r)
    {
        var request = new HttpRequestMessage(Methods[r.Method], NwnxHttp.Url(r.Host, r.Port, r.Path));
        string contentType = null;
        foreach (var line in r.Headers.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first colon, so "X-Time: 12:30" gives the name "X-Time" and the value
            // "12:30". Entries with no name are dropped.
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // Content-Type belongs to the content, not the request, so it is held back and used
            // only if a body is sent. The last one given wins.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
            else request.Headers.TryAddWithoutValidation(name, value);
        }
        // Basic and bearer go straight into the Authorization header; digest needs its own client.
        switch (r.AuthType)
        {
            // Setting Authorization replaces any Authorization entry given in Headers. User "a"
            // with password "b" sends "Basic YTpi". Other auth types add nothing here.
            case 1:
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Text.Windows1252.GetBytes(r.AuthUserOrToken + ":" + r.AuthPassword)));
                break;
            case 3:
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", r.AuthUserOrToken);
                break;
        }
        // POST, PATCH and PUT always carry a body; other verbs only when there is data, never GET or HEAD.
        bool hasBody = r.Method is 1 or 3 or 4;
        if (hasBody || (r.Data.Length > 0 && r.Method != 0 && r.Method != 6))
        {
            string ct = r.ContentType >= 0 && r.ContentType < ContentTypes.Length
                ? ContentTypes[r.ContentType] : ContentTypes[1];
            request.Content = new ByteArrayContent(Text.Windows1252.GetBytes(r.Data));
            // An explicit Content-Type header overrides the ContentType index.
            request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? ct);
        }
        return request;
    }

    private static HttpMessageInvoker DigestClient(Uri uri, Request r)
    {
        // Digest needs the server's challenge first, so the credentials go to the handler for the
        // request's authority rather than into a header up front.
        var credentials = new CredentialCache { { new Uri(uri.GetLeftPart(UriPartial.Authority)), "Digest",
            new NetworkCredential(r.AuthUserOrToken, r.AuthPassword) } };
        // Each call makes a new client, which the caller owns and disposes. The credentials apply
        // only to the request's scheme, host and port.
        return new HttpClient(new SocketsHttpHandler
        {
            Credentials = credentials,
            PreAuthenticate = false,
        });
    }

    private static void Finish(World world, int id, NwnxHttp.Result res)
    {
        // Responses carry the rate-limit info the script reads back out, so it can back off on 429
        // rather than hammering, which blocks the server for everyone.
        var headers = new Dictionary<string, string>(res.Headers)
        {
            ["REQUEST_ID"] = id.ToString(CultureInfo.InvariantCulture),
            ["STATUS"] = res.Status.ToString(CultureInfo.InvariantCulture),
            ["RESPONSE"] = res.Body,
        };
        // Failure results carry no headers, so the four keys are filled with empty strings and
        // scripts can read them either way.
        foreach (var key in new[] { "RATELIMIT_LIMIT", "RATELIMIT_REMAINING", "RATELIMIT_RESET", "RETRY_AFTER" })
            headers.TryAdd(key, "");
        // Only caught failures are logged. A 4xx or 5xx still fires the failed event but is not
        // logged.
        if (res.Status < 0) world.System<NwnxRegistry>().Log($"[nwnx] HTTPClient: request {id} failed: {res.Body}");
        EventsPlugin.Signal(world, NwnxHttp.Succeeded(res.Status)
            ? "NWNX_ON_HTTPCLIENT_SUCCESS" : "NWNX_ON_HTTPCLIENT_FAILED", world.Module, headers);
    }

    /// <summary>Queues the request the script pushed, in the order GetRequest answers it, and answers its id;
    /// 0 when outbound HTTP is off or the request can't be built.</summary>
    [NwnxFunc(P, "SendRequest")]
    private static void SendRequest(NwnxCall n)
    {
        var r = new Request(n.PopString(), n.PopInt(), n.PopString(), n.PopString(), n.PopInt(), n.PopString(),
            n.PopInt(), n.PopString(), n.PopString(), n.PopInt(), n.PopString(), n.PopString(), n.PopString(), n.PopString());
        if (!n.Registry.OutsideEnabled("NWNX_HTTPCLIENT_ENABLE"))
        {
            n.ReportUnsupported("outbound HTTP is off: it needs a dedicated server with NWNX_HTTPCLIENT_ENABLE set");
            n.Push(0);
            return;
        }
        HttpRequestMessage request;
        try { request = Build(r); }
        catch (Exception e) when (e is UriFormatException or IndexOutOfRangeException)
        {
            n.Registry.Log($"[nwnx] HTTPClient: bad request {r.Host}{r.Path}: {e.Message}");
            n.Push(0);
            return;
        }
        var state = States.GetValue(n.Registry, _ => new State());
        int id = ++state.NextId;
        state.Requests[id] = r;
        var world = n.World;
        var digest = r.AuthType == 2 ? DigestClient(request.RequestUri!, r) : null;
        NwnxHttp.Send(n.Registry, request, 10000, res => { digest?.Dispose(); Finish(world, id, res); },
            digest ?? NwnxHttp.ClientFor(n.Registry));
        n.Push(id);
    }

    [NwnxFunc(P, "GetRequest")]
    private static void GetRequest(NwnxCall n)
    {
        int id = n.PopInt();
        // A missing state or an unknown id yields an all-empty request rather than an error.
        var r = States.TryGetValue(n.Registry, out var s) && s.Requests.TryGetValue(id, out var rq)
            ? rq : new Request("", 0, "", "", 0, "", 0, "", "", 0, "", "", "", "");
        // Pushed in the order the script pops them: the last read off the return stack is the first value.
        n.Push(r.Custom3); n.Push(r.Custom2); n.Push(r.Custom1); n.Push(r.Headers); n.Push(r.Port);
        n.Push(r.AuthPassword); n.Push(r.AuthUserOrToken); n.Push(r.AuthType); n.Push(r.Data);
        n.Push(r.ContentType); n.Push(r.Path); n.Push(r.Host); n.Push(r.Method); n.Push(r.Tag);
    }
}
