using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Feedback notices (major 18): the short lines the client shows for what happened to the player
/// or around them. One message carries a tagged payload; the tag is the feedback id and selects
/// the payload's struct, as <see cref="ClientSideMessageFeedback.Create"/> lists them.
/// </summary>
public static class ClientSideMessageFeedbackMessages
{
    /// <summary>
    /// One feedback notice: a Word feedback id, then the payload that id selects. The payload
    /// carries no length, so an unknown id cannot be skipped and throws.
    /// </summary>
    public sealed class ClientSideMessageFeedback : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>Tag = feedback id, Value = the payload struct for that id.</summary>
        [NwnField("payload")] public NwnTagged Payload { get; set; } = null;

        /// <summary>Feedback ids 125 to 146 are the immunity notices, one id per immunity; they
        /// all carry <see cref="FeedbackCombatImmunity"/>.</summary>
        public const int FirstImmunity = 125, LastImmunity = 146;

        /// <summary>A new, empty payload for a feedback id, or null for an id not listed.</summary>
        public static INwnStruct? Create(long id) => id switch
        {
            1 => new FeedbackCombatDamageImmunity(),
            2 => new FeedbackCombatDamageResistance(),
            3 => new FeedbackCombatDamageResistanceRemaining(),
            4 => new FeedbackCombatDamageReduction(),
            5 => new FeedbackCombatDamageReductionRemaining(),
            6 => new FeedbackCombatSpellImmunity(),
            7 => new FeedbackCombatSpellLevelAbsorption(),
            8 => new FeedbackCombatSpellLevelAbsorptionRemaining(),
            9 => new FeedbackCombatWeaponNotEffective(),
            10 => new FeedbackCombatEpicDodgeAttackEvaded(),
            11 => new FeedbackCombatMassiveDamage(),
            12 => new FeedbackDamageHealed(),
            13 => new FeedbackExperienceGained(),
            14 => new FeedbackExperienceLost(),
            15 => new FeedbackStatsLevelUp(),
            16 => new FeedbackRestFinishedRest(),
            17 => new FeedbackRestCancelRest(),
            20 => new FeedbackPartyNewLeader(),
            21 => new FeedbackPartyMemberKicked(),
            22 => new FeedbackPartyKickedYou(),
            23 => new FeedbackPartyAlreadyConsidering(),
            24 => new FeedbackPartyAlreadyInvolved(),
            25 => new FeedbackPartySentInvitation(),
            26 => new FeedbackPartyReceivedInvitation(),
            27 => new FeedbackPartyJoined(),
            28 => new FeedbackPartyInvitationIgnored(),
            29 => new FeedbackPartyYouIgnoredInvitation(),
            30 => new FeedbackPartyInvitationRejected(),
            31 => new FeedbackPartyYouRejectedInvitation(),
            32 => new FeedbackPartyInvitationExpired(),
            33 => new FeedbackPartyLeftParty(),
            34 => new FeedbackPartyYouLeft(),
            35 => new FeedbackPartyCannotLeaveTheOneParty(),
            36 => new FeedbackPartyCannotKickFromTheOneParty(),
            37 => new FeedbackPartyYouInvitedNonSingleton(),
            38 => new FeedbackGuiOnlyPartyLeaderMayClick(),
            39 => new FeedbackPvpReactionDislikesYou(),
            40 => new FeedbackItemReceived(),
            41 => new FeedbackItemLost(),
            42 => new FeedbackItemGoldGained(),
            43 => new FeedbackItemGoldLost(),
            44 => new FeedbackObjectLocked(),
            45 => new FeedbackObjectSpecialKey(),
            46 => new FeedbackSendMessageToPc(),
            47 => new FeedbackSendMessageToPcStrref(),
            >= FirstImmunity and <= LastImmunity => new FeedbackCombatImmunity(),
            _ => null,
        };

        public override void Read(NwnReader r)
        {
            long id = r.ReadInteger(NwnWireType.Word);
            var payload = Create(id) ?? throw new NwnWireException($"payload: unknown variant {id}");
            payload.Read(r);
            Payload = new NwnTagged(id, payload);
        }

