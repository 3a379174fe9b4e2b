/*
 * Script host hooks: Call runs a function on a thread with arguments; the others give a type's
 * default value and equality.
 */
namespace WelleDex.Game.Scripting;

public interface IScriptEngine
{
    object Call(ScriptThread thread, NssFunction function, object[] args);
    object DefaultEngineValue(NssType type);
    bool EngineEquals(NssType type, object a, object b);
}
