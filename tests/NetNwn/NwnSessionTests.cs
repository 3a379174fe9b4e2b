/*
 * Tests NwnSession's login against StandInServer, an INwnTransport that parses each frame the
 * client sends and queues whatever reply Leads gives. Pump moves the session through GNHI, BNES,
 * BNXI, BNDS, BNCS and BNVS to Ready. After that, frames that start with 'P' are decoded into
 * messages and added to the caller's list. The second test sends a truncated BNER and checks that
 * the session fails and closes the transport.
 */
using WelleDex.Net.Nwn.Session;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Messages.CameraMessages;

namespace WelleDex.Tests.NetNwn;

public class NwnSessionTests
{
    /// <summary>A server in the transport: it answers each login packet with the next step's
    /// reply, the way a game server leads a client in.</summary>
    sealed class StandInServer(Func<NwnPacket, NwnPacket?> answer) : INwnTransport
    {
        /// <summary>
        /// Frames waiting for the client. Tests also put raw frames here directly to act as
        /// unprompted server traffic.
        /// </summary>
        public readonly Queue<byte[]> ToClient = new();
        public readonly List<NwnPacket> Received = [];
        public bool IsOpen { get; private set; } = true;
        public string? CloseReason { get; private set; }

        public void Send(byte[] frame)
        {
            // The null-forgiving operator assumes every frame the session sends parses as a known
            // login packet.
            var packet = NwnPacket.Parse(frame)!;
            Received.Add(packet);
            // When the answer function returns null, nothing is queued, and the session waits.
            if (answer(packet) is { } reply) ToClient.Enqueue(reply.ToBytes());
        }

        public bool TryReceive(out byte[] frame) => ToClient.TryDequeue(out frame!);
        public void Close(string reason) => (IsOpen, CloseReason) = (false, reason);
        public void Dispose() { }
    }

    /// <summary>
    /// Maps each client login request to the server reply its next step expects. Any other packet
    /// gets no reply.
    /// </summary>
    static NwnPacket? Leads(NwnPacket packet) => packet switch
    {
        GnhiPacket => new GnhiPacket(1, 0),
        BnesPacket => new BnerPacket(5121, 0, "Session"),
        BnxiPacket => new BnxrPacket { ModuleName = "Module" },
        BndsPacket => new BndrPacket("Server", "A module", "8193"),
        BncsPacket => new BncrPacket(BncrPacket.Accepted, default, [], [1, 2, 3, 4], [5, 6, 7, 8]),
        BnvsPacket => new BnvrPacket(true, NwnAuthResult.Ok, 1, 8193, 37, 17),
        _ => null,
    };

    static NwnSession Session(StandInServer server) =>
        new(server, new NwnLogin("Player", new NwnCdKey("PUBLICKEY", "PRIVATEKEY")), new(_ => 0, (_, _, _) => ""));

    [Fact]
    public void LoginRunsToReadyAndServerMessagesArrive()
    {
        var server = new StandInServer(Leads);
        var session = Session(server);
        var received = new List<NwnMessage>();

        session.Pump(received);
        session.Pump(received);

        Assert.Equal(NwnSessionState.Ready, session.State);
        Assert.Equal(["GNHI", "BNES", "BNXI", "BNDS", "BNCS", "BNVS"], server.Received.Select(p => p.Head));
        Assert.Equal("Session", session.SessionInfo!.SessionName);
        Assert.Equal("Module", session.Settings!.ModuleName);
        // The CD-key answer to the challenge is a 32-digit hex digest.
        Assert.Equal(32, ((BnvsPacket)server.Received[^1]).CdKeyResponse.Length);

        var w = new NwnWsWriter(session.Context);
        new CameraChangeLocation { Flags = 2, Distance = 9f }.Write(w);
        // A server message frame is 'P', then the major id, then the minor id, then the body
        // written with the session's own context.
        server.ToClient.Enqueue([(byte)'P', CameraChangeLocation.MajorId, CameraChangeLocation.MinorId, .. w.ToArray()]);
        session.Pump(received);

        Assert.Empty(session.DecodeErrors);
        Assert.Equal(9f, Assert.IsType<CameraChangeLocation>(Assert.Single(received)).Distance);
    }

    [Fact]
    public void AMalformedLoginPacketFailsTheSession()
    {
        // This server answers only GNHI, so the login stops at BNES and waits for a reply that
        // never comes.
        var server = new StandInServer(p => p is GnhiPacket ? new GnhiPacket(1, 0) : null);
        var session = Session(server);
        session.Pump([]);
        session.Pump([]);
        // "BNER" followed by a single byte is far too short for a session reply, so parsing it
        // fails.
        server.ToClient.Enqueue([.. "BNER"u8, 0x01]);

        session.Pump([]);

        Assert.Equal(NwnSessionState.Failed, session.State);
        Assert.StartsWith("malformed login packet", session.Failure);
        Assert.False(server.IsOpen);
    }
}
