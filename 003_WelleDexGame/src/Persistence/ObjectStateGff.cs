namespace WelleDex.Game.Persistence;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.SaveGames;
using WelleDex.Game.Scripting;

/// <summary>
/// The part of an object's saved state that is kept in the original's own
/// fields: the VarTable, the Effect List, the Action List and the Transition.
/// </summary>
public static class ObjectStateGff
{
    /// <summary>
    /// The original's action id for an action; 0xffff for one it has no
    /// counterpart for.
    /// </summary>
    private static int NativeActionId(GameAction a) => a switch
    {
        MoveAction => 1,
        AnimationAction => 6,
        SpeakAction => 14,
        WaitAction => 30,
        DoCommandAction => 37,
        JumpAction => 48,
        _ => 0xffff,
    };

    /// <summary>Only creatures and items carry an Effect List.</summary>
    public static bool HasEffectList(GameObject o) =>
        o is Creature || o is Item;

    /// <summary>
    /// Writes the four fields that Strip removes. Read restores them in the order Transition,
    /// effects, actions, after the locals.
    /// </summary>
    public static void Write(World world, GameObject o, GffStruct s)
    {
        ObjectSerializer.WriteLocals(s, o.Locals);
        // An object without locals still gets an empty VarTable, so the field
        // is always present.
        if (!s.Has("VarTable"))
        { s.SetList("VarTable", []); }

        if (HasEffectList(o))
        {
            // Invalid effects are left out. Read later also drops any temporary effect whose time
            // has run out.
            s.SetList("EffectList", [.. o.Effects.Where(e => e.IsValid).Select(e => NativeEffects.Write(world, e, false))]);
        }

        // GroupActionId is the action's position in the queue: the first queued action gets 0, the
        // next 1, and so on.
        s.SetList("ActionList", [.. o.Actions.Select((a, i) => Action(world, o, a, i))]);

        // The target id is written only once the transition has been resolved; otherwise the
        // invalid id is written. TargetTag is always left empty.
        s.SetStruct("Transition", new GffStruct(1).SetDWord("TargetObjectId", o.TransitionResolved ? o.TransitionTargetId : GameObject.InvalidId).SetString("TargetTag", ""));
    }

    public static void Strip(GffStruct s)
    {
        s.Remove("VarTable");
        s.Remove("EffectList");
        s.Remove("ActionList");
        s.Remove("Transition");
    }

    private static GffStruct Action(World world, GameObject owner, GameAction a, int index)
    {
        var s = new GffStruct(0)
            .SetDWord("ActionId", (uint)NativeActionId(a))
            .SetWord("GroupActionId", index);

        // An unknown action contributes no parameters.
        var ps = new List<GffStruct>();
        // Parameters are appended in call order, so the order of the calls below is the order of
        // the saved list. Types used: 1 int, 2 float, 3 object, 4 string, 5 struct.
        GffStruct Param(int type)
        {
            var p = new GffStruct(1).SetDWord("Type", (uint)type);
            ps.Add(p);
            return p;
        }
        void Int(long v) => Param(1).SetInt("Value", (int)v);
        void Float(float v) => Param(2).SetFloat("Value", v);
        void Obj(uint v) => Param(3).SetDWord("Value", v);

        switch (a)
        {
            case WaitAction w:
                Float(w.Remaining);
                break;
            case MoveAction m:
                Float(m.Target.X);
                Float(m.Target.Y);
                Float(m.Target.Z);
                Obj(owner.Area?.Id ?? GameObject.InvalidId); // arAreaId
                Obj(m.TargetObject);
                Int(m.Run ? 1 : 0);
                // With no target object, the range is saved as 0.
                Float(m.TargetObject == GameObject.InvalidId ? 0 : m.Range);
                Int(0); // bClientEnteredForTrigger
                Float(0); // m_fOrientation
                break;
            case SpeakAction t:
                Param(4).SetString("Value", t.Text);
                Int(t.Volume);
                break;
            case AnimationAction an:
                Int(an.Animation);
                Float(an.Speed);
                Float(an.Duration);
                Int(0); // m_nFinalFrameState
                break;
            case JumpAction:
                Obj(GameObject.InvalidId);
                Int(0);
                break;
            case DoCommandAction: // the nested action is saved separately
                Param(5).SetStruct("Value", new GffStruct(0));
                break;
        }

        s.SetWord("NumParams", ps.Count);
        // ReadAction reads the list back under this same field name, so the two must match.
        s.SetList("Paramaters", ps);

        // The nested action (DoCommand, DelayCommand): its saved form does not
        // fit its slot alongside the parameters, so it rides next to them in
        // the struct the slot is already carrying.
        if (DetachedState.Write(world, a, typeof(GameAction)) is { } detached)
        {
            s.SetString(WelleDexActionField, detached);
        }

        return s;
    }

