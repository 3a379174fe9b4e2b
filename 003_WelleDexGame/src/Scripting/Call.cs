/*
 * Bundles what a bridged engine routine receives: the host, the thread and the function that made
 * the call, plus the argument array. The typed accessors read one argument by index. Each checks
 * the index against Args and the runtime type, and returns a fixed fallback otherwise. A routine
 * can therefore read any slot without its own bounds or cast checks. Object arguments are ids
 * resolved through World.
 */
using System;
using System.Numerics;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting;

/// <summary>
/// What a bridged routine sees: the world, and its arguments with defaults applied
/// (an out-of-range or mistyped read hands back that type's default —
/// <c>0.0f</c>, an invalid object, the invalid location).
/// </summary>
public sealed class Call
{
     // ------------------------------------------------------- the caller

     public required ScriptHost Host;
     public required ScriptThread Thread;
     public required NssFunction Function;
     /// <summary>
     /// ScriptThread.Action fills this in parameter order, taking at most the declared count, so it
     /// can be shorter than the function's parameter list.
     /// </summary>
     public required object[] Args;

     public World World => Host.World;
     /// <summary>OBJECT_SELF.</summary>
     public uint SelfId => Thread.Self;
     public GameObject Self => World.Get(Thread.Self);
     public EventContext Event => Host.CurrentEvent;

     // ------------------------------------------------------- arguments

     public int I(int i = 0, int fallback = 0) => i < Args.Length && Args[i] is int v ? v : fallback;
     public float F(int i = 0, float fallback = 0) => i < Args.Length && Args[i] is float v ? v : fallback;
     public string S(int i = 0) => i < Args.Length && Args[i] is string v ? v : "";
     public uint O(int i) => i < Args.Length && Args[i] is uint v ? v : GameObject.InvalidId;
     public GameObject? Obj(int i) => World.Get(O(i));
     public T? Obj<T>(int i) where T : GameObject => World.Get(O(i)) as T;
     public Vector3 V(int i) => i < Args.Length && Args[i] is Vector3 v ? v : Vector3.Zero;
     public Location L(int i) => i < Args.Length && Args[i] is Location v ? v : Location.Invalid;
     /// <summary>
     /// A missing effect is marked with Type -1 rather than returned as a default instance; T does
     /// the same for talents.
     /// </summary>
     public Effect E(int i = 0) => i < Args.Length && Args[i] is Effect v ? v : new Effect { Type = -1 };
     public ItemProperty IP(int i) => i < Args.Length && Args[i] is ItemProperty v ? v : new ItemProperty();
     public Talent T(int i) => i < Args.Length && Args[i] is Talent v ? v : new Talent { Type = -1 };
     public ScriptEvent Ev(int i) => i < Args.Length && Args[i] is ScriptEvent v ? v : new ScriptEvent();
     public JsonValue J(int i) => i < Args.Length && Args[i] is JsonValue v ? v : JsonValue.Null;
     public SqlQuery Q(int i) => i < Args.Length && Args[i] is SqlQuery v ? v : new SqlQuery();
     public Cassowary C(int i) => i < Args.Length && Args[i] is Cassowary v ? v : new Cassowary();

     /// <summary>An action expression's taken situation, if there is one.</summary>
     public ScriptSituation? A(int i) => i < Args.Length ? Args[i] as ScriptSituation : null;
     /// <summary>
     /// Falls back to the caller's own object when World.Get yields null for the argument's id.
     /// </summary>
     public GameObject ObjOrSelf(int i) => World.Get(O(i)) ?? Self;
}
