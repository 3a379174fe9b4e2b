/*
 * Defines the server-to-client messages under major id 36 that open or close popup panels on the
 * client. Each is a sealed NwnMessage whose Major, Minor and Direction identify it, and whose Read
 * and Write handle only the payload. Read and Write in each class visit the fields in the same
 * order, so the bytes one writes are the bytes the other expects. Reordering either side alone
 * would misalign every later field.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// PopupGuiPanel.
/// </summary>
public static class PopupGuiPanelMessages
{
	/// <summary>
	/// The payload is two bools, a dword and a string, in that order. StringOverride starts as an
	/// empty string, so Write is never handed null unless a caller assigns it.
	/// </summary>
	public sealed class PopUpGUIPanelPopUpPlayerDeathPanel : NwnMessage
	{
		public const byte MajorId = 36;
		public const byte MinorId = 1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("respawn_button")]
		public bool RespawnButton { get; set; }
		[NwnField("wait_for_help_button")]
		public bool WaitForHelpButton { get; set; }
		[NwnField("string_reference")]
		public uint StringReference { get; set; }
		[NwnField("string_override")]
		public string StringOverride { get; set; } = "";

		public override void Read(NwnReader r) { RespawnButton = r.ReadBool(); WaitForHelpButton = r.ReadBool(); StringReference = r.ReadDword(0); StringOverride = r.ReadString(); }
		public override void Write(NwnWriter w) { w.WriteBool(RespawnButton); w.WriteBool(WaitForHelpButton); w.WriteDword(StringReference, 0); w.WriteString(StringOverride); }
	}

	/// <summary>
	/// Carries no payload: Read and Write are empty, so the message is identified entirely by major
	/// 36, minor 2.
	/// </summary>
	public sealed class PopUpGUIPanelDestroyPlayerDeathPanel : NwnMessage
	{
		public const byte MajorId = 36;
		public const byte MinorId = 2;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		public override void Read(NwnReader r) { }
		public override void Write(NwnWriter w) { }
	}

	public sealed class PopUpGUIPanelPopUpPartyInvitationReceivedPanel : NwnMessage
	{
		public const byte MajorId = 36;
		public const byte MinorId = 3;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("inviter")]
		public string Inviter { get; set; } = "";

		public override void Read(NwnReader r) { Inviter = r.ReadString(); }
		public override void Write(NwnWriter w) { w.WriteString(Inviter); }
	}

	public sealed class PopUpGUIPanelPopUpOtherPlayerPanel : NwnMessage
	{
		public const byte MajorId = 36;
		public const byte MinorId = 4;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("gui_panel")]
		public int GuiPanel { get; set; }

		public override void Read(NwnReader r) { GuiPanel = r.ReadInt(0); }
		public override void Write(NwnWriter w) { w.WriteInt(GuiPanel, 0); }
	}
}
