/*
 * Checks that JsonCore.Dump writes parsed integers back digit for digit, including ones too large
 * for a double to hold exactly.
 */
using System.Text.Json.Nodes;
using WelleDex.Game.Scripting;

namespace WelleDex.Tests.Game;

public class JsonCoreTests
{
    [Theory]
    [InlineData("9007199254740993")]
    [InlineData("18446744073709551615")]
    public void ParsedLargeIntegerDumpsUnchanged(string text)
        => Assert.Equal(text, JsonCore.Dump(JsonNode.Parse(text)));
}
