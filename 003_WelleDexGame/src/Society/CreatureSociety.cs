using WelleDex.Game.Objects;

namespace WelleDex.Game.Society;

/// <summary>Per-creature social state: perception, listening, associates and the faction to
/// restore on release.</summary>
public sealed class CreatureSociety
{
    /// <summary>The first perception pass has run.</summary>
    public bool PerceivedOnce;
    /// <summary>The creatures currently seen.</summary>
    public readonly HashSet<uint> Seen = new();
    /// <summary>
    /// Ids of creatures currently heard. As a set, each id appears once.
    /// </summary>
    public readonly HashSet<uint> Heard = new();
    public readonly List<uint> Listed = new();
    public bool Listening;
    public readonly List<ListenPattern> ListenPatterns = new();
    /// <summary>
    /// Ids of this creature's associates. It can hold stale ids until
    /// AssociateService.AllAssociates prunes them, and its order is the order Get counts in.
    /// </summary>
    public readonly List<uint> Associates = new();
    /// <summary>Issued associate commands are delivered as dialogue events.</summary>
    public bool AssociatePatterns;
    /// <summary>The command last issued on this associate.</summary>
    public int LastAssociateCommand;
    /// <summary>The faction restored when the creature leaves its master.</summary>
    public int? OriginalFaction;

    /// <summary>Engine time of the next perception pass; -1 until scheduled.</summary>
    public double NextPerception = -1d;
    /// <summary>Engine time of a deferred first perception pass; -1 when none.</summary>
    public double PerceptionFrom = -1d;
    /// <summary>The players the last pass swept for: a changed player set re-certifies.</summary>
    public uint PlayersAtPass = GameObject.InvalidId;
    public uint PerceptionArea = GameObject.InvalidId;
    /// <summary>Creatures electing the full recheck next pass.</summary>
    public readonly HashSet<uint> MustRecheck = new();
    /// <summary>Cached perception ranges; NaN until read.</summary>
    public float SightRange = float.NaN, HearingRange = float.NaN;
    /// <summary>The perception range row the cached ranges came from; -1 when none.</summary>
    public int RangesRow = -1;
    /// <summary>
    /// GameObject.InvalidId until a hostile actor is recorded.
    /// </summary>
    public uint LastHostileActor = GameObject.InvalidId;
}

public sealed record ListenPattern(int Number, string Pattern);
