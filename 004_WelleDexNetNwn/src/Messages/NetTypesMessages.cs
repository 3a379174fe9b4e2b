/*
 * Serializes the interpolation types that other messages share: a LerpFloat carries one animated
 * value, a LerpVector groups three of them, and VisualTransformData lists per-scope updates built
 * from those vectors. Each type implements INwnStruct, and its Read consumes fields in exactly the
 * order its Write emits them, so the two methods must be changed together. Several fields are
 * conditional: a LerpFloat with LerpType.None and an Update with Identity set write only their
 * leading fields, and Read restores defaults or nulls for the rest.
 */
using System;
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages
{
    public static class NetTypesMessages
    {
        // ---------- Lerp value ----------
        public enum LerpType : long { None, Linear, Smoothstep, InverseSmoothstep, EaseIn, EaseOut, Quadratic, Smootherstep }

        /// <summary>
        /// One interpolated float; the property initializers give a new instance a target of 1,
        /// real-time timing and no interpolation, so a fresh instance serializes in the short form.
        /// </summary>
        public sealed class LerpFloat : INwnStruct
        {
            [NwnField("value_to")] public float ValueTo { get; set; } = 1f;
            [NwnField("timer_type")] public LerpTimerType TimerType { get; set; } = LerpTimerType.RealTime;
            [NwnField("lerp_type")] public LerpType LerpType { get; set; } = LerpType.None;
            [NwnField("value_from")] public float ValueFrom { get; set; }
            [NwnField("duration")] public float Duration { get; set; }
            [NwnField("progress")] public float Progress { get; set; }
            [NwnField("flags")] public LerpFlags Flags { get; set; } = LerpFlags.Default;
            [NwnField("repeats_remaining")] public int RepeatsRemaining { get; set; }

            public void Read(NwnReader r)
            {
                ValueTo = r.ReadFloat();
                TimerType = (LerpTimerType)r.ReadInteger();
                LerpType = (LerpType)r.ReadInteger();

                // The remaining five fields are on the wire only when interpolation is on; for
                // LerpType.None the stream holds just a float and two integers, and these
                // properties fall back to 0, 0, 0, LerpFlags.Default and 0.
                ValueFrom = LerpType != LerpType.None ? r.ReadFloat() : 0.0f;
                Duration = LerpType != LerpType.None ? r.ReadFloat() : 0.0f;
                Progress = LerpType != LerpType.None ? r.ReadFloat() : 0.0f;
                Flags = LerpType != LerpType.None ? (LerpFlags)r.ReadInteger() : LerpFlags.Default;
                RepeatsRemaining = LerpType != LerpType.None ? r.ReadInt() : 0          ;
            }
            public void Write(NwnWriter w)
            {
                w.WriteFloat(ValueTo);
                w.WriteInteger((long)TimerType);
                w.WriteInteger((long)LerpType);
                // Must test the same condition as Read, otherwise the reader would consume bytes
                // that belong to the next field.
                if (LerpType != LerpType.None)
                {
                    w.WriteFloat(ValueFrom);
                    w.WriteFloat(Duration);
                    w.WriteFloat(Progress);
                    w.WriteInteger((long)Flags);
                    w.WriteInt(RepeatsRemaining);
                }
            }
        }


        public enum LerpFlags : long { Default, Bounce }

        /// <summary>
        /// Three LerpFloats in x, y, z order with no length or presence marker; each component's
        /// own LerpType tells the reader how many fields it occupies.
        /// </summary>
        public sealed class LerpVector : INwnStruct
        {
            [NwnField("x")] public LerpFloat X { get; set; } = new();
            [NwnField("y")] public LerpFloat Y { get; set; } = new();
            [NwnField("z")] public LerpFloat Z { get; set; } = new();

            public void Read(NwnReader r)
            {
                X = r.ReadStruct<LerpFloat>();
                Y = r.ReadStruct<LerpFloat>();
                Z = r.ReadStruct<LerpFloat>();
            }
            public void Write(NwnWriter w)
            {
                w.WriteStruct(X);
                w.WriteStruct(Y);
                w.WriteStruct(Z);
            }
        }

        public sealed class VisualTransformData : INwnStruct
        {

            /// <summary>
            /// Each list is sent as an integer count followed by that many items, KnownIndices
            /// first.
            /// </summary>
            [NwnField("known_indices")] public List<int> KnownIndices { get; set; } = new();
            [NwnField("total_updates")] public List<Update> TotalUpdates { get; set; } = new();


            /// <summary>
            /// One transform change for a scope; when Identity is true it carries no lerp data, and
            /// the four transform properties are null after Read.
            /// </summary>
            public sealed class Update : INwnStruct
            {
                [NwnField("scope")] public int Scope { get; set; }
                [NwnField("identity")] public bool Identity { get; set; }
                [NwnField("scale")] public LerpVector? Scale { get; set; }
                [NwnField("rotate")] public LerpVector? Rotate { get; set; }
                [NwnField("translate")] public LerpVector? Translate { get; set; }
                [NwnField("animation_speed")] public LerpFloat? AnimationSpeed { get; set; }

                public void Read(NwnReader r)
                {
                    Scope = r.ReadInt();
                    Identity = r.ReadBool();

                    // The structs are read in the same scale, rotate, translate, animation-speed
                    // order that Write emits when Identity is false.
                    Scale = !Identity ? r.ReadStruct<LerpVector>() : null;
                    Rotate = !Identity ? r.ReadStruct<LerpVector>() : null;
                    Translate = !Identity ? r.ReadStruct<LerpVector>() : null;
                    AnimationSpeed = !Identity ? r.ReadStruct<LerpFloat>() : null;
                }

                public void Write(NwnWriter w)
                {
                    w.WriteInt(Scope);
                    w.WriteBool(Identity);

                    if (!Identity)
                    {
                        w.WriteStruct(Scale);
                        w.WriteStruct(Rotate);
                        w.WriteStruct(Translate);
                        w.WriteStruct(AnimationSpeed);
                    }
                }
            }

            public void Read(NwnReader r)
            {
                // The count is read as an integer and narrowed to int; a zero or negative count
                // leaves the list empty because the loop body never runs.
                var ik = (int)r.ReadInteger();
                var _KnownIndices = new List<int>();
                for (int i = 0; i < ik; i++)
                {
                    var item = r.ReadInt();
                    _KnownIndices.Add(item);
                }
                // Lists are built locally and assigned only after all items are read, so they
                // replace any previous contents rather than append to them.
                KnownIndices = _KnownIndices;
                var iu = (int)r.ReadInteger();
                var _TotalUpdates = new List<Update>();
                for (int i = 0; i < iu; i++)
                {
                    var item = r.ReadStruct<Update>();
                    _TotalUpdates.Add(item);
                }
                TotalUpdates = _TotalUpdates;
            }
            public void Write(NwnWriter w)
            {
                w.WriteInteger(KnownIndices.Count);
                foreach (var i in KnownIndices)
                    w.WriteInt(i);
                w.WriteInteger(TotalUpdates.Count);
                foreach (var i in TotalUpdates)
                    w.WriteStruct(i);
            }
        }
        /// <summary>
        /// None is -1, so the zero value is RealTime, which is the default a LerpFloat uses.
        /// </summary>
        public enum LerpTimerType : long
        {
            None = -1,
            RealTime = 0,
            WorldTime = 1,
        }
    }
}
