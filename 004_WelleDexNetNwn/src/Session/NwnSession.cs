/*
 * Runs an NWN:EE client login as a state machine that the caller drives by calling Pump
 * repeatedly, then turns server frames into messages. Once the transport opens, the session goes
 * from Connecting to LoggingIn and sends GNHI. Each expected reply (GNHI, BNER, BNXR, BNDR, BNCR,
 * BNVR) is matched against _awaiting and answered with the next request, until an accepted BNVR
 * with a matching version makes the session Ready. After that, 'P' frames are decoded through
 * NwnMessageRegistry and appended to the caller's collection. Failed is terminal: Fail closes the
 * transport and Pump returns at once. Every outgoing frame passes through SendFrame, so
 * FrameObserver sees it before the transport does.
 */
using System.Security.Cryptography;
using System.Text;
using static WelleDex.Aurora.Text;
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.DeviceMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Session;

/// <summary>Logs a client into an NWN:EE server over a transport, then accepts messages.</summary>
public sealed class NwnSession(INwnTransport transport, NwnLogin login, NwnSessionContext context)
{
    // byte 0: the frame's direction.
    const byte ServerToClient = (byte)'P', ClientToServer = (byte)'p';

    /// <summary>
    /// Head of the login packet expected next. SendPacket sets it and Finish clears it. A packet
    /// whose head differs is dropped without being recorded.
    /// </summary>
    private string _awaiting = "";

    /// <summary>
    /// Unix seconds at construction, truncated to uint. It is sent as the app id in BNCS.
    /// </summary>
    private readonly uint _appId = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The largest frame the server takes from a client, header included.</summary>
    public const int MaxClientFrameBytes = 0xFE0;

    /// <summary>
    /// Only Begin (LoggingIn), Finish (Ready) and Fail (Failed) change this.
    /// </summary>
    public NwnSessionState State { get; private set; } = NwnSessionState.Connecting;
    public string? Failure { get; private set; }
    /// <summary>
    /// Stays at its default unless the server refuses, a required password is empty, or the
    /// versions differ.
    /// </summary>
    public NwnAuthResult Rejection { get; private set; }
    public NwnSessionContext Context => context;

    /// <summary>What the server answered during login — the session layer (BNER), its settings (BNXR)
    /// and its description (BNDR) — recorded as they arrive.</summary>
    public BnerPacket? SessionInfo { get; private set; }
    public BnxrPacket? Settings { get; private set; }
    public BndrPacket? Description { get; private set; }

    /// <summary>
    /// Default until Finish reads the version from an accepted BNVR.
    /// </summary>
    public NwnVersion ServerVersion { get; private set; }
    /// <summary>
    /// Frames that could not be parsed or were out of place, each kept with its reason; adding one
    /// fails the session only for a malformed packet during login.
    /// </summary>
    public List<NwnDecodeError> DecodeErrors { get; } = [];

    /// <summary>Messages handed to the client and refused before they left it.</summary>
    public List<string> Unsent { get; } = [];

    /// <summary>Every frame sent (true) or read off the transport (false), before it is parsed, for
    /// captures.</summary>
    public Action<bool, byte[]>? FrameObserver { get; set; }

    /// <summary>
    /// One pass of work. Call it repeatedly. While Connecting it only starts the login or records a
    /// connect failure, and frames wait for the next call. After that it drains queued frames, and
    /// it stops early on failure or on a module-running message.
    /// </summary>
    public void Pump(ICollection<NwnMessage> received)
    {
        if (State == NwnSessionState.Failed) return;

        if (State == NwnSessionState.Connecting)
        {
            if (transport.IsOpen) Begin();
            else if (transport.CloseReason is { } reason) Fail(reason);
            return;
        }

        while (transport.TryReceive(out var frame))
        {
            FrameObserver?.Invoke(false, frame);
            // Empty frames carry no type byte, so they are skipped rather than recorded.
            if (frame.Length == 0) continue;

            switch (frame[0])
            {
                case ServerToClient:
                    HandleMessage(frame, received);
                    break;
                // Login-layer packets start with 'B' or 'G'; game messages start with 'P'.
                case (byte)'B' or (byte)'G':
                    HandlePacket(frame);
                    break;
                default:
                    DecodeErrors.Add(new NwnDecodeError(frame, $"unknown frame type {frame[0]}"));
                    break;
            }

            // A handler may have failed the session, and nothing after that point should be
            // processed.
            if (State == NwnSessionState.Failed) return;

            // Stop draining once the module is running; later frames wait for the next pump.
            if (received.Count > 0 && received.Last() is Messages.ServerStatusMessages.ServerStatusModuleRunning)
                return;
        }

        // Only after the inbox is drained, so frames that arrived before the close are still
        // handled.
        if (!transport.IsOpen && transport.CloseReason is { } closed)
            Fail(closed);
    }