    /// <summary>The sibling field an ``Action``'s own saved form is stored in,
    /// next to the original's fields.</summary>
    public const string WelleDexActionField = "OWAction";

    /// <summary>
    /// When given, map turns a saved object id into the id of the object restored for it. It is
    /// applied to the transition target and passed on to the effects.
    /// </summary>
    public static void Read(World world, GameObject o, GffStruct s, ICollection<string>? warnings = null, Func<uint, uint>? map = null)
    {
        if (s.Has("VarTable"))
        {
            ObjectSerializer.ReadLocals(s, o.Locals);
        }

        if (s.GetStruct("Transition") is { } tr)
        {
            // A missing target reads as the invalid id, and then the transition stays as it was.
            uint tgt = (uint)tr.GetInt("TargetObjectId", GameObject.InvalidId);
            if (map is not null)
            { tgt = map(tgt); }
            // A target is kept only if it exists now and is in an area. Otherwise
            // TransitionResolved is not touched.
            if (tgt != GameObject.InvalidId && world.Get(tgt) is { Area: not null })
            {
                o.TransitionTargetId = tgt;
                o.TransitionResolved = true;
            }
        }

        if (HasEffectList(o) && s.Has("EffectList"))
        {
            var c = EffectConstants.Of(world);
            var effects = world.System<EffectSystem>();
            foreach (var e in s.GetList("EffectList"))
            {
                var ef = NativeEffects.Read(world, e, out float duration, warnings, map, false);
                if (ef is null)
                { continue; }

                // A temporary effect with no time left has expired; applying
                // it again would revive it.
                if (ef.DurationType == c.Temporary && duration <= 0)
                { continue; }

                // Every other duration type is applied as permanent.
                int type = ef.DurationType == c.Temporary ? c.Temporary : c.Permanent;
                effects.Apply(ef, type, o, duration);
            }
        }

        if (s.Has("ActionList"))
        {
            foreach (var e in s.GetList("ActionList"))
            {
                var a = ReadAction(world, e, warnings);
                if (a is not null)
                {
                    o.Actions.Add(a);
                }
            }
        }
    }

    /// <summary>
    /// Only waits (30) and moves (1) are rebuilt from the original's parameters. Any other id gives
    /// null and a warning. A missing parameter reads as 0.
    /// </summary>
    private static GameAction? ReadAction(World world, GffStruct s, ICollection<string>? warnings)
    {
        // An action that carries its own saved form next to the original's
        // fields is restored from that form.
        if (s.GetString(WelleDexActionField, "") is { Length: > 0 } own)
        { return DetachedState.Read<GameAction>(world, own, warnings); }

        var ps = s.GetList("Paramaters");
        float P(int i) => i < ps.Count ? ps[i].GetFloat("Value", 0) : 0;
        long PI(int i) => i < ps.Count ? ps[i].GetInt("Value", 0) : 0;
        switch ((int)s.GetInt("ActionId", 0))
        {
            case 30: return new WaitAction { Remaining = P(0) };
            case 1:
                // Indices follow the write order: 0..2 are the position and 5 is the run flag,
                // after the area, target and object slots.
                return new MoveAction
                {
                    Target = new Vector3(P(0), P(1), P(2)),
                    Run = PI(5) != 0,
                    PassClosedDoors = true,
                };
        }
        warnings?.Add($"action {s.GetInt("ActionId", 0)} of the original is not read yet; skipped");
        return null;
    }
}
