/*
 * Runs a real loopback connection between a NetServerHost on port 0, where the OS picks the port
 * and Port reports it, and a NetClientConnection. Pump drives both ends by polling the server and
 * running the caller's client step until a condition holds or the time runs out. One test passes a
 * Hello through the handshake; the other checks that a client with a different build is refused
 * with exactly the text Mismatch returns.
 */
using System.Diagnostics;
using WelleDex.Net;

namespace WelleDex.Tests.Net;

public class NetTransportTests
{
    /// <summary>Polls both ends until <paramref name="done"/> holds or five seconds pass.</summary>
    static void Pump(NetServerHost server, Func<bool> done, Action step)
    {
        // The stopwatch bounds the loop, so a handshake that never completes fails the asserts
        // instead of hanging the test run.
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(5))
        {
            server.Poll();
            step();
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void ClientAndServerShakeHandsAndPassAMessage()
    {
        using var server = new NetServerHost(0);
        NetConnection? accepted = null;
        // Connected gives the test the server-side connection, and the client's message is read
        // from it.
        server.Connected += c => accepted = c;
        using var client = new NetClientConnection("127.0.0.1", server.Port);
        client.Send(new HelloMessage { PlayerName = "Aribeth", PlayerKey = "key-1", DM = true, DMPassword = "dm" }.Write());

        byte[]? received = null;
        Pump(server, () => received != null, () =>
        {
            // The client must also receive, so that it handles the handshake replies and Joined
            // becomes true.
            client.TryReceive(out _);
            if (accepted != null && accepted.TryReceive(out var m)) received = m;
        });

        Assert.True(client.Joined, client.FailureReason);
        Assert.NotNull(received);
        var reader = new MessageReader(received);
        Assert.Equal(MessageType.Hello, reader.Type);
        var hello = HelloMessage.Read(reader);
        Assert.Equal(("Aribeth", "key-1", true, "dm"), (hello.PlayerName, hello.PlayerKey, hello.DM, hello.DMPassword));
    }

    [Fact]
    public void ADifferentBuildIsRefusedWithTheMismatchText()
    {
        using var server = new NetServerHost(0);
        // A build string of 64 'a' characters replaces the current build, so the server refuses
        // the handshake.
        var other = NetworkVersion.Current with { Build = new string('a', 64) };
        using var client = new NetClientConnection("127.0.0.1", server.Port, other);

        Pump(server, () => client.FailureReason != null, () => client.TryReceive(out _));

        Assert.False(client.Joined);
        // The failure text must equal what Mismatch produces for the client's version against the
        // server's version.
        Assert.Equal(other.Mismatch(NetworkVersion.Current), client.FailureReason);
        Assert.StartsWith("Engine build mismatch.", client.FailureReason);
    }
}
