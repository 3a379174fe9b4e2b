using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// Posts a message to a webhook over HTTPS, JSON in and back out on the event channel.
///
/// The message is a Slack-style {"text"} string when it is not already a JSON object.
/// On an answer the plugin signals NWNX_ON_WEBHOOK_SUCCESS, or NWNX_ON_WEBHOOK_FAILURE
/// and NWNX_ON_WEBHOOK_FAILED, with the reply's STATUS, MESSAGE, HOST and PATH data plus
/// whatever headers it carried, RETRY_AFTER converted to milliseconds.
///
/// Nothing is sent unless NWNX_WEBHOOK_ENABLE is set for the server.
/// </summary>
public static class WebHookPlugin
{
    [NwnxFunc("WebHook", "SendWebHookHTTPS")]
    static void Send(NwnxCall n)
    {
        var host = n.PopString();
        var path = n.PopString();
        var message = n.PopString();
        var username = n.PopString();
        var mrkdwn = n.PopInt() != 0;

        var world = n.World;
        var body = Body(message, username, mrkdwn);

        // Every argument is already popped, so a disabled call leaves the stack the same as a sent
        // one.
        if (!n.Registry.OutsideEnabled("NWNX_WEBHOOK_ENABLE"))
        {
            n.ReportUnsupported("webhooks are off: they need a dedicated server with "
                              + "NWNX_WEBHOOK_ENABLE set");
            n.Registry.Log($"[nwnx] webhook {host}{path} not sent: {message}");
            return;
        }

        HttpRequestMessage request;
        try
        {
            // The port is always 443 and the request is always a POST of UTF-8 JSON.
            request = new(System.Net.Http.HttpMethod.Post,
                          NwnxHttp.Url(host, 443, path))
            {
                Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body))
            };
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }
        // A bad address is a bug in the script, so it is only logged.
        catch (UriFormatException ex)
        {
            n.Registry.Log($"[nwnx] WebHook: bad address {host}{path}: {ex.Message}");
            return;
        }

        NwnxHttp.Send(n.Registry, request, 10000,
                      res =>
        {
            // A retry is the caller's call.
            var headers = new Dictionary<string, string>(res.Headers)
            {
                ["STATUS"] = res.Status.ToString(CultureInfo.InvariantCulture),
                ["MESSAGE"] = body,
                ["HOST"] = host,
                ["PATH"] = path
            };
            // A float count of seconds is the syntax in the wild; the contract is
            // milliseconds, whatever shape the seconds came in.
            if (double.TryParse(headers.GetValueOrDefault("RETRY_AFTER"),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
            {
                headers["RETRY_AFTER"] = ((long)(s * 1000)).ToString(CultureInfo.InvariantCulture);
            }

            if (!NwnxHttp.Succeeded(res.Status))
            {
                world.System<NwnxRegistry>().Log(
                    $"[nwnx] WebHook: {host}{path} answered {res.Status}: {res.Body}");
            }

            // SUCCESS for a successful status, otherwise FAILURE and its alias FAILED.
            if (NwnxHttp.Succeeded(res.Status))
            {
                EventsPlugin.Signal(world, "NWNX_ON_WEBHOOK_SUCCESS", world.Module, headers);
            }
            else
            {
                EventsPlugin.Signal(world, "NWNX_ON_WEBHOOK_FAILURE", world.Module, headers);
                // Both failure names are signalled, so a handler registered under either one runs.
                EventsPlugin.Signal(world, "NWNX_ON_WEBHOOK_FAILED", world.Module, headers);
            }
        }, NwnxHttp.ClientFor(n.Registry));
    }

    /// <summary>The request body: the message as given when it already is JSON, the
    /// {"text"} the application looks for otherwise, username a sibling when given. mrkdwn
    /// is emitted only false, since true is its default.</summary>
    public static string Body(string message, string username, bool mrkdwn)
    {
        // Leading whitespace is allowed. Anything starting with '{' is sent verbatim without being
        // parsed, while an array or plain text is wrapped in {"text"}.
        if (message.TrimStart().StartsWith('{'))
        {
            return message;
        }

        var body = new JsonObject { ["text"] = message };
        // An empty username is left out of the body.
        if (username.Length > 0)
        {
            body["username"] = username;
        }

        if (!mrkdwn)
        {
            body["mrkdwn"] = false;
        }

        return body.ToJsonString();
    }
}
