/*
 * Defines container-panel messages under major 25. Minor 1 appears twice and only the Direction
 * separates the two forms: the client form carries a container id, and the server form adds a bool
 * for opening in its own panel. Next-page and previous-page (minors 2 and 3) carry no payload.
 * Select-page (minor 4) goes server to client with a single page byte.
 */
using System.Collections.Frozen;
using WelleDex.Content;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Wire.NwnCond;
namespace WelleDex.Net.Nwn.Messages;

public static class GuiContainerMessages
{
	public sealed class GuiContainerStatus : NwnMessage
	{
		public const byte MajorId = (byte)25;
		public const byte MinorId = (byte)1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;
		[NwnField("container")]
		public uint Container { get; set; } = default;

		public override void Read(NwnReader r)
		{
			Container = r.ReadObjectId();
		}

		public override void Write(NwnWriter w)
		{
			w.WriteObjectId(Container);
		}
	}

	/// <summary>
	/// This form shares major 25 minor 1 with GuiContainerStatus, so choosing between them depends
	/// on the message's direction rather than its id.
	/// </summary>
	public sealed class GuiContainerStatusS2C : NwnMessage
	{
		public const byte MajorId = (byte)25;
		public const byte MinorId = (byte)1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;
		[NwnField("container")]
		public uint Container { get; set; } = default;
		[NwnField("open_in_own_panel")]
		public bool OpenInOwnPanel { get; set; } = default;

		public override void Read(NwnReader r)
		{
			Container = r.ReadObjectId();
			OpenInOwnPanel = r.ReadBool();
		}

		public override void Write(NwnWriter w)
		{
			w.WriteObjectId(Container);
			w.WriteBool(OpenInOwnPanel);
		}
	}

	public sealed class GuiContainerNextPage : NwnMessage
	{
		public const byte MajorId = (byte)25;
		public const byte MinorId = (byte)2;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		/// <summary>
		/// No payload: the major and minor ids alone carry the request, so Read consumes nothing
		/// and Write emits nothing.
		/// </summary>
		public override void Read(NwnReader r)
		{
		}

		public override void Write(NwnWriter w)
		{
		}
	}

	public sealed class GuiContainerPreviousPage : NwnMessage
	{
		public const byte MajorId = (byte)25;
		public const byte MinorId = (byte)3;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		public override void Read(NwnReader r)
		{
		}

		public override void Write(NwnWriter w)
		{
		}
	}

	public sealed class GuiContainerSelectPage : NwnMessage
	{
		public const byte MajorId = (byte)25;
		public const byte MinorId = (byte)4;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;
		/// <summary>
		/// One byte, so pages 0 to 255 can be addressed.
		/// </summary>
		[NwnField("page")]
		public byte Page { get; set; } = default;

		public override void Read(NwnReader r)
		{
			Page = r.ReadByte(0);
		}

		public override void Write(NwnWriter w)
		{
			w.WriteByte(Page, 0);
		}
	}
}
