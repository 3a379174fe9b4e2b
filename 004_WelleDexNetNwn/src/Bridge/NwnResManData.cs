using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// In-process implementation of <see cref="INwnBridgeData"/>: walks NWN's 2da and
/// talk tables as the server sees them - base game, then the module's `.hak`
/// resources, then a custom `.tlk`.
/// </summary>
public sealed class NwnResManData(GamePaths paths) : INwnBridgeData
{
    /// <summary>
    /// Starts on the base game alone, with no haks and no custom tlk, until UseContent names the
    /// module's content.
    /// </summary>
    private ResMan _rm = ResMan.ForClient(paths, [], "");
    private TalkTable? _female = Female(paths, "");

    /// <summary>
    /// Talk-table text set at runtime, by strref.
    /// It is applied again when <see cref="UseContent"/> swaps the content.
    /// </summary>
    private readonly Dictionary<uint, string> _overrides = [];

    /// <summary>The haks the loaded order still needs (see <see cref="UseContent"/>).</summary>
    public IReadOnlyList<string> MissingHaks => _rm.MissingHaks;

    public ResMan Resources => _rm;

    public int TwoDARowCount(string table) => _rm.TwoDA(table).RowCount;
    /// <summary>The text of one cell.</summary>
    public string TwoDA(string table, int row, string column) => _rm.TwoDA(table).Get(row, column);

    /// <summary>The resource <c>resref.extension</c> reads as, or <c>null</c> if the order lacks it.</summary>
    public byte[]? Resource(string resref, string extension) =>
        _rm.Read(resref, ResType.FromExtension(extension));

    public string Text(uint strRef, byte gender)
    {
        // A strref rewritten at runtime answers with that text, before the
        // loaded order or its female twin are asked.
        if (_overrides.TryGetValue(strRef, out var overridden))
            return overridden;

        // A female speaker reads the female table; a row it leaves out
        // falls back to the male one.
        var female = gender == 1 ? _female?.Get(strRef) : null;
        // An empty female entry counts as missing, so the male text answers instead.
        return female is { Length: > 0 } ? female : _rm.Talk.Get(strRef);
    }

    public void SetText(uint strRef, string text)
    {
        // Empty text removes the override, so the strref answers from the loaded order again.
        if (text.Length > 0) _overrides[strRef] = text;
        else _overrides.Remove(strRef);
        // The talk table gets the override too, so reads that go through Resources see it and not
        // just Text.
        _rm.Talk.SetOverride(strRef, text);
    }

    public bool HasResource(string resref, ushort type) => _rm.Contains(resref, type);

    public void UseContent(IReadOnlyList<string> haks, string customTlk)
    {
        // A new instance rather than an update, so NwnRules sees a different Resources reference
        // and rebuilds its world.
        _rm = ResMan.ForClient(paths, haks, customTlk);
        // Runtime text overrides carry over to the new content.
        foreach (var (strRef, text) in _overrides)
            _rm.Talk.SetOverride(strRef, text);
        _female = Female(paths, customTlk);
    }

    /// <summary>
    /// The female talk table: the install's `dialogf.tlk` together with the custom
    /// tlk's own twin (`<c>&lt;tlk&gt;f.tlk</c>`), or <c>null</c> when neither exists.
    /// </summary>
    private static TalkTable? Female(GamePaths paths, string customTlk)
    {
        // dialogf.tlk sits beside the base tlk; with no directory the name resolves against the
        // current directory.
        var shared = Path.Combine(Path.GetDirectoryName(paths.BaseTlk) ?? "", "dialogf.tlk");
        // A custom tlk "x" has its female twin looked up as "xf".
        var module = string.IsNullOrEmpty(customTlk) ? null : paths.Tlk(customTlk + "f");
        if (!File.Exists(shared) && module is null) return null;
        return new TalkTable(
            File.Exists(shared) ? File.ReadAllBytes(shared) : null,
            module is not null ? File.ReadAllBytes(module) : null);
    }
}