        /// <summary>
        /// The payload must be the struct its tag selects; another struct, or an unknown tag,
        /// throws before anything is written.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            if (Create(Payload.Tag)?.GetType() != Payload.Value?.GetType())
                throw new NwnWireException($"payload: {Payload.Value?.GetType().Name ?? "null"} is not variant {Payload.Tag}");
            w.WriteInteger(NwnWireType.Word, Payload.Tag);
            w.WriteStruct((INwnStruct)Payload.Value);
        }
    }

    /// <summary>
    /// A feedback notice whose text the server has already put together: the feedback id and the
    /// finished line.
    /// </summary>
    public sealed class ClientSideMessageFeedbackString : NwnMessage
    {
        public const byte MajorId = 18;
        public const byte MinorId = 18;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("feedback_id")] public ushort FeedbackId { get; set; }
        [NwnField("text")] public string Text { get; set; } = "";

        public override void Read(NwnReader r)
        {
            FeedbackId = r.ReadWord();
            Text = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteWord(FeedbackId);
            w.WriteString(Text);
        }
    }

    /// <summary>
    /// The item a notice names. Both parts are optional, each behind a presence bool: the base
    /// item (a <c>baseitems</c> 2DA row), then the name, whose bool tag says plain text (0) or a
    /// localised string (1), as an item's own name travels.
    /// </summary>
    public sealed class ItemData : INwnStruct
    {
        [NwnField("base_item_id")] public uint? BaseItemId { get; set; }
        /// <summary>Tag 0: <see cref="string"/>; tag 1: <see cref="NwnLocString"/>. Null when no
        /// name was sent.</summary>
        [NwnField("name")] public NwnTagged? Name { get; set; }

        public void Read(NwnReader r)
        {
            BaseItemId = r.ReadBool() ? r.ReadDword() : null;
            if (!r.ReadBool())
            {
                Name = null;
                return;
            }
            long tag = r.ReadInteger(NwnWireType.Bool);
            Name = tag switch
            {
                0 => new NwnTagged(tag, r.ReadString()),
                1 => new NwnTagged(tag, r.ReadLocString()),
                _ => throw new NwnWireException($"name: unknown variant {tag}"),
            };
        }

        public void Write(NwnWriter w)
        {
            w.WriteBool(BaseItemId is not null);
            if (BaseItemId is { } id) w.WriteDword(id);
            w.WriteBool(Name is not null);
            if (Name is null) return;
            switch (Name.Tag)
            {
                case 0:
                    w.WriteInteger(NwnWireType.Bool, 0);
                    w.WriteString((string)Name.Value);
                    break;
                case 1:
                    w.WriteInteger(NwnWireType.Bool, 1);
                    w.WriteLocString((NwnLocString)Name.Value);
                    break;
                default:
                    throw new NwnWireException($"name: unknown variant {Name.Tag}");
            }
        }
    }

    /// <summary>Feedback ids 125 to 146: the target is immune to what the id names.</summary>
    public sealed class FeedbackCombatImmunity : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }

        public void Read(NwnReader r) => Target = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Feedback id 1: Damage of the flagged types absorbed by an immunity.</summary>
    public sealed class FeedbackCombatDamageImmunity : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("damage_flags")] public int DamageFlags { get; set; }
        [NwnField("absorbed_amount")] public int AbsorbedAmount { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            DamageFlags = r.ReadInt();
            AbsorbedAmount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(DamageFlags);
            w.WriteInt(AbsorbedAmount);
        }
    }

    /// <summary>Feedback id 2: Damage absorbed by a resistance.</summary>
    public sealed class FeedbackCombatDamageResistance : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("absorbed_amount")] public int AbsorbedAmount { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            AbsorbedAmount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(AbsorbedAmount);
        }
    }

    /// <summary>Feedback id 3: Damage absorbed by a resistance that can absorb only so much more.</summary>
    public sealed class FeedbackCombatDamageResistanceRemaining : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("absorbed_amount")] public int AbsorbedAmount { get; set; }
        [NwnField("remaining_amount")] public int RemainingAmount { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            AbsorbedAmount = r.ReadInt();
            RemainingAmount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(AbsorbedAmount);
            w.WriteInt(RemainingAmount);
        }
    }

    /// <summary>Feedback id 4: Damage absorbed by damage reduction.</summary>
    public sealed class FeedbackCombatDamageReduction : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("absorbed_amount")] public int AbsorbedAmount { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            AbsorbedAmount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(AbsorbedAmount);
        }
    }

    /// <summary>Feedback id 5: Damage absorbed by damage reduction that can absorb only so much more.</summary>
    public sealed class FeedbackCombatDamageReductionRemaining : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("absorbed_amount")] public int AbsorbedAmount { get; set; }
        [NwnField("remaining_amount")] public int RemainingAmount { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            AbsorbedAmount = r.ReadInt();
            RemainingAmount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(AbsorbedAmount);
            w.WriteInt(RemainingAmount);
        }
    }

    /// <summary>Feedback id 6: The target is immune to a spell (a <c>spells</c> 2DA row).</summary>
    public sealed class FeedbackCombatSpellImmunity : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("spell_id")] public int SpellId { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            SpellId = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(SpellId);
        }
    }

    /// <summary>Feedback id 7: Spell levels absorbed.</summary>
    public sealed class FeedbackCombatSpellLevelAbsorption : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("absorbed_spell_levels")] public int AbsorbedSpellLevels { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            AbsorbedSpellLevels = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(AbsorbedSpellLevels);
        }
    }

    /// <summary>Feedback id 8: Spell levels absorbed, and how many more can be.</summary>
    public sealed class FeedbackCombatSpellLevelAbsorptionRemaining : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("absorbed_spell_levels")] public int AbsorbedSpellLevels { get; set; }
        [NwnField("remaining_spell_levels")] public int RemainingSpellLevels { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            AbsorbedSpellLevels = r.ReadInt();
            RemainingSpellLevels = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(AbsorbedSpellLevels);
            w.WriteInt(RemainingSpellLevels);
        }
    }

    /// <summary>Feedback id 9: The weapon does no harm to the target.</summary>
    public sealed class FeedbackCombatWeaponNotEffective : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 10: The target dodged an attack.</summary>
    public sealed class FeedbackCombatEpicDodgeAttackEvaded : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }

        public void Read(NwnReader r) => Target = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Feedback id 11: The target took massive damage.</summary>
    public sealed class FeedbackCombatMassiveDamage : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }

        public void Read(NwnReader r) => Target = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Feedback id 12: The target was healed.</summary>
    public sealed class FeedbackDamageHealed : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }
        [NwnField("amount")] public int Amount { get; set; }

        public void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            Amount = r.ReadInt();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteInt(Amount);
        }
    }

    /// <summary>Feedback id 13: Experience gained.</summary>
    public sealed class FeedbackExperienceGained : INwnStruct
    {
        [NwnField("experience")] public int Experience { get; set; }

        public void Read(NwnReader r) => Experience = r.ReadInt();
        public void Write(NwnWriter w) => w.WriteInt(Experience);
    }

    /// <summary>Feedback id 14: Experience lost.</summary>
    public sealed class FeedbackExperienceLost : INwnStruct
    {
        [NwnField("experience")] public int Experience { get; set; }

        public void Read(NwnReader r) => Experience = r.ReadInt();
        public void Write(NwnWriter w) => w.WriteInt(Experience);
    }

    /// <summary>Feedback id 15: The player has enough experience for a new level.</summary>
    public sealed class FeedbackStatsLevelUp : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 16: The player finished resting.</summary>
    public sealed class FeedbackRestFinishedRest : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 17: The player's rest was cut short.</summary>
    public sealed class FeedbackRestCancelRest : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 20: The party has a new leader.</summary>
    public sealed class FeedbackPartyNewLeader : INwnStruct
    {
        [NwnField("leader")] public uint Leader { get; set; }

        public void Read(NwnReader r) => Leader = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Leader);
    }

    /// <summary>Feedback id 21: A member was kicked from the party.</summary>
    public sealed class FeedbackPartyMemberKicked : INwnStruct
    {
        [NwnField("member")] public uint Member { get; set; }

        public void Read(NwnReader r) => Member = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Member);
    }

    /// <summary>Feedback id 22: The player was kicked from the party.</summary>
    public sealed class FeedbackPartyKickedYou : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 23: The target is already considering an invitation.</summary>
    public sealed class FeedbackPartyAlreadyConsidering : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }

        public void Read(NwnReader r) => Target = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Feedback id 24: The target is already in party negotiations.</summary>
    public sealed class FeedbackPartyAlreadyInvolved : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }

        public void Read(NwnReader r) => Target = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Feedback id 25: The player invited someone.</summary>
    public sealed class FeedbackPartySentInvitation : INwnStruct
    {
        [NwnField("invitee")] public uint Invitee { get; set; }

        public void Read(NwnReader r) => Invitee = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Invitee);
    }

    /// <summary>Feedback id 26: Someone invited the player.</summary>
    public sealed class FeedbackPartyReceivedInvitation : INwnStruct
    {
        [NwnField("inviter")] public uint Inviter { get; set; }

        public void Read(NwnReader r) => Inviter = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Inviter);
    }

    /// <summary>Feedback id 27: Someone joined the party.</summary>
    public sealed class FeedbackPartyJoined : INwnStruct
    {
        [NwnField("member")] public uint Member { get; set; }

        public void Read(NwnReader r) => Member = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Member);
    }

    /// <summary>Feedback id 28: The invitee ignores the player's invitation.</summary>
    public sealed class FeedbackPartyInvitationIgnored : INwnStruct
    {
        [NwnField("invitee")] public uint Invitee { get; set; }

        public void Read(NwnReader r) => Invitee = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Invitee);
    }

    /// <summary>Feedback id 29: The player ignored an invitation.</summary>
    public sealed class FeedbackPartyYouIgnoredInvitation : INwnStruct
    {
        [NwnField("inviter")] public uint Inviter { get; set; }

        public void Read(NwnReader r) => Inviter = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Inviter);
    }

    /// <summary>Feedback id 30: The invitee rejected the player's invitation.</summary>
    public sealed class FeedbackPartyInvitationRejected : INwnStruct
    {
        [NwnField("invitee")] public uint Invitee { get; set; }

        public void Read(NwnReader r) => Invitee = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Invitee);
    }

    /// <summary>Feedback id 31: The player rejected an invitation.</summary>
    public sealed class FeedbackPartyYouRejectedInvitation : INwnStruct
    {
        [NwnField("inviter")] public uint Inviter { get; set; }

        public void Read(NwnReader r) => Inviter = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Inviter);
    }

    /// <summary>Feedback id 32: An invitation expired unanswered.</summary>
    public sealed class FeedbackPartyInvitationExpired : INwnStruct
    {
        [NwnField("invitee")] public uint Invitee { get; set; }

        public void Read(NwnReader r) => Invitee = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Invitee);
    }

    /// <summary>Feedback id 33: A member left the party.</summary>
    public sealed class FeedbackPartyLeftParty : INwnStruct
    {
        [NwnField("member")] public uint Member { get; set; }

        public void Read(NwnReader r) => Member = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Member);
    }

    /// <summary>Feedback id 34: The player left the party.</summary>
    public sealed class FeedbackPartyYouLeft : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 35: The module allows one party only, which no one can leave.</summary>
    public sealed class FeedbackPartyCannotLeaveTheOneParty : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 36: The module allows one party only, from which no one can be kicked.</summary>
    public sealed class FeedbackPartyCannotKickFromTheOneParty : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 37: The invited creature is already in another party.</summary>
    public sealed class FeedbackPartyYouInvitedNonSingleton : INwnStruct
    {
        [NwnField("target")] public uint Target { get; set; }

        public void Read(NwnReader r) => Target = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Feedback id 38: Only the party leader may use that control.</summary>
    public sealed class FeedbackGuiOnlyPartyLeaderMayClick : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 39: A player now dislikes the player.</summary>
    public sealed class FeedbackPvpReactionDislikesYou : INwnStruct
    {
        [NwnField("creature")] public uint Creature { get; set; }

        public void Read(NwnReader r) => Creature = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(Creature);
    }

    /// <summary>Feedback id 40: The player received an item.</summary>
    public sealed class FeedbackItemReceived : INwnStruct
    {
        [NwnField("item")] public ItemData Item { get; set; } = new();

        public void Read(NwnReader r) => Item = r.ReadStruct<ItemData>();
        public void Write(NwnWriter w) => w.WriteStruct(Item);
    }

    /// <summary>Feedback id 41: The player lost an item.</summary>
    public sealed class FeedbackItemLost : INwnStruct
    {
        [NwnField("item")] public ItemData Item { get; set; } = new();

        public void Read(NwnReader r) => Item = r.ReadStruct<ItemData>();
        public void Write(NwnWriter w) => w.WriteStruct(Item);
    }

    /// <summary>Feedback id 42: The player gained gold.</summary>
    public sealed class FeedbackItemGoldGained : INwnStruct
    {
        [NwnField("gold_amount")] public int GoldAmount { get; set; }

        public void Read(NwnReader r) => GoldAmount = r.ReadInt();
        public void Write(NwnWriter w) => w.WriteInt(GoldAmount);
    }

    /// <summary>Feedback id 43: The player lost gold.</summary>
    public sealed class FeedbackItemGoldLost : INwnStruct
    {
        [NwnField("gold_amount")] public int GoldAmount { get; set; }

        public void Read(NwnReader r) => GoldAmount = r.ReadInt();
        public void Write(NwnWriter w) => w.WriteInt(GoldAmount);
    }

    /// <summary>Feedback id 44: The object is locked.</summary>
    public sealed class FeedbackObjectLocked : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 45: The object needs a special key.</summary>
    public sealed class FeedbackObjectSpecialKey : INwnStruct
    {
        // no body
        public void Read(NwnReader r) { }
        public void Write(NwnWriter w) { }
    }

    /// <summary>Feedback id 46: A script's message to the player, as text.</summary>
    public sealed class FeedbackSendMessageToPc : INwnStruct
    {
        [NwnField("message")] public string Message { get; set; } = "";

        public void Read(NwnReader r) => Message = r.ReadString();
        public void Write(NwnWriter w) => w.WriteString(Message);
    }

    /// <summary>Feedback id 47: A script's message to the player, as a talk-table reference.</summary>
    public sealed class FeedbackSendMessageToPcStrref : INwnStruct
    {
        [NwnField("strref")] public int Strref { get; set; }

        public void Read(NwnReader r) => Strref = r.ReadInt();
        public void Write(NwnWriter w) => w.WriteInt(Strref);
    }
}
