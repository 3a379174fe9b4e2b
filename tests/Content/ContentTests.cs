/*
 * Tests TextTokens.Replace against a fixed ITokenSubject, and LocalConfig.Find, which searches
 * upwards from a nested directory for the config and places the sandbox under the checkout's out
 * folder.
 */
using WelleDex.Content;

namespace WelleDex.Tests.Content;

public class ContentTests
{
    /// <summary>
    /// Gives fixed answers for every token. ClassName returns the plural only for the "Plural"
    /// column.
    /// </summary>
    sealed class Subject : ITokenSubject
    {
        public string FirstName => "Aribeth";
        public string LastName => "Tylmarande";
        public string FullName => "Aribeth Tylmarande";
        public string PlayerName => "player";
        public string ClassName(string column) => column == "Plural" ? "Paladins" : "Paladin";
        public string RaceName(string column) => "Elf";
        public string Subrace => "";
        public string Deity => "Tyr";
        public int Level => 5;
        public bool Female => true;
        /// <summary>
        /// GoodEvil 85 with LawChaos 50 is what the first case expects as "neutral good".
        /// </summary>
        public int GoodEvil => 85;
        public int LawChaos => 50;
        public bool IsDay => false;
        public int Hour => 14;
        public int Minute => 5;
        public int Year => 1372;
        public int Month => 3;
        public string Custom(int number) => $"custom{number}";
    }

    /// <summary>
    /// Tokens are case-sensitive, so &lt;FIRSTNAME&gt; and unknown tokens stay as written.
    /// &lt;Classes&gt; takes the plural column, &lt;GameTime&gt; pads the minute to 14:05,
    /// &lt;CUSTOM12&gt; calls Custom(12), and a markup tag becomes the bracketed form.
    /// </summary>
    [Theory]
    [InlineData("Hail, <FirstName>! <He/She> is <alignment>.", "Hail, Aribeth! She is neutral good.")]
    [InlineData("<Classes> at <GameTime>, <CUSTOM12>", "Paladins at 14:05, custom12")]
    [InlineData("<FIRSTNAME> and <Unknown>", "<FIRSTNAME> and <Unknown>")]
    [InlineData("<StartAction>[Attack]</Start>", "[[action]][Attack][[/]]")]
    public void DialogTokensAreFilledFromTheSubject(string text, string expected) =>
        Assert.Equal(expected, TextTokens.Replace(text, new Subject()));

    [Fact]
    public void MarkupTagsDropInPlainText() =>
        Assert.Equal("[Attack]", TextTokens.Replace("<StartCheck>[Attack]</Start>", new Subject(), markup: false));

    [Fact]
    public void ConfigIsFoundUpwardsAndTheSandboxFollowsTheCheckout()
    {
        var root = Directory.CreateTempSubdirectory("welledex-config").FullName;
        try
        {
            // Builds a checkout in miniature: config/local.json and the WelleDex.slnx marker at
            // the root, with the search starting two levels below.
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "local.json"), """{ "gameRoot": "/games/x", "module": "start" }""");
            File.WriteAllText(Path.Combine(root, "WelleDex.slnx"), "");
            var deep = Directory.CreateDirectory(Path.Combine(root, "a", "b")).FullName;

            var config = LocalConfig.Find(deep);
            Assert.NotNull(config);
            Assert.Equal(("/games/x", "start"), (config.GameRoot, config.Module));
            // WriteRoot is not in the JSON, so it follows the root that was found, under
            // out/sandbox-userdata.
            Assert.Equal(Path.Combine(root, "out", "sandbox-userdata"), config.WriteRoot);
        }
        finally { Directory.Delete(root, true); }
    }
}
