/*
 * Checks that ChargenEntry.Int returns the given fallback, here 8, when the JSON field is present
 * but null.
 */
using System.Text.Json;
using WelleDex.Client.UI.CharGen;

namespace WelleDex.Tests.Client;

public class ChargenCatalogTests
{
    [Fact]
    public void ANullCatalogFieldReadsAsTheFallback()
    {
        using var doc = JsonDocument.Parse("""{"hitDie":null}""");
        var entry = new ChargenEntry(4, "Fighter", "", "", doc.RootElement);
        Assert.Equal(8, entry.Int("hitDie", 8));
    }
}
