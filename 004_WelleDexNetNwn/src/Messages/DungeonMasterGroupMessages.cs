/*
 * Serializes group commands under major id 39, all sent from client to server, each acting on a
 * list of target objects. Seven classes share one layout: a Dword count followed by that many
 * object ids, read into a fresh List<uint> and written from Targets.Count.
 * DungeonMasterGroupGotoPointTarget puts an area object id and an X, Y, Z float position ahead of
 * the same target list. Because the payload layouts match, a payload alone doesn't reveal which
 * command it is; the minor id differs for each class.
 */
using System;
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class DungeonMasterGroupMessages
{
    public sealed class DungeonMasterGroupHeal : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 32;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Target object ids in send order; an empty list is valid and goes out as a zero count
        /// with no ids.
        /// </summary>
        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            // The count arrives as a generic Dword integer and is cast to int to bound the loop;
            // with a count of 0 the loop is skipped and Targets becomes an empty list.
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            // Targets is replaced only after every id has been read, so a read that throws midway
            // leaves the previous list in place.
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            // The count is taken from the list at write time, so it always matches the ids that
            // follow; for Targets = [7, 9] the payload is Dword 2, then object ids 7 and 9.
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


    /// <summary>
    /// Same wire layout as DungeonMasterGroupHeal, differing only in minor id 33.
    /// </summary>
    public sealed class DungeonMasterGroupKill : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 33;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            // Each id is read with ReadObjectId, the counterpart of the WriteObjectId calls in
            // Write, so the element encoding stays symmetric.
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


    /// <summary>
    /// Same count-then-ids layout as the other group commands, under minor id 36.
    /// </summary>
    public sealed class DungeonMasterGroupInvulnerable : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 36;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


    /// <summary>
    /// Shares the target-list layout; minor id 37 is what distinguishes it among these classes.
    /// </summary>
    public sealed class DungeonMasterGroupRest : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 37;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


    /// <summary>
    /// Same count-then-ids layout, under minor id 38.
    /// </summary>
    public sealed class DungeonMasterGroupLimbo : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 38;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            // The loop emits ids in list order, which Read reproduces exactly, so target order is
            // preserved end to end.
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


    /// <summary>
    /// Same count-then-ids layout, under minor id 43.
    /// </summary>
    public sealed class DungeonMasterGroupToggleAI : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 43;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


    /// <summary>
    /// Same count-then-ids layout, under minor id 50.
    /// </summary>
    public sealed class DungeonMasterGroupImmortal : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 50;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


    /// <summary>
    /// Extends the target-list layout with a destination: the area object id, then three floats,
    /// then the count and ids, under minor id 130.
    /// </summary>
    public sealed class DungeonMasterGroupGotoPointTarget : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 39;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 130;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")] public uint Area { get; set; }
        /// <summary>
        /// Stored as a named tuple so X, Y and Z map directly onto the three floats in wire order.
        /// </summary>
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }
        [NwnField("targets")] public List<uint> Targets { get; set; } = new();

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            // The floats are read into locals and combined afterwards, keeping the on-wire order
            // X, Y, Z; reordering these reads would transpose coordinates without any error.
            var f1 = r.ReadFloat();
            var f2 = r.ReadFloat();
            var f3 = r.ReadFloat();
            Position = (f1, f2, f3);
            // Here the target count comes only after the area and position, whereas in the other
            // group commands it opens the payload.
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            var list2 = new List<uint>();
            for (var i = 0; i < i0; i++)
            {
                var item = r.ReadObjectId();
                list2.Add(item);
            }
            Targets = list2;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            // The tuple is a value type, so tf2 is a copy and the three writes see one consistent
            // position.
            var tf2 = Position;
            w.WriteFloat(tf2.X);
            w.WriteFloat(tf2.Y);
            w.WriteFloat(tf2.Z);
            // As in the simpler commands, the count is derived from Targets.Count; with area 5,
            // position (1, 2, 3) and no targets, the payload ends with a zero Dword.
            w.WriteInteger(NwnWireType.Dword, (long)Targets.Count);
            for (var i = 0; i < Targets.Count; i++)
            {
                var item = Targets[i];
                w.WriteObjectId(item);
            }
        }
    }


}
