/*
 * Tests GameSettings JSON: changed values survive a round trip, unreadable input falls back to
 * defaults, and out-of-range values are brought back into range.
 */
using WelleDex.Client.Preferences;

namespace WelleDex.Tests.Client;

public class PreferencesTests
{
    [Fact]
    public void SettingsSurviveTheirOwnFile()
    {
        var s = new GameSettings();
        s.Graphics.Gamma = 2.0f;
        s.Graphics.VSync = false;
        // ToJson and then FromJson must keep both the changed gamma and the changed VSync.
        var back = GameSettings.FromJson(s.ToJson());
        Assert.Equal(2.0f, back.Graphics.Gamma);
        Assert.False(back.Graphics.VSync);
    }

    [Theory]
    [InlineData("")]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void AnUnreadableFileGivesTheDefaults(string json)
    {
        // Empty text, malformed JSON and a JSON null all give the defaults, compared through their
        // serialized form.
        var s = GameSettings.FromJson(json);
        Assert.Equal(new GameSettings().ToJson(), s.ToJson());
    }

    [Fact]
    public void HandEditedValuesOutOfRangeAreBroughtBack()
    {
        // Gamma 9 is brought down to 2.8 and frameCap 5000 down to 1000. A width of 100 is reset
        // to 0, not raised to a minimum.
        var s = GameSettings.FromJson("""{ "graphics": { "gamma": 9, "width": 100, "height": 100, "frameCap": 5000 } }""");
        Assert.Equal(2.8f, s.Graphics.Gamma);
        Assert.Equal(0, s.Graphics.Width);
        Assert.Equal(1000, s.Graphics.FrameCap);
    }
}