    /// <summary>Sends a message once logged in — what a player does. A frame the server would refuse
    /// (MaxClientFrameBytes) is kept in <see cref="Unsent"/> and goes un-sent.</summary>
    public bool Send(NwnMessage message)
    {
        // This also guards the echo reply in HandleMessage, which only runs once Ready.
        if (State != NwnSessionState.Ready)
            throw new InvalidOperationException("not logged in");
        var w = new NwnWsWriter(context);
        message.Write(w);
        // Frame layout: direction byte, major, minor, then the written body. A 4061-byte body
        // gives a 4064-byte frame (0xFE0), which is sent; a 4062-byte body gives 4065 bytes, which
        // lands in Unsent.
        var payload = new List<byte> { ClientToServer, message.Major, message.Minor };
        payload.AddRange(w.ToArray());
        var frame = payload.ToArray();
        if (frame.Length > MaxClientFrameBytes)
        {
            Unsent.Add($"{message.GetType().Name}: {frame.Length} bytes, more than the server takes");
            return false;
        }
        SendFrame(frame);
        return true;
    }

    /// <summary>
    /// State does not change here; a later Pump fails the session once the transport reports itself
    /// closed with a reason.
    /// </summary>
    public void Close(string reason) => transport.Close(reason);

    /// <summary>Every frame we put on the wire goes through here, so a recording session sees
    /// everything — after the observer, so frame order matches the capture.</summary>
    private void SendFrame(byte[] frame)
    {
        FrameObserver?.Invoke(true, frame);
        transport.Send(frame);
    }

    /// <summary>
    /// Records the expected reply head before sending, so Advance acts only on that answer.
    /// </summary>
    private void SendPacket(NwnPacket packet, string awaiting)
    {
        _awaiting = awaiting;
        SendFrame(packet.ToBytes());
    }

    private void Begin()
    {
        State = NwnSessionState.LoggingIn;
        SendPacket(new GnhiPacket(1, 0), "GNHI");
    }

    /// <summary>
    /// Idempotent: the first reason is the one kept, and the transport is closed once.
    /// </summary>
    private void Fail(string reason)
    {
        if (State == NwnSessionState.Failed) return;
        State = NwnSessionState.Failed;
        Failure = reason;
        transport.Close(reason);
    }

    private void HandlePacket(byte[] frame)
    {
        NwnPacket packet;
        try { packet = NwnPacket.Parse(frame); }
        catch (NwnWireException e)
        {
            DecodeErrors.Add(new NwnDecodeError(frame, e.Message));
            // After login a malformed packet is only recorded; during login it ends the session.
            if (State == NwnSessionState.LoggingIn) Fail($"malformed login packet: {e.Message}");
            return;
        }

        // Keep-alive pings are echoed with the same port, message number and session id.
        if (packet is BnlmPacket ping)
        {
            // Answered in whatever state the login is in.
            SendFrame(new BnlrPacket(ping.Port, ping.MessageNo, ping.SessionId).ToBytes());
            return;
        }

        // Packets that arrive once the session is Ready, or that are not the awaited reply, are
        // ignored.
        if (State != NwnSessionState.LoggingIn) return;
        if (packet is null || packet.Head != _awaiting) return;

        Advance(packet);
    }

    /// <summary>
    /// Each case records the server's answer and sends the next request, naming the reply it now
    /// waits for.
    /// </summary>
    private void Advance(NwnPacket packet)
    {
        // The client's own version, reported to the server in BNXI and BNCS.
        var version = NwnVersion.Supported;
        switch (packet)
        {
            case GnhiPacket handshake:
                // Only protocol 1 with caps 0 is accepted.
                if (handshake.ProtocolVersion != 1 ||
                    handshake.Caps != 0)
                {
                    Fail($"the server's WSNetLayer protocol {handshake.ProtocolVersion} " +
                         $"(caps {handshake.Caps:X}) isn't supported");
                    return;
                }
                SendPacket(new BnesPacket(5121, 0), "BNER");
                break;

            case BnerPacket session:
                SessionInfo = session;
                SendPacket(new BnxiPacket(login.PlayerName, login.Key.PublicKey, "",
                    login.Language, login.ConnectionType, PlatformId(),
                    version.Build.ToString(), version.Patch.ToString(), version.Postfix.ToString(), ""), "BNXR");
                break;

            case BnxrPacket settings:
                Settings = settings;
                SendPacket(new BndsPacket(5121), "BNDR");
                break;

            case BndrPacket description:
                Description = description;
                SendPacket(new BncsPacket(
                    login.ConnectionType, version.Build, login.Language, _appId, login.PlayerName,
                    login.Key.PublicKey, "", PlatformId(), "", (int)version.Patch, "", (int)version.Postfix), "BNCR");
                break;

            case BncrPacket challenge: Answer(challenge); break;
            case BnvrPacket result: Finish(result); break;
        }
    }

