/*
 * Defines the wire messages of the level-up exchange (major id 0x1D): the client's chosen
 * level-up, the server's confirm and deny replies, the level-up button and the begin request with
 * the server's per-class answer. The client's level-up body is read by trial: each of its two
 * layouts is parsed from a copy of the remaining bytes, and only the one that ends exactly at the
 * body's end is consumed from the real reader. Several of its parts depend on game tables reached
 * through the reader's or writer's context: the skills row count decides how many skill slots
 * exist, and the class row decides whether domains and a school are sent.
 */
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages
{
    public static class LevelupMessages
    {
        /// <summary>Number of spell levels carried in a level-up (0 to 9).</summary>
        public const int SpellLevels = 10;

        /// <summary>
        /// LevelUp/Null: the client's chosen level-up.
        ///
        /// The body comes in two forms, without and with an `AbilityGain` byte before `HitDie`.
        /// Read tries both and keeps the one that consumes the whole body.
        ///
        /// Each of the ten spell levels carries an added list and a removed list. The domains and
        /// the school follow only when the class picks them (2da:classes PickDomains / PickSchool).
        /// </summary>
        public sealed class LevelUpNull : NwnMessage
        {
            public const byte MajorId = 0x1D, MinorId = 0x00;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;

            [NwnField("class_leveled_up_in")] public byte ClassLeveledUpIn { get; set; }

            /// <summary>Whether the body carries the ability-gain byte.</summary>
            [NwnField("has_ability_gain")] public bool HasAbilityGain { get; set; }
            [NwnField("ability_gain")] public byte AbilityGain { get; set; }
            [NwnField("hit_die")] public byte HitDie { get; set; }
            [NwnField("skill_changes")] public LevelUpSkillChanges SkillChanges { get; set; } = new();
            [NwnField("skill_points_remaining")] public ushort SkillPointsRemaining { get; set; }
            [NwnField("feats")] public List<ushort> Feats { get; set; } = new();
            [NwnField("spell_changes")] public List<LevelUpSpellLevelChanges> SpellChanges { get; set; } = new();
            [NwnField("familiar_creature_type")] public int FamiliarCreatureType { get; set; }
            [NwnField("familiar_name")] public string FamiliarName { get; set; } = "";
            [NwnField("animal_companion_creature_type")] public int AnimalCompanionCreatureType { get; set; }
            [NwnField("animal_companion_name")] public string AnimalCompanionName { get; set; } = "";
            [NwnField("domain1")] public byte Domain1 { get; set; }
            [NwnField("domain2")] public byte Domain2 { get; set; }
            [NwnField("school")] public byte School { get; set; }

            /// <summary>
            /// The table cell must be exactly "1" for the bytes to be present; any other value,
            /// empty included, means they are absent on both read and write.
            /// </summary>
            private static bool PicksDomains(INwnContext c, int cls) => c.TwoDA("classes", cls, "PickDomains") == "1";
            private static bool PicksSchool(INwnContext c, int cls) => c.TwoDA("classes", cls, "PickSchool") == "1";

            public override void Read(NwnReader r)
            {
                var errors = new List<string>();
                // The form without the ability byte is tried first, so a body that both forms
                // could consume whole is taken as the short form.
                foreach (bool abilityGain in new[] { false, true })
                {
                    // Each trial reads a fresh reader over the same remaining bytes, so a failed
                    // attempt never moves the real reader.
                    var trial = new NwnWsReader(SliceFrom(r), r.Context);
                    try
                    {
                        // A failing trial still overwrites the properties; a later successful
                        // trial replaces them all, but if both fail the object keeps whatever the
                        // last attempt reached.
                        ReadVariant(trial, abilityGain);
                        // A parse that succeeds but leaves bytes over counts as a failure, and
                        // only the winning trial's byte count is skipped on the real reader.
                        if (trial.AtEnd) { Skip(r, trial.Position); return; }
                        errors.Add($"ability={abilityGain}: stopped at {trial.Position} of {trial.Length}");
                    }
                    catch (NwnWireException e) { errors.Add($"ability={abilityGain}: {e.Message}"); }
                }
                // The message lists the reason for each attempt, for example "ability=False:
                // stopped at 40 of 41; ability=True: ...".
                throw new NwnWireException("level-up choices don't parse: " + string.Join("; ", errors));
            }

            /// <summary>
            /// Trial parsing needs the raw remaining bytes, which only the WSNetLayer reader
            /// exposes here.
            /// </summary>
            private static System.ReadOnlyMemory<byte> SliceFrom(NwnReader r) => r switch
            {
                NwnWsReader ws => ws.Remaining,
                _ => throw new NwnWireException("level-up choices can only be read from the WSNetLayer encoding"),
            };
            private static void Skip(NwnReader r, int count) => ((NwnWsReader)r).Skip(count);

            /// <summary>
            /// Fields are read in wire order, and every value after the first byte shifts by one
            /// position depending on abilityGain.
            /// </summary>
            private void ReadVariant(NwnReader r, bool abilityGain)
            {
                HasAbilityGain = abilityGain;
                ClassLeveledUpIn = r.ReadByte();
                AbilityGain = abilityGain ? r.ReadByte() : (byte)0;
                HitDie = r.ReadByte();
                // The number of skill slots comes from the skills table row count in the reader's
                // context, not from the body.
                SkillChanges = r.ReadStruct<LevelUpSkillChanges>();
                SkillPointsRemaining = r.ReadWord();
                byte featCount = r.ReadByte();
                Feats = new List<ushort>(featCount);
                for (int i = 0; i < featCount; i++) Feats.Add(r.ReadWord());
                // Exactly ten spell levels are read, each as a byte count of added spell dwords
                // followed by a byte count of removed ones, matching the layout of
                // LevelUpSpellLevelChanges.
                SpellChanges = new List<LevelUpSpellLevelChanges>(SpellLevels);
                for (int i = 0; i < SpellLevels; i++)
                {
                    var changes = new LevelUpSpellLevelChanges { Added = new List<uint>(), Removed = new List<uint>() };
                    byte added = r.ReadByte();
                    for (int j = 0; j < added; j++) changes.Added.Add(r.ReadDword());
                    byte removed = r.ReadByte();
                    for (int j = 0; j < removed; j++) changes.Removed.Add(r.ReadDword());
                    SpellChanges.Add(changes);
                }
                FamiliarCreatureType = r.ReadInt();
                FamiliarName = r.ReadString();
                AnimalCompanionCreatureType = r.ReadInt();
                AnimalCompanionName = r.ReadString();
                // defaults first: a class may pick neither domains nor a school
                School = Domain1 = Domain2 = 0;
                // Both table lookups use the class byte just read, and the domain bytes, when
                // present, come before the school byte.
                if (PicksDomains(r.Context, ClassLeveledUpIn)) { Domain1 = r.ReadByte(); Domain2 = r.ReadByte(); }
                if (PicksSchool(r.Context, ClassLeveledUpIn)) School = r.ReadByte();
            }

            public override void Write(NwnWriter w)
            {
                // The body has no count for spell levels, so any other list length would leave a
                // reader misaligned.
                if (SpellChanges.Count != SpellLevels) throw new NwnWireException($"level-up needs {SpellLevels} spell levels");
                w.WriteByte(ClassLeveledUpIn);
                // HasAbilityGain alone chooses the form written; AbilityGain is ignored when it is
                // false.
                if (HasAbilityGain) w.WriteByte(AbilityGain);
                w.WriteByte(HitDie);
                w.WriteStruct(SkillChanges);
                w.WriteWord(SkillPointsRemaining);
                // Each list count is written as a single byte.
                w.WriteByte((byte)Feats.Count);
                foreach (ushort f in Feats) w.WriteWord(f);
                foreach (var changes in SpellChanges)
                {
                    w.WriteByte((byte)changes.Added.Count);
                    foreach (uint a in changes.Added) w.WriteDword(a);
                    w.WriteByte((byte)changes.Removed.Count);
                    foreach (uint r in changes.Removed) w.WriteDword(r);
                }
                w.WriteInt(FamiliarCreatureType);
                w.WriteString(FamiliarName);
                w.WriteInt(AnimalCompanionCreatureType);
                w.WriteString(AnimalCompanionName);
                // The same table checks as in reading decide whether domains and school are
                // written, so a writer with a different table would produce a body the reader
                // parses differently.
                if (PicksDomains(w.Context, ClassLeveledUpIn)) { w.WriteByte(Domain1); w.WriteByte(Domain2); }
                if (PicksSchool(w.Context, ClassLeveledUpIn)) w.WriteByte(School);
            }
        }

        /// <summary>
        /// Skill rank changes stored one entry per skills table row, with null for a skill whose
        /// bit is clear in the presence mask.
        /// </summary>
        public sealed class LevelUpSkillChanges : INwnStruct
        {
            [NwnField("ranks")] public List<sbyte?> Ranks { get; set; } = new();

            public void Read(NwnReader r)
            {
                // The mask is a dword where bit i set means skill row i carries a signed rank
                // byte.
                ulong present = (ulong)r.ReadInteger(NwnWireType.Dword);
                int rows = r.Context.TwoDARowCount("skills");
                var ranks = new List<sbyte?>(System.Math.Max(0, rows));
                for (int i = 0; i < rows; i++)
                    ranks.Add(i < 64 && (present >> i & 1) != 0 ? r.ReadChar() : (sbyte?)null);
                Ranks = ranks;
            }

            public void Write(NwnWriter w)
            {
                int rows = w.Context.TwoDARowCount("skills");
                ulong present = 0;
                // A bit is set only for rows below the table's row count, below Ranks.Count and
                // below 32, so entries beyond any of these limits are neither flagged nor written.
                for (int i = 0; i < rows && i < Ranks.Count && i < 32; i++) if (Ranks[i].HasValue) present |= 1UL << i;
                w.WriteInteger(NwnWireType.Dword, (long)present);
                // Rank bytes follow in the same index order as the mask bits, which is the order
                // Read expects.
                for (int i = 0; i < rows && i < Ranks.Count && i < 32; i++) if (Ranks[i].HasValue) w.WriteChar(Ranks[i]!.Value);
            }
        }

        /// <summary>
        /// One spell level's changes: a byte count and that many spell dwords for added spells,
        /// then the same for removed spells.
        /// </summary>
        public sealed class LevelUpSpellLevelChanges : INwnStruct
        {
            [NwnField("added")] public List<uint> Added { get; set; } = new();
            [NwnField("removed")] public List<uint> Removed { get; set; } = new();

            public void Read(NwnReader r)
            {
                // A count byte of zero yields an empty list and reads no dwords.
                int addedCount = (int)r.ReadInteger(NwnWireType.Byte);
                var added = new List<uint>(System.Math.Max(0, addedCount));
                for (int i = 0; i < addedCount; i++) { uint s = r.ReadDword(); added.Add(s); }
                Added = added;
                int removedCount = (int)r.ReadInteger(NwnWireType.Byte);
                var removed = new List<uint>(System.Math.Max(0, removedCount));
                for (int i = 0; i < removedCount; i++) { uint s = r.ReadDword(); removed.Add(s); }
                Removed = removed;
            }

            public void Write(NwnWriter w)
            {
                w.WriteInteger(NwnWireType.Byte, Added.Count);
                foreach (uint s in Added) w.WriteDword(s);
                w.WriteInteger(NwnWireType.Byte, Removed.Count);
                foreach (uint s in Removed) w.WriteDword(s);
            }
        }

        /// <summary>LevelUp/Confirm: bodiless — the server took the choices.</summary>
        public sealed class LevelUpConfirm : NwnMessage
        {
            /// <summary>
            /// These messages carry no body, so Read and Write do nothing and only the ids and
            /// direction identify them.
            /// </summary>
            public const byte MajorId = 0x1D, MinorId = 0x01;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;
            public override void Read(NwnReader r) { }
            public override void Write(NwnWriter w) { }
        }

        /// <summary>LevelUp/Deny: bodiless — the server refused the choices.</summary>
        public sealed class LevelUpDeny : NwnMessage
        {
            /// <summary>
            /// Shares the major id of the other level-up messages and differs from Confirm only in
            /// its minor id.
            /// </summary>
            public const byte MajorId = 0x1D, MinorId = 0x02;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;
            public override void Read(NwnReader r) { }
            public override void Write(NwnWriter w) { }
        }

        /// <summary>LevelUp/ButtonOn: bodiless — turns the level-up button on.</summary>
        public sealed class LevelUpButtonOn : NwnMessage
        {
            public const byte MajorId = 0x1D, MinorId = 0x03;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            /// <summary>
            /// Unlike the other bodiless messages it is declared for both directions.
            /// </summary>
            public override NwnDirection Direction => NwnDirection.Both;
            public override void Read(NwnReader r) { }
            public override void Write(NwnWriter w) { }
        }

        /// <summary>LevelUp/Begin, client→server. Bodiless.</summary>
        public sealed class LevelUpBegin : NwnMessage
        {
            /// <summary>
            /// LevelUpBeginS2C uses the same major and minor ids, so only the direction tells the
            /// two Begin messages apart.
            /// </summary>
            public const byte MajorId = 0x1D, MinorId = 0x04;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            public override void Read(NwnReader r) { }
            public override void Write(NwnWriter w) { }
        }

        /// <summary>
        /// LevelUp/Begin, server→client: a byte count followed by one flag per class telling
        /// whether that class may be chosen for the level-up.
        /// </summary>
        public sealed class LevelUpBeginS2C : NwnMessage
        {
            public const byte MajorId = 0x1D, MinorId = 0x04;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("valid_classes")] public List<bool> ValidClasses { get; set; } = new();

            public override void Read(NwnReader r)
            {
                // The count is a single byte, so at most 255 class flags can be carried.
                int count = (int)r.ReadInteger(NwnWireType.Byte);
                var classes = new List<bool>(System.Math.Max(0, count));
                // Each flag is read as a bool in class order, and index i answers for class i.
                for (int i = 0; i < count; i++) { bool v = r.ReadBool(); classes.Add(v); }
                ValidClasses = classes;
            }

            public override void Write(NwnWriter w)
            {
                // The count is taken from the list itself, so Write always emits as many flags as
                // the count declares.
                w.WriteInteger(NwnWireType.Byte, ValidClasses.Count);
                foreach (bool v in ValidClasses) w.WriteBool(v);
            }
        }
    }
}
