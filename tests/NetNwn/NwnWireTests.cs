/*
 * Tests the NWN wire layer. Messages are written with NwnWsWriter and decoded through
 * NwnMessageRegistry and NwnWsReader. Login packets must parse back equal to what was sent. Each
 * malformed frame must raise NwnWireException rather than return a partial result. Decode also
 * requires the reader to stop exactly at the end of the body, so any leftover byte fails the test.
 */
using WelleDex.Net.Nwn.Messages;
using WelleDex.Net.Nwn.Session;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Messages.CameraMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.ResmanMessages;

namespace WelleDex.Tests.NetNwn;

public class NwnWireTests
{
    /// <summary>
    /// Both delegates return constants, 0 and "", which is all that the messages here need from a
    /// session context.
    /// </summary>
    static readonly NwnSessionContext Context = new(_ => 0, (_, _, _) => "");

    /// <summary>
    /// This returns only the message body, without the 'P', major and minor bytes that a frame puts
    /// in front.
    /// </summary>
    static byte[] Body(NwnMessage message)
    {
        var w = new NwnWsWriter(Context);
        message.Write(w);
        return w.ToArray();
    }

    /// <summary>Decoded as the session decodes a server frame: the registry picks the class by
    /// major and minor, the reader fills it, and nothing may be left over.</summary>
    static T Decode<T>(byte major, byte minor, byte[] body) where T : NwnMessage
    {
        var message = NwnMessageRegistry.Create(major, minor, NwnDirection.ServerToClient);
        var r = new NwnWsReader(body, Context);
        // The null-forgiving operator assumes the registry knows this major and minor pair for
        // server-to-client messages.
        message!.Read(r);
        Assert.True(r.AtEnd);
        return Assert.IsType<T>(message);
    }

    [Theory]
    [InlineData((byte)0x0)]
    [InlineData((byte)0x5)]
    [InlineData((byte)0xF)]
    public void AMessageKeepsItsFieldsAndOnlyTheFlaggedOnesTravel(byte flags)
    {
        // Flags 0 sends no optional field, 5 sends Angle and Pitch, and 15 sends all four.
        var sent = new CameraChangeLocation { Flags = flags, Angle = 1.5f, Distance = 7f, Pitch = 0.25f, SmoothTranslation = 1 };

        var got = Decode<CameraChangeLocation>(0x10, 0x01, Body(sent));

        Assert.Equal(flags, got.Flags);
        // Each bit of Flags selects one optional field. For example, flags 5 (binary 0101) carries
        // Angle and Pitch, so Distance and SmoothTranslation read back as null.
        Assert.Equal((flags & 1) != 0 ? 1.5f : null, got.Angle);
        Assert.Equal((flags & 2) != 0 ? 7f : null, got.Distance);
        Assert.Equal((flags & 4) != 0 ? 0.25f : null, got.Pitch);
        Assert.Equal((flags & 8) != 0 ? 1 : null, got.SmoothTranslation);
    }

    [Fact]
    public void AFeedbackNoticeKeepsItsIdAndPayload()
    {
        var item = new ItemData { BaseItemId = 16, Name = new NwnTagged(1, NwnLocString.FromStrRef(1234, 1)) };
        // The tag 40 on the payload is what selects FeedbackItemReceived as the type of the value.
        var sent = new ClientSideMessageFeedback { Payload = new NwnTagged(40, new FeedbackItemReceived { Item = item }) };

        var got = Decode<ClientSideMessageFeedback>(0x12, 0x0B, Body(sent));

        Assert.Equal(40, got.Payload.Tag);
        var received = Assert.IsType<FeedbackItemReceived>(got.Payload.Value);
        Assert.Equal(16u, received.Item.BaseItemId);
        Assert.Equal(NwnLocString.FromStrRef(1234, 1), received.Item.Name!.Value);
    }

    [Fact]
    public void AStoredResourceKeepsItsData()
    {
        var stored = new ResmanSaveResources.Resource
        {
            Name = "notes", Restype = 10, Operation = ResourceOp.Store,
            StoreValue = new ResmanSaveResources.Resource.Store { Data = [1, 2, 3] },
        };

        var got = Decode<ResmanSaveResources>(52, 5, Body(new ResmanSaveResources { Resources = [stored] }));

        // StoreValue is nullable, so the null-conditional operator lets a missing store section
        // fail the equality check instead of throwing.
        Assert.Equal([1, 2, 3], Assert.Single(got.Resources).StoreValue?.Data);
    }

    /// <summary>
    /// A refused BNVR is included so that the failure fields are also checked on the way back.
    /// </summary>
    public static TheoryData<NwnPacket> LoginPackets => new()
    {
        new GnhiPacket(1, 0),
        new BnesPacket(5121, 0),
        new BnerPacket(5121, 0, "Session"),
        new BndrPacket("Server", "A module", "8193"),
        new BnvrPacket(true, NwnAuthResult.Ok, 42, 8193, 37, 17),
        new BnvrPacket(false, NwnAuthResult.ServerFull, 0, 0, 0, 0),
    };

    [Theory]
    [MemberData(nameof(LoginPackets))]
    public void ALoginPacketParsesBackToItself(NwnPacket packet) =>
        Assert.Equal(packet, NwnPacket.Parse(packet.ToBytes()));

    /// <summary>
    /// Parse returns null for a head it does not recognise, while a recognised head with a bad body
    /// throws.
    /// </summary>
    [Fact]
    public void AnUnknownHeadIsNoPacket() => Assert.Null(NwnPacket.Parse("XXXX"u8.ToArray()));

    public static TheoryData<string, Action> Malformed => new()
    {
        { "frame shorter than a head", () => NwnPacket.Parse("BN"u8.ToArray()) },
        { "truncated body", () => NwnPacket.Parse(new BndrPacket("Server", "Module", "8193").ToBytes()[..^3]) },
        { "server info of another version", () => NwnPacket.Parse([.. "BNXR"u8, 0, 0, 0xFC]) },
        { "wrong field type", () => Decode<CameraChangeLocation>(0x10, 0x01, [(byte)NwnWireType.Word, 0, 0]) },
        { "flagged field missing", () => Decode<CameraChangeLocation>(0x10, 0x01, Body(new CameraChangeLocation { Flags = 1 })[..^4]) },
        { "unknown feedback id", () => Decode<ClientSideMessageFeedback>(0x12, 0x0B, [(byte)NwnWireType.Word, 0xFF, 0xFF]) },
    };

    [Theory]
    [MemberData(nameof(Malformed))]
    public void AMalformedFrameRaisesAWireError(string _, Action decode) => Assert.Throws<NwnWireException>(decode);
}
