using WelleDex.Aurora.Resources;
using WelleDex.Client;
using WelleDex.Content;
using WelleDex.Net;
using WelleDex.Stubs;

namespace WelleDex.Tests.Client;

/// <summary>The scripts the <c>--capture-nui</c> and <c>--capture-fx</c> tours run with <c>/script</c>, from the
/// repository's tests/scripts joined to the local game's resources as <c>Main.StartGame</c> joins them.</summary>
public sealed class CaptureScriptTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("welledex-capture").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheToursScriptsCompileAndRunInTheLocalGame()
    {
        var config = LocalConfig.Load(StandIn.Write(_root));
        var paths = new GamePaths(config.GameRoot, config.UserRoot, config.Language);
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "WelleDex.slnx"))) repo = repo.Parent!;

        var log = new List<string>();
        var server = Main.LocalServer(new Dictionary<string, string> { ["character"] = "tam" }, paths, StandIn.Module, log.Add);
        server.World.Resources.Add(new DirectorySource(Path.Combine(repo.FullName, "tests", "scripts")));
        var (client, host) = LoopbackConnection.CreatePair();
        server.Accept(host);
        client.Send(new HelloMessage { PlayerName = "Tam", PlayerKey = "key-1" }.Write());
        var notices = new List<string>();
        void Run(string line)
        {
            notices.Clear();
            if (line.Length > 0) client.Send(new ChatSendMessage { Text = line }.Write());
            for (int i = 0; i < 30; i++)
            {
                server.Tick(1f / 30);
                while (client.TryReceive(out var m))
                    if (new MessageReader(m) is { Type: MessageType.Notify } reader) notices.Add(NotifyMessage.Read(reader).Kind);
            }
        }
        Run("");
        // Each script and a notice that shows it did its part, in the tours' order; midnight shows on the clock.
        foreach (var (script, notice) in new[] { ("nui_form", "nui-open"), ("fx_spawn", "vfx"), ("fx_rain", "weather"),
                     ("fx_snow", "weather"), ("fx_clear", "weather"), ("fx_fog", "area-fog"), ("fx_tile", "tile-light"),
                     ("fx_vt", "visual-transform"), ("fx_vtclear", "visual-transform-clear"), ("fx_beam", "beam"),
                     ("fx_hilite", "hilite-color"), ("fx_texture", "texture-override"), ("fx_textureoff", "texture-override"),
                     ("fx_anim", "object-animation"), ("fx_trap", "trap-detected"), ("fx_grass", "area-grass"),
                     ("fx_sky", "area-skybox"), ("fx_night", null), ("fx_light", "tile-light"), ("fx_audio", "area-audio"),
                     ("fx_lock", "camera-lock") })
        {
            Run("/script " + script);
            if (notice != null) Assert.True(notices.Contains(notice), $"{script}: {string.Join("; ", log)}");
        }
        Assert.Equal(0, server.World.Clock.Hour);
        Assert.DoesNotContain(log, line => line.Contains("error"));
    }
}
