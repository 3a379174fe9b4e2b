/*
 * Declares a set of update flags for objects and creatures, and a visual-effect update record that
 * reads and writes itself through the wire reader and writer. The record has two optional fields,
 * the creator id and the body node. Each is on the wire only when the "visualeffects" table's
 * Type_FD column, for the row given by the effect id, is "B" or "P". Read and Write therefore make
 * the same table lookup in the same field order, so both sides agree on the layout.
 */
using System.Collections.Frozen;
using WelleDex.Content;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Wire.NwnCond;
namespace WelleDex.Net.Nwn.Messages;

public static class GameObjUpdateSharedMessages
{

	[System.Flags]
	public enum GameObjUpdateType : long	{
		ObjectPositionFlag = 0b1,
		ObjectOrientationFlag = 0b10,
		ObjectAnimationFlag = 0b100,
		ObjectVisualEffectFlag = 0b1000,
		ObjectTrapsAndLocksFlag = 0b10000,
		ObjectPortraitFlag = 0b100000,
		ObjectNameFlag = 0x80000,
		ObjectVisualTransformFlag = 0x100000,
		ObjectSellarenlShaderParametersFlag = 0x200000,
		ObjectUiFeedbackFlag = 0x400000,
		ObjectTexturesFlag = 0x800000,
		ObjectAnimationReplaceFlag = 0x1000000,
		CreatureAistateFlag = 0b1000000,
		CreaturePathCutFlag = 0b10000000,
		CreatureMoveRateFlag = 0b100000000,
		CreaturePartymemberPositionFlag = 0b1000000000,
		CreatureHitPointsFlag = 0b10000000000,
		CreatureDamageLevelFlag = 0b100000000000,
		CreaturePrimaryAttributesFlag = 0b1000000000000,
		CreatureMasterAndAssociatesFlag = 0b10000000000000,
		CreaturePcPartyStatusFlag = 0b100000000000000,
		CreaturePerceptionToPlayerFlag = 0b1000000000000000,
		CreatureNewpartymemberFlag = 0b10000000000000000,
		CreatureAssociateStateFlag = 0b100000000000000000,
		CreaturePartymemberAreaFlag = 0b1000000000000000000,
	}




	public sealed class VisualEffectUpdate : Wire.INwnStruct
	{
		[NwnField("change_type")]
		public byte ChangeType { get; set; } = default;
		[NwnField("effect_id")]
		public ushort EffectId { get; set; } = default;
		[NwnField("creator_id")]
		public uint? CreatorId { get; set; } = default;
		[NwnField("body_node")]
		public byte? BodyNode { get; set; } = default;
		[NwnField("vt")]
		public NetTypesMessages.VisualTransformData Vt { get; set; } = new();

		/// <summary>
		/// EffectId must be read before the two conditional fields, because their presence is
		/// looked up from the table row it selects.
		/// </summary>
		public void Read(NwnReader r)
		{
			ChangeType = r.ReadByte(0);
			EffectId = r.ReadWord();
			if (InSet(r.Context.TwoDA("visualeffects", Row(EffectId), "Type_FD"), ["B", "P"])) CreatorId = r.ReadObjectId(); else CreatorId = null;
			if (InSet(r.Context.TwoDA("visualeffects", Row(EffectId), "Type_FD"), ["B", "P"])) BodyNode = r.ReadByte(0); else BodyNode = null;
			Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
		}

		public void Write(NwnWriter w)
		{
			w.WriteByte(ChangeType, 0);
			w.WriteWord(EffectId);
			// The same table check as in Read decides what is written. A null value still writes 0
			// when the row type is "B" or "P", and a set value is dropped when it is not.
			if (InSet(w.Context.TwoDA("visualeffects", Row(EffectId), "Type_FD"), ["B", "P"])) w.WriteObjectId(CreatorId.GetValueOrDefault());
			if (InSet(w.Context.TwoDA("visualeffects", Row(EffectId), "Type_FD"), ["B", "P"])) w.WriteByte(BodyNode.GetValueOrDefault(), 0);
			w.WriteStruct(Vt);
		}
	}
}
