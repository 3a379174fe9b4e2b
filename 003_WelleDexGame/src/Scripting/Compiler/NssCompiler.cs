/*
 * Runs parsing and code generation on a script source, turning any NssCompileException into an
 * error string and a null result; other exceptions propagate.
 */
namespace WelleDex.Game.Scripting.Compiler;

/// <summary>Lex + parse + codegen. Returns <c>null</c> and sets <paramref name="error"/> on failure.</summary>
public static class NssCompiler
{
	public static byte[]? Compile(string source, string name, NssDefinitions defs,
		Func<string, string>? include, out string error, bool mainOnly = false)
	{
		error = "";
		try
		{
			var nodes = NssParser.Parse(source, name, defs.EngineStructures, include);
			return NssCodeGen.Generate(defs, nodes, name, mainOnly);
		}
		catch (NssCompileException ex)
		{
			// A Line of zero or below means no line is known, giving "f.nss: ERROR: msg" instead
			// of "f.nss(3): ERROR: msg".
			error = ex.Line > 0 ? $"{ex.File}({ex.Line}): ERROR: {ex.Message}" : $"{ex.File}: ERROR: {ex.Message}";
			return null;
		}
	}
}
