/*
 * Sums the ready and total counts of matching book entries into quickbar badge and usability
 * values.
 */
using System.Collections.Generic;

namespace WelleDex.Client.UI;

public readonly record struct QuickbarSpellCounts(int Ready, int Total, bool Loaded)
{
    public int Badge => !Loaded ? -1 : Ready;
    /// <summary>
    /// Counts as usable before loading, even with zero ready.
    /// </summary>
    public bool Usable => !Loaded || Ready > 0;
    public static QuickbarSpellCounts Read(IEnumerable<BookSpell> spells, bool loaded, int spell, int cls, int meta = 255)
    {
        int ready = 0, total = 0;
        // A negative cls matches any class, and meta 255 matches any Meta value.
        foreach(var s in spells)if(s.Spell==spell&&(cls<0||s.Class==cls)&&(meta==255||s.Meta==meta)){ready+=s.Ready;total+=s.Total;}
        return new(ready,total,loaded);
    }
}
