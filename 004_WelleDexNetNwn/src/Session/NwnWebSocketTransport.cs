/*
 * Bridges an async WebSocket to the polling session. Connect starts Run in the background and
 * returns at once, so IsOpen stays false until the handshake completes. ReceiveLoop joins
 * fragments into whole binary messages and queues them for TryReceive. Send queues frames that
 * SendLoop writes one per WebSocket message. CloseReason keeps the first reason set. When Run
 * ends, the transport is marked closed and the outbox stops accepting frames, so later sends are
 * dropped.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace WelleDex.Net.Nwn.Session;

/// <summary>WebSocket transport to an NWN:EE server. The URI carries its own query string, normally
/// with the proto_flags query. Each send is one binary frame.</summary>
public sealed class NwnWebSocketTransport : INwnTransport, IDisposable
{
    /// <summary>
    /// 32 MiB cap on one reassembled incoming message.
    /// </summary>
    public const int MaxFrameBytes = 32 * 1024 * 1024;

    public static NwnWebSocketTransport Connect(Uri server)
    {
        var t = new NwnWebSocketTransport();
        // Not awaited; every error Run catches ends up in CloseReason instead of being thrown.
        _ = t.Run(WithProtocolFlags(server));
        return t;
    }

    /// <summary>Adds proto_flags to a URI that has none, selecting the binary protocol.</summary>
    public static Uri WithProtocolFlags(Uri server)
    {
        var builder = new UriBuilder(server);
        // Example: "?a=1" becomes "a=1&proto_flags=0x100", and an empty query becomes
        // "proto_flags=0x100". A query that already has proto_flags is left unchanged.
        // UriBuilder.Query returns a leading '?', which is why it is trimmed.
        if (!builder.Query.Contains("proto_flags=", StringComparison.Ordinal))
            builder.Query = (builder.Query.TrimStart('?') is { Length: > 0 } q ? q + "&" : "") + "proto_flags=0x100";
        return builder.Uri;
    }

    private readonly ClientWebSocket _ws = new();
    private readonly ConcurrentQueue<byte[]> _inbox = [];
    private readonly BlockingCollection<byte[]> _outbox = [];
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Written on the socket's threads and read by the polling thread.
    /// </summary>
    private volatile string? _closeReason;
    private volatile bool _open;

    public bool IsOpen => _open;
    public string? CloseReason => _closeReason;

    private NwnWebSocketTransport()
    {
        // Negotiate permessage-deflate with the default options.
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        _ws.Options.DangerousDeflateOptions = new WebSocketDeflateOptions();
    }

    private async Task Run(Uri uri)
    {
        try
        {
            await _ws.ConnectAsync(uri, _cts.Token);
            _open = true;
            var sender = Task.Run(SendLoop);
            await ReceiveLoop();
            // Completing the outbox ends SendLoop's enumeration so the await below can return.
            _outbox.CompleteAdding();
            await sender;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Keep what killed the connection, so a handshake refusal doesn't surface as
            // "connection closed".
            _closeReason ??= e is WebSocketException ws ? $"connection failed: {ws.Message}" : e.Message;
        }
        finally
        {
            _open = false;
            _closeReason ??= "connection closed";
            // Repeated here because a failed connect never reaches the call in the try block.
            _outbox.CompleteAdding();
        }
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[64 * 1024];
        using var frame = new MemoryStream();
        // The buffer gathers fragments across reads until EndOfMessage.
        while (_ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
        {
            var result = await _ws.ReceiveAsync(buffer, _cts.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                _closeReason ??= string.IsNullOrEmpty(result.CloseStatusDescription)
                    ? $"server closed the connection ({result.CloseStatus})"
                    : result.CloseStatusDescription;
                break;
            }
            // Check before writing, so an oversized frame is never buffered.
            if (frame.Length + result.Count > MaxFrameBytes)
            {
                _closeReason ??= "the server sent an oversized frame";
                _ws.Abort();
                break;
            }
            frame.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            // Text messages are reassembled but discarded.
            if (result.MessageType == WebSocketMessageType.Binary) _inbox.Enqueue(frame.ToArray());
            // Resets the buffer for the next message, whether or not this one was queued.
            frame.SetLength(0);
        }
    }

    private async Task SendLoop()
    {
        foreach (var frame in _outbox.GetConsumingEnumerable(_cts.Token))
        {
            // Stops once the socket leaves Open, dropping any frames still queued.
            if (_ws.State != WebSocketState.Open) break;
            await _ws.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, _cts.Token);
        }
    }

    public void Send(byte[] frame)
    {
        // Once adding is completed, frames are dropped silently.
        if (!_outbox.IsAddingCompleted) _outbox.TryAdd(frame);
    }

    public bool TryReceive(out byte[] frame) => _inbox.TryDequeue(out frame!);

    public void Close(string reason)
    {
        _closeReason ??= reason;
        try
        {
            if (_ws.State == WebSocketState.Open)
                _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).Wait(1000);
        }
        catch { }
        _cts.Cancel();
    }

    public void Dispose()
    {
        Close("disconnected");
        _ws.Dispose();
        _cts.Dispose();
    }
}
