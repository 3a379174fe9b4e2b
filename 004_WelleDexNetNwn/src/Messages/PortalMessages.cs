/*
 * Defines the portal messages under major id 42: a server-to-client order carrying three strings
 * and a bool, and a client-to-server reply carrying one bool.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Portal.
/// </summary>
public static class PortalMessages
{
	public sealed class PortalActivatePortal : NwnMessage
	{
		public const byte MajorId = 42;
		public const byte MinorId = 1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("ip_address")]
		public string IpAddress { get; set; } = "";
		[NwnField("password")]
		public string Password { get; set; } = "";
		[NwnField("waypoint_tag")]
		public string WaypointTag { get; set; } = "";
		[NwnField("seamless")]
		public bool Seamless { get; set; }

		/// <summary>
		/// Reads three strings, then one bool. Write emits them in this same order, and swapping
		/// any two lines on one side alone would shift every later field.
		/// </summary>
		public override void Read(NwnReader r)
		{
			IpAddress = r.ReadString();
			Password = r.ReadString();
			WaypointTag = r.ReadString();
			Seamless = r.ReadBool();
		}
		public override void Write(NwnWriter w)
		{
			w.WriteString(IpAddress);
			w.WriteString(Password);
			w.WriteString(WaypointTag);
			w.WriteBool(Seamless);
		}
	}

	/// <summary>
	/// Travels in the opposite direction to PortalActivatePortal and carries a single bool.
	/// </summary>
	public sealed class PortalSuccess : NwnMessage
	{
		public const byte MajorId = 42;
		public const byte MinorId = 2;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		[NwnField("success")]
		public bool Success { get; set; }

		public override void Read(NwnReader r) { Success = r.ReadBool(); }
		public override void Write(NwnWriter w) { w.WriteBool(Success); }
	}
}