    /// <summary>
    /// Status 'R' is a refusal. Status 'P' demands a game password answer; any other status leaves
    /// that answer empty. A DM answer is computed every time, even from an empty DM password. Each
    /// answer is Md5Hex of the password bytes followed by the challenge bytes. For example, a
    /// 3-byte password and an 8-byte challenge give an 11-byte buffer, with the password at 0–2 and
    /// the challenge at 3–10.
    /// </summary>
    private void Answer(BncrPacket challenge)
    {
        if (challenge.Status == 'R')
        {
            Rejection = challenge.Rejection;
            Fail($"the server refused the connection: {challenge.Rejection}");
            return;
        }

        var answer = Array.Empty<byte>();
        if (challenge.Status == 'P')
        {
            if (login.Password.Length == 0)
            {
                Rejection = NwnAuthResult.PasswordIncorrect;
                Fail("the server needs a password");
                return;
            }
            // Passwords are encoded as Windows-1252 before hashing.
            var pw = Windows1252.GetBytes(login.Password);
            var ch = challenge.GamePasswordChallenge;
            var buf = new byte[pw.Length + ch.Length];
            int i = 0; pw.CopyTo(buf, i); i += pw.Length; ch.CopyTo(buf, i); i += ch.Length;
            answer = NwnCdKey.Md5Hex(buf);
        }

        var dmPw = Windows1252.GetBytes(login.DmPassword);
        var dmCh = challenge.MasterPasswordChallenge;
        var dmBuf = new byte[dmPw.Length + dmCh.Length];
        int j = 0; dmPw.CopyTo(dmBuf, j); j += dmPw.Length; dmCh.CopyTo(dmBuf, j); j += dmCh.Length;
        byte[] dmResponse = NwnCdKey.Md5Hex(dmBuf);

        // Carries the CD key response, the DM answer and the game password answer.
        SendPacket(new BnvsPacket(login.Key.ChallengeResponse(challenge.CdKeyChallenge), dmResponse, answer), "BNVR");
    }

    private void Finish(BnvrPacket result)
    {
        if (!result.Accepted)
        {
            Rejection = result.Rejection;
            Fail($"the server refused the login: {result.Rejection}");
            return;
        }
        // The context receives the server version even when the check below fails the session.
        ServerVersion = new NwnVersion(result.Build, result.Patch, result.Postfix);
        context.ServerVersion = ServerVersion;
        // Build, patch and postfix must all be equal; any difference is refused.
        if (ServerVersion != NwnVersion.Supported)
        {
            Rejection = NwnAuthResult.ServerVersionMismatch;
            Fail($"the server runs NWN:EE {ServerVersion}; this client speaks {NwnVersion.Supported}");
            return;
        }
        State = NwnSessionState.Ready;
        // Cleared so no later packet can match and re-enter Advance.
        _awaiting = "";
    }

    private void HandleMessage(byte[] frame, ICollection<NwnMessage> received)
    {
        // Frames too short to hold a major and minor are recorded under the same reason.
        if (State != NwnSessionState.Ready || frame.Length < 3)
        {
            DecodeErrors.Add(new NwnDecodeError(frame, "message before login completed"));
            return;
        }

        // Bytes 1 and 2 are the major and minor ids that select the message type.
        var message = NwnMessageRegistry.Create(frame[1], frame[2], NwnDirection.ServerToClient);
        if (message is null)
        {
            DecodeErrors.Add(new NwnDecodeError(frame, $"unknown message {frame[1]:X2}.{frame[2]:X2}"));
            return;
        }

        // The body starts after the three header bytes.
        var reader = new NwnWsReader(frame.AsMemory(3), context);
        // Only these exception types are caught; any other one propagates out of Pump.
        try { message.Read(reader); }
        catch (Exception e) when (e is NwnWireException or InvalidCastException or FormatException or OverflowException)
        {
            DecodeErrors.Add(new NwnDecodeError(frame, $"{message.GetType().Name} at byte {reader.Position}: {e.Message}"));
            return;
        }
        // Trailing bytes are recorded, but the message is still delivered.
        if (!reader.AtEnd)
            DecodeErrors.Add(new NwnDecodeError(frame, $"{message.GetType().Name}: {reader.Length - reader.Position} bytes unread"));

        // The server expects this back.
        if (message is DeviceEchoRequest echo)
            Send(new DeviceEchoResponse { Data = echo.Data });

        // Echo requests are answered above before the message reaches the caller.
        received.Add(message);
    }

    /// <summary>The platform byte sent in BNXI and BNCS, chosen by operating system and
    /// architecture.</summary>
    private static byte PlatformId()
    {
        // Unrecognised operating systems or architectures fall back to 0.
        if (OperatingSystem.IsWindows())
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                is System.Runtime.InteropServices.Architecture.X64 ? (byte)2 : (byte)1;
        }

        if (OperatingSystem.IsLinux())
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
            {
                System.Runtime.InteropServices.Architecture.X64 => (byte)11,
                System.Runtime.InteropServices.Architecture.Arm64 => (byte)13, // PLATFORM_ID_LINUX_ARM64
                _ => (byte)0,
            };
        }

        if (OperatingSystem.IsMacOS())
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                is System.Runtime.InteropServices.Architecture.Arm64 ? (byte)22 : (byte)21;
        }

        return 0; // PLATFORM_ID_UNKNOWN
    }
}
