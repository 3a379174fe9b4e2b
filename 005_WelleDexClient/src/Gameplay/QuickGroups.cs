using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Numbered quick groups of object ids, as in any RTS: store the selection in
/// a group and recall it later.
///
/// This is the selection model itself, kept free of Godot -- its only input is
/// which of the stored ids still exist, and its outputs are the storage and
/// retrieval calls any picker can drive and tests can exercise.
/// </summary>
public sealed class QuickGroups
{
    private readonly List<uint>[] _groups;

    /// <param name="count">How many groups.</param>
    public QuickGroups(int count = 4)
    {
        // Every group starts as its own empty list. A count of 0 makes every call a no-op or an
        // empty result.
        _groups = new List<uint>[count];
        for (int i = 0; i < count; i++) _groups[i] = new List<uint>();
    }

    /// <summary>How many groups this holds.</summary>
    public int Count => _groups.Length;

    /// <summary>Overwrite one group with the given ids, dropping 0 and
    /// duplicates.</summary>
    public void Set(int group, IEnumerable<uint> ids)
    {
        if (group < 0 || group >= _groups.Length) return;
        // This replaces the group rather than merging into it. Distinct keeps first-seen order,
        // and ToList copies the ids, so the caller's sequence is not kept.
        _groups[group] = ids.Where(id => id != 0).Distinct().ToList();
    }

    /// <summary>The ids a group holds, including ones that may have gone
    /// since; <see cref="Pick"/> is what prunes.</summary>
    public IReadOnlyList<uint> Get(int group)
        => group >= 0 && group < _groups.Length ? _groups[group] : Array.Empty<uint>();

    /// <summary>Prune a group against <paramref name="exists"/> and hand back
    /// what is left: a barrel smashed or a creature killed since the group
    /// was made should not still be selectable.</summary>
    public IReadOnlyList<uint> Pick(int group, Func<uint, bool> exists)
    {
        if (group < 0 || group >= _groups.Length) return Array.Empty<uint>();
        // Pruning is permanent: an id that fails `exists` once stays gone, even if it exists again
        // later.
        _groups[group].RemoveAll(id => !exists(id));
        // This hands back the stored list itself. A later Pick on this group prunes it in place,
        // while Set swaps in a new list.
        return _groups[group];
    }

    /// <summary>Forget every group, as leaving a module does.</summary>
    public void Clear()
    {
        // The lists are emptied in place, and the number of groups does not change.
        foreach (var g in _groups)
            g.Clear();
    }
}
