/*
 * Round-trip tests for the engine's own message codec. Write produces the bytes, MessageReader
 * reads the type header, and the matching static Read rebuilds the fields from the rest. The tests
 * also check that a Hello with its trailing fields cut off reads with defaults, and that a count
 * larger than the message throws.
 */
using System.Numerics;
using WelleDex.Net;

namespace WelleDex.Tests.Net;

public class MessageCodecTests
{
    [Fact]
    public void SpawnAndLoadAreaKeepTheirFieldsThroughTheCodec()
    {
        var spawn = new SpawnMessage
        {
            ObjectId = 7, Kind = ObjectKind.Item, Tag = "SWORD", Name = "Longsword", Position = new Vector3(1, 2, 3),
            Facing = 1.5f, Flags = ObjectFlags.Useable | ObjectFlags.Dead, WalkSpeed = 2, RunSpeed = 4, Portrait = "po_x",
            Appearance = new Appearance { Type = 6, BodyParts = [1, 2, 3], Colors = [4, 5], Scale = 1.25f },
        };
        // The reader takes the type off first, so SpawnMessage.Read sees only the body.
        var reader = new MessageReader(spawn.Write());
        Assert.Equal(MessageType.Spawn, reader.Type);
        var back = SpawnMessage.Read(reader);
        Assert.Equal((7u, ObjectKind.Item, "SWORD", new Vector3(1, 2, 3), spawn.Flags, 4f, "po_x"),
            (back.ObjectId, back.Kind, back.Tag, back.Position, back.Flags, back.RunSpeed, back.Portrait));
        Assert.Equal(new ushort[] { 1, 2, 3 }, back.Appearance.BodyParts);
        Assert.Equal(1.25f, back.Appearance.Scale);
        // Remaining must be 0, which shows that Read used up every byte that Write produced.
        Assert.Equal(0, reader.Remaining);

        var area = new LoadAreaMessage
        {
            AreaId = 3, ResRef = "start", Width = 2, Height = 1, LoadToken = 99, ShadowOpacity = 10,
            Tiles = [new TileInfo { Id = 5, Height = -1 }, new TileInfo { Id = 6, Orientation = 2 }],
        };
        var read = LoadAreaMessage.Read(new MessageReader(area.Write()));
        // Height -1 checks that a signed tile value survives the round trip, and Orientation is
        // checked on the second tile.
        Assert.Equal(("start", 99u, (byte)10, -1, 2), (read.ResRef, read.LoadToken, read.ShadowOpacity, (int)read.Tiles[0].Height, (int)read.Tiles[1].Orientation));
    }

    [Fact]
    public void OlderHelloWithoutTheTailReadsWithDefaults()
    {
        // Only the first two strings are written, the way a Hello without the newer fields would
        // arrive. Read must fill PlayerKey, DM and Password with their defaults.
        var bytes = new MessageWriter(MessageType.Hello).Str("Name").Str("char").ToArray();
        var hello = HelloMessage.Read(new MessageReader(bytes));
        Assert.Equal(("Name", "char", "", false, ""), (hello.PlayerName, hello.CharacterResRef, hello.PlayerKey, hello.DM, hello.Password));
    }

    [Fact]
    public void ACountLargerThanTheMessageIsRefused()
    {
        // This is a length prefix of 1.5 billion with no elements after it. U16s must throw
        // InvalidDataException rather than try to read or allocate that many entries.
        var bytes = new MessageWriter(MessageType.ContentChunk).I32(1_500_000_000).ToArray();
        var reader = new MessageReader(bytes);
        Assert.Throws<InvalidDataException>(() => reader.U16s());
    }
}
