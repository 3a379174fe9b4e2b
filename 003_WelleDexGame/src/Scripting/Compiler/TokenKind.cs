/*
 * Nine script compiler token categories, 0 to 8, for literals, names, operators and directives.
 */
namespace WelleDex.Game.Scripting.Compiler;

public enum TokenKind
{
    Identifier = 0,
    Keyword = 1,
    Int = 2,
    Float = 3,
    String = 4,
    Operator = 5,
    Include = 6,
    Define = 7,
    End = 8,
}
