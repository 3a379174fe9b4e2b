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

    /// <summary>What the scripts call beyond the stand-in's declarations, declared after them so their numbers stay.</summary>
    const string Declarations = """

        vector GetPosition(object oTarget);
        vector Vector(float x = 0.0f, float y = 0.0f, float z = 0.0f);
        location Location(object oArea, vector vPosition, float fOrientation);
        object CreateObject(int nObjectType, string sTemplate, location lLocation, int bUseAppearAnimation = 0, string sNewTag = "");
        void SetName(object oObject, string sNewName = "");
        void ApplyEffectAtLocation(int nDurationType, effect eEffect, location lLocation, float fDuration = 0.0f);
        effect EffectVisualEffect(int nVisualEffectId);
        effect EffectBeam(int nBeamVisualEffect, object oEffector, int nBodyPart);
        void SetWeather(object oTarget, int nWeatherType);
        void SetFogAmount(int nFogType, int nFogAmount, object oArea);
        void SetFogColor(int nFogType, int nFogColor, object oArea, float fFadeTime);
        void SetTileMainLightColor(location lTileLocation, int nMainLight1Color, int nMainLight2Color);
        void SetTileSourceLightColor(location lTileLocation, int nSourceLight1Color, int nSourceLight2Color);
        void RecomputeStaticLighting(object oArea);
        float SetObjectVisualTransform(object oObject, int nTransform, float fValue, int nLerpType, float fLerpDuration);
        void ClearObjectVisualTransform(object oObject);
        void SetObjectHiliteColor(object oObject, int nColor);
        void SetTextureOverride(string sOldTexName, string sNewTexName, object oPC);
        void ReplaceObjectAnimation(object oObject, string sOld, string sNew);
        object CreateTrapAtLocation(int nTrapType, location lLocation, float fSize, string sTag, int nFaction);
        void SetAreaGrassOverride(object oArea, int nMaterialId, string sTexture, float fDensity, float fHeight, vector vAmbientColor, vector vDiffuseColor);
        void SetSkyBox(int nSkyBox, object oArea);
        void SetTime(int nHour, int nMinute, int nSecond, int nMillisecond);
        void MusicBackgroundChangeDay(object oArea, int nTrack);
        void MusicBackgroundChangeNight(object oArea, int nTrack);
        void MusicBackgroundPlay(object oArea);
        void AmbientSoundChangeDay(object oArea, int nTrack);
        void AmbientSoundChangeNight(object oArea, int nTrack);
        void AmbientSoundPlay(object oArea);
        void PlaySound(string sSoundName);
        void LockCameraPitch(object oPlayer, int bLocked);
        void LockCameraDistance(object oPlayer, int bLocked);
        void LockCameraDirection(object oPlayer, int bLocked);
        """;

    [Fact]
    public void TheToursScriptsCompileAndRunInTheLocalGame()
    {
        var config = LocalConfig.Load(StandIn.Write(_root));
        var paths = new GamePaths(config.GameRoot, config.UserRoot, config.Language);
        // The local game reads the user's development folder first: the declarations, the rat as the cow and a trap table.
        var development = Directory.CreateDirectory(Path.Combine(config.UserRoot, "development")).FullName;
        File.WriteAllText(Path.Combine(development, "nwscript.nss"), File.ReadAllText(Path.Combine(config.GameRoot, "ovr", "nwscript.nss")) + Declarations);
        using (var module = ResMan.ForModule(paths, paths.FindModule(StandIn.Module)))
            File.WriteAllBytes(Path.Combine(development, "nw_cow.utc"), module.Read("rat", ResType.Utc)!);
        File.WriteAllText(Path.Combine(development, "traps.2da"), "2DA V2.0\n\n   Label TrapScript TrapName\n0  ****  ****  ****\n1  Spike sc_nowork ****\n");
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
