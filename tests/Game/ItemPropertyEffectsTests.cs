/*
 * Checks that ItemPropertyEffects counts suppressions of a property: after two Suppress calls one
 * Restore still leaves Active false, and only the second Restore makes it true again.
 */
using WelleDex.Game.Inventory;
using WelleDex.Game.Scripting;

namespace WelleDex.Tests.Game;

/// <summary>Item properties switched off for a while by <see cref="ItemPropertyEffects"/>.</summary>
public class ItemPropertyEffectsTests
{
    [Fact]
    public void APropertySuppressedTwiceStaysOffUntilBothRestores()
    {
        var p = new ItemProperty { Type = 1 };
        ItemPropertyEffects.Suppress(p);
        ItemPropertyEffects.Suppress(p);
        ItemPropertyEffects.Restore(p);
        bool afterInner = ItemPropertyEffects.Active(p);
        ItemPropertyEffects.Restore(p);

        Assert.False(afterInner);
        Assert.True(ItemPropertyEffects.Active(p));
    }
}
