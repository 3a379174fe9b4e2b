using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Distribution;
using WelleDex.Game.Persistence;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

/// <summary>A server that serves content, and a client that downloads what it lacks as the client does: the
/// files the welcome names, planned and checked by hash with <see cref="ContentSync"/>.</summary>
public class ContentDistributionTests
{
    /// <summary>Asks for every file the plan lacks and takes chunks until all are in and verified.</summary>
    static void Download(Player player, ContentSync sync)
    {
        foreach (var file in sync.Missing) player.Send(new ContentRequestMessage { Sha1 = file.Sha1 }.Write());
        while (!sync.Done)
        {
            sync.Accept(player.Next(MessageType.ContentChunk, ContentChunkMessage.Read));
            Assert.Null(sync.Error);
        }
    }

    [Fact]
    public void AJoiningClientGetsTheModulesClientPackageAndTalkTableCheckedByHash()
    {
        using var server = new StandInServer("--serve-content");
        using var player = server.Join("Tamsin");
        var welcome = player.Next(MessageType.Welcome, WelcomeMessage.Read);
        Assert.Equal("standin", welcome.CustomTlk);
        Assert.Equal([ContentKind.Tlk, ContentKind.ModuleResources], welcome.Files.Select(f => f.Kind));

        string client = Path.Combine(server.Root, "client");
        using var sync = new ContentSync([], [Path.Combine(client, "tlk")], Path.Combine(client, "content"));
        sync.Plan(welcome.Files);
        Assert.Equal(2, sync.Missing.Count);
        Download(player, sync);

        // The client's resources over what came down: the module's talk table and its own tables.
        var resources = ResMan.ForClient(new GamePaths(Path.Combine(client, "game"), client), welcome.Haks, welcome.CustomTlk,
            sync.Resolved, welcome.Files.Where(f => f.Kind == ContentKind.ModuleResources).Select(f => f.Name));
        Assert.Equal("Welcome to the stand-in.", resources.Talk.Get(TalkTable.CustomFlag));
        Assert.Equal("ls_square", resources.TwoDA("loadscreens").Get(2, "BMPResRef"));
        // What came down is found by hash next time.
        sync.Plan(welcome.Files);
        Assert.True(sync.Done);
    }

    [Fact]
    public void AServerThatDoesNotServeContentOffersNothingAndAnUnknownHashGetsNoChunk()
    {
        using (var server = new StandInServer())
        using (var player = server.Join("Tamsin"))
            Assert.Empty(player.Next(MessageType.Welcome, WelcomeMessage.Read).Files);

        using (var server = new StandInServer("--serve-content"))
        using (var player = server.Join("Tamsin"))
        {
            player.Next(MessageType.Welcome, WelcomeMessage.Read);
            player.Send(new ContentRequestMessage { Sha1 = new string('0', 40) }.Write());
            Assert.Null(player.TryNext(MessageType.ContentChunk, ContentChunkMessage.Read, seconds: 0.5));
        }
    }

    [Fact]
    public void TheClientPackageIsPackedOnceAndKeptByItsHash()
    {
        string? file = null;
        DateTime written = default;
        ContentServer? again = null;
        using var server = new StandInServer("--serve-content", game =>
        {
            var package = game.Content.Files.Single(f => f.Kind == ContentKind.ModuleResources);
            file = Path.Combine(game.World.System<PersistenceSystem>().UserRoot, "cache", "content", package.Sha1 + ".erf");
            written = File.GetLastWriteTimeUtc(file);
            again = new ContentServer(game.World);
        });

        Assert.Equal(Path.GetFileNameWithoutExtension(file), again!.Files.Single(f => f.Kind == ContentKind.ModuleResources).Sha1);
        Assert.Equal(written, File.GetLastWriteTimeUtc(file!));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }
}
