using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting;

/// <summary>The chunk a program was linked from, carried alongside the program without keeping it alive.</summary>
public static class ScriptChunks
{
     /// <summary>
     /// Attaching again replaces the program's earlier chunk.
     /// </summary>
     public static void Attach(NcsProgram program, string chunk)
          => _chunks.AddOrUpdate(program, chunk);

     /// <summary>The chunk a program was attached with by <see cref="Attach"/>; "" for one attached without it.</summary>
     public static string Of(NcsProgram program)
          => _chunks.TryGetValue(program, out var set) ? set : "";

     /// <summary>
     /// A weak table, so an entry goes away with its program and never keeps the program alive.
     /// </summary>
     private static readonly ConditionalWeakTable<NcsProgram, string> _chunks = new();
}
