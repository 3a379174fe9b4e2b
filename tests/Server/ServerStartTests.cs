/*
 * Writes a fresh set of game files into a temporary directory, loads its config and checks module
 * lookup. The dedicated server's options with no switches pick the archive under the user root's
 * modules folder. FindModule accepts a bare name or a full path, and throws FileNotFoundException
 * for an unknown name or an empty string.
 */
using WelleDex.Aurora.Resources;
using WelleDex.Content;
using WelleDex.Server;
using WelleDex.Stubs;

namespace WelleDex.Tests.Server;

public sealed class ServerStartTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own directory, and
    /// Dispose removes it recursively.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("welledex-start").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheModuleSwitchFindsAModuleByNameOrPathAndRefusesAnUnknownOne()
    {
        var config = LocalConfig.Load(StandIn.Write(_root));
        var paths = new GamePaths(config.GameRoot, config.UserRoot);
        string archive = Path.Combine(config.UserRoot, "modules", "standin.mod");

        Assert.Equal(archive, DedicatedServer.Options(DedicatedServer.Switches([]), config).ModulePath);
        Assert.Equal(archive, paths.FindModule("standin"));
        Assert.Equal(archive, paths.FindModule(archive));
        Assert.Throws<FileNotFoundException>(() => paths.FindModule("elsewhere"));
        Assert.Throws<FileNotFoundException>(() => paths.FindModule(""));
    }
}
