using System;
using System.Collections.Concurrent;
using WelleDex.Aurora.Models;
using WelleDex.Aurora.Resources;
using WelleDex.Aurora.Textures;
using WelleDex.Client.Audio;
using WelleDex.Client.Rendering;
using WelleDex.Client.Rendering.Shaders;
using WelleDex.Content;

namespace WelleDex.Client.Views;

/// <summary>The client's whole catalogue of NWN data: file-system resources,
/// models, textures, sellarenls and auras, built once over the active module.</summary>
public sealed class ClientContent
{
    /// <summary>Issues already reported, so a mis-resolving import prints once.</summary>
    readonly ConcurrentDictionary<string, byte> _warned =
        new(StringComparer.OrdinalIgnoreCase);

    public ResMan Resources { get; }
    public ModelCache Models { get; }
    public TextureFactory Textures { get; }
    public SellarenlFactory Sellarenls { get; }
    public PltTinter Tinter { get; }
    public AudioLoader Audio { get; }

    /// <summary>
    /// Order matters: Textures must exist before Sellarenls and Tinter use it, and Tinter must exist
    /// before its WithAlpha is wired into the shaders.
    /// </summary>
    public ClientContent(ResMan rm)
    {
        Resources = rm;
        // Model read failures go through WarnOnce, so a model that fails on every request is
        // reported only once.
        Models = new ModelCache(rm) { Problem = (resref, why) =>
            WarnOnce($"model {resref} could not be read ({why})") };
        Textures = new TextureFactory(new TextureCache(rm));
        Sellarenls = new SellarenlFactory(Textures);
        Sellarenls.Models = Models.Get;
        Sellarenls.Shaders = new ModuleShaders(rm, Textures);
        Tinter = new PltTinter(Textures);
        // The legacy path only recolors instances that already carry a
        // sellarenl of their own, so transparent PLTs there must tint one on.
        Sellarenls.Shaders.PaletteAlpha = Tinter.WithAlpha;
        Audio = new AudioLoader(rm);
    }

    public void WarnOnce(string message)
    {
        // TryAdd succeeds only on a message's first arrival, compared case-insensitively, so even
        // concurrent callers print it once.
        if (_warned.TryAdd(message, 0)) Godot.GD.PushWarning("[content] " + message);
    }
}
