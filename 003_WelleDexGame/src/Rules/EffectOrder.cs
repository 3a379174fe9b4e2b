using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>The order in which deferred effects are applied: each group of effect types has a rank, lowest first, and a type no group lists ranks after all of them.</summary>
public static class EffectOrder {
    /// <summary>The effect-type groups in rank order, lowest first.</summary>
    private static readonly int[][] Groups = [
        [36], [1], [37], [32], [3],
        [23, 24, 25, 26, 27, 28, 29, 30, 35, 79, 80, 92],
        [40], [41], [7], [42], [43], [9], [44], [45], [11], [94], [98],
        [13], [15], [17], [18], [50], [51], [48], [49], [74],
        [20], [21], [52], [53], [31], [38], [39], [99], [33], [34], [56, 57], [46], [47], [73], [54], [55], [97], [90],
        [60],
        [62], [63, 81], [66], [68], [86],
        [65], [70], [64], [67], [58], [71], [72], [78], [75], [95], [91], [61], [88], [76], [77], [82], [83], [84], [85], [87], [89],
    ];

    /// <summary>
    /// Groups is declared above, so it is initialised before Build runs. Moving this field above
    /// Groups would make Build read null.
    /// </summary>
    private static readonly Dictionary<int, int> Ranks = Build();

    private static Dictionary<int, int> Build() {
        var d = new Dictionary<int, int>();
        // A type listed twice keeps the later group's rank.
        for (int g = 0; g < Groups.Length; g++) foreach (int type in Groups[g]) d[type] = g;
        return d;
    }

    /// <summary>The effect type's rank; an unlisted type ranks after every group.</summary>
    public static int Rank(int effectType) => Ranks.TryGetValue(effectType, out int r) ? r : Groups.Length;

    /// <summary>Where a deferred one joins a pending list: after the last entry whose rank is not above its own, so entries of one rank keep their registration order.</summary>
    public static int InsertAt(IReadOnlyList<Effect> list, int effectType) {
        int rank = Rank(effectType);
        int at = list.Count;
        while (at > 0 && Rank(list[at - 1].Type) > rank) at--;
        return at;
    }
}
