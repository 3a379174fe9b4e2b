/*
 * Supplies the names, character traits and game clock that TextTokens.Replace reads to fill
 * tokens.
 */
namespace WelleDex.Content;

/// <summary>The character and game state that text tokens are filled from.</summary>
public interface ITokenSubject
{
    string FirstName { get; }
    string LastName { get; }
    string FullName { get; }
    string PlayerName { get; }
    /// <summary>
    /// TextTokens passes the column "Name", "Lower" or "Plural" here, and "ConverName",
    /// "ConverNameLower" or "NamePlural" to RaceName.
    /// </summary>
    string ClassName(string column);
    string RaceName(string column);
    string Subrace { get; }
    string Deity { get; }
    int Level { get; }
    bool Female { get; }
    int GoodEvil { get; }
    int LawChaos { get; }
    bool IsDay { get; }
    int Hour { get; }
    int Minute { get; }
    int Year { get; }
    int Month { get; }
    string Custom(int number);
}
