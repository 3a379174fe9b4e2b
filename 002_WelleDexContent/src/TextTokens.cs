/*
 * Expands angle-bracket tokens by matching each bracketed name and mapping it, through a
 * case-sensitive switch, to values read from an ITokenSubject. Names with a capital first letter
 * get a capitalised value through GenderCase, and alignment words use the same thresholds as
 * Alignment.
 */
using System.Text.RegularExpressions;

namespace WelleDex.Content;

/// <summary>
/// Tokens such as &lt;FirstName&gt;, &lt;He/She&gt;, &lt;Classes&gt; appear in dialog, journal and UI text. Each is
/// replaced from the token subject; an unknown token is left as written.
/// </summary>
public static partial class TextTokens
{
    /// <summary>
    /// Matches one bracket pair holding at least one character and no other bracket, so "&lt;&gt;"
    /// and the outer pair of "&lt;&lt;a&gt;&gt;" stay as text; group 1 is the name.
    /// </summary>
    [GeneratedRegex(@"<([^<>]+)>")]
    private static partial Regex Pattern();

    /// <param name="markup">
    /// False drops the &lt;StartAction&gt;/&lt;StartCheck&gt;/&lt;StartHighlight&gt;/&lt;/Start&gt; tags so the
    /// text reads as plain prose; true turns them into span markers.
    /// </param>
    public static string Replace(string text, ITokenSubject s, bool markup = true)
    {
        // Skips the regex when no token can occur, returning the input itself.
        if (text.IndexOf('<') < 0) return text;
        // Read once so every gender token in one call sees the same value.
        var female = s.Female;
        return Pattern().Replace(text, m =>
        {
            var t = m.Groups[1].Value;
            // The prefix is case-insensitive and the rest must parse as an int: "<CUSTOM12>" calls
            // Custom(12), while "<Custom>" or "<CUSTOMx>" fail the parse and fall through to the
            // switch, which keeps them as written.
            if (t.StartsWith("CUSTOM", StringComparison.OrdinalIgnoreCase) && int.TryParse(t.AsSpan(6), out var number))
                return s.Custom(number);
            // Names match exactly, so "<FIRSTNAME>" reaches the default arm and stays unchanged,
            // brackets included. An Hour of 14 gives "afternoon", and GameTime pads both parts, so
            // 7 and 5 give "07:05".
            return t switch
            {
                "FirstName" => s.FirstName,
                "LastName" => s.LastName,
                "FullName" => s.FullName,
                "PlayerName" => s.PlayerName,
                "Class" => s.ClassName("Name"),
                "class" => s.ClassName("Lower"),
                "Classes" => s.ClassName("Plural"),
                "classes" => s.ClassName("Plural").ToLowerInvariant(),
                "Race" => s.RaceName("ConverName"),
                "race" => s.RaceName("ConverNameLower"),
                "Races" => s.RaceName("NamePlural"),
                "races" => s.RaceName("NamePlural").ToLowerInvariant(),
                "Subrace" or "subrace" => s.Subrace,
                "Deity" or "deity" => s.Deity,
                "Level" or "level" => s.Level.ToString(),
                "Gender" or "gender" => GenderCase(female ? "female" : "male", t),
                "Lord/Lady" or "lord/lady" => GenderCase(female ? "lady" : "lord", t),
                "Sir/Madam" or "sir/madam" => GenderCase(female ? "madam" : "sir", t),
                "Brother/Sister" or "brother/sister" => GenderCase(female ? "sister" : "brother", t),
                "Boy/Girl" or "boy/girl" => GenderCase(female ? "girl" : "boy", t),
                "Lad/Lass" or "lad/lass" => GenderCase(female ? "lass" : "lad", t),
                "Mister/Missus" or "mister/missus" => GenderCase(female ? "missus" : "mister", t),
                "Man/Woman" or "man/woman" => GenderCase(female ? "woman" : "man", t),
                "Male/Female" or "male/female" => GenderCase(female ? "female" : "male", t),
                "Master/Mistress" or "master/mistress" => GenderCase(female ? "mistress" : "master", t),
                "King/Queen" or "king/queen" => GenderCase(female ? "queen" : "king", t),
                "He/She" or "he/she" => GenderCase(female ? "she" : "he", t),
                "Him/Her" or "him/her" => GenderCase(female ? "her" : "him", t),
                "His/Her" or "his/her" => GenderCase(female ? "her" : "his", t),
                "His/Hers" or "his/hers" => GenderCase(female ? "hers" : "his", t),
                "Bitch/Bastard" or "bitch/bastard" => GenderCase(female ? "bitch" : "bastard", t),
                "Day/Night" or "day/night" => GenderCase(s.IsDay ? "day" : "night", t),
                "QuarterDay" or "quarterday" => GenderCase(s.Hour switch { < 6 => "night", < 12 => "morning", < 18 => "afternoon", _ => "evening" }, t),
                "GameTime" or "gametime" => $"{s.Hour:00}:{s.Minute:00}",
                "GameYear" or "gameyear" => s.Year.ToString(),
                "GameMonth" or "gamemonth" => s.Month.ToString(),
                "Alignment" or "alignment" => GenderCase(Alignment(s.GoodEvil, s.LawChaos), t),
                "Good/Evil" or "good/evil" => GenderCase(s.GoodEvil >= 70 ? "good" : s.GoodEvil <= 30 ? "evil" : "neutral", t),
                "Lawful/Chaotic" or "lawful/chaotic" => GenderCase(s.LawChaos >= 70 ? "lawful" : s.LawChaos <= 30 ? "chaotic" : "neutral", t),
                "Law/Chaos" or "law/chaos" => GenderCase(s.LawChaos >= 70 ? "law" : s.LawChaos <= 30 ? "chaos" : "neutrality", t),
                "StartAction" => markup ? "[[action]]" : "",
                "StartCheck" => markup ? "[[check]]" : "",
                "StartHighlight" => markup ? "[[highlight]]" : "",
                "/Start" => markup ? "[[/]]" : "",
                _ => m.Value,
            };
        });
    }

    /// <summary>
    /// Puts the law-chaos word before the good-evil word; each score counts 70 and above as high,
    /// 30 and below as low, and anything between as neutral.
    /// </summary>
    public static string Alignment(int goodEvil, int lawChaos)
    {
        var lc = lawChaos >= 70 ? "lawful" : lawChaos <= 30 ? "chaotic" : "neutral";
        var ge = goodEvil >= 70 ? "good" : goodEvil <= 30 ? "evil" : "neutral";
        // Two middling scores give "true neutral" rather than "neutral neutral"; (goodEvil 80,
        // lawChaos 20) gives "chaotic good" and (50, 90) gives "lawful neutral".
        return lc == "neutral" && ge == "neutral" ? "true neutral" : lc + " " + ge;
    }

    /// <summary>
    /// Upper-cases the value's first letter when the token's first letter is upper case, so
    /// "He/She" gives "She" and "Alignment" gives "True neutral". The pattern guarantees t is not
    /// empty, and an empty value is returned as is.
    /// </summary>
    private static string GenderCase(string v, string t) => char.IsUpper(t[0]) && v.Length > 0 ? char.ToUpperInvariant(v[0]) + v[1..] : v;
}
