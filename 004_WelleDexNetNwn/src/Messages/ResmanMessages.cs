/*
 * Defines the resource manager messages under major id 52, which override, reload, save or
 * acknowledge resources and TLK strings. Several layouts are conditional: an action or operation
 * value read earlier in the payload decides whether later fields exist. Read and Write test the
 * same condition through NwnCond so they stay symmetric. Lists are sent as a count followed by
 * that many items, and nested payloads implement INwnStruct so they go through ReadStruct and
 * WriteStruct.
 */
using WelleDex.Net.Nwn.Wire;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Resource manager messages.
/// </summary>
public static class ResmanMessages
{
	/// <summary>
	/// Resource manager overrides.
	/// </summary>
	public sealed class ResmanOverride : NwnMessage
	{
		public const byte MajorId = 52;
		public const byte MinorId = 1;

		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("action")]
		public ResmanOverrideAction Action { get; set; }
		[NwnField("restype")]
		public short Restype { get; set; }
		[NwnField("name")]
		public string Name { get; set; } = "";
		[NwnField("new_name")]
		public string NewName { get; set; } = "";

		/// <summary>
		/// Reads the action as a Char-width integer and casts it to the enum; the cast itself does
		/// not reject a value matching neither member. NewName is read only when the action is
		/// Store and is reset to empty otherwise, so a reused instance keeps no stale name.
		/// </summary>
		public override void Read(NwnReader r)
		{
			Action = (ResmanOverrideAction)r.ReadInteger(NwnWireType.Char);
			Restype = r.ReadShort();
			Name = r.ReadResRef();
			if (NwnCond.L(Action) == (long)ResmanOverrideAction.Store)
			{
				NewName = r.ReadResRef();
			}
			else
			{
				NewName = "";
			}
		}

		public override void Write(NwnWriter w)
		{
			w.WriteInteger(NwnWireType.Char, (long)Action);
			w.WriteShort(Restype);
			w.WriteResRef(Name);
			// Must test the same condition as Read. Writing NewName for a Remove action would
			// leave bytes the reader does not consume.
			if (NwnCond.L(Action) == (long)ResmanOverrideAction.Store)
			{
				w.WriteResRef(NewName);
			}
		}
	}

	public enum ResmanOverrideAction : long
	{
		Store = 83,
		Remove = 67,
	}

	/// <summary>
	/// Resource manager TLK overrides.
	/// </summary>
	public sealed class ResmanTlkOverride : NwnMessage
	{
		public const byte MajorId = 52;
		public const byte MinorId = 2;

		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("strref")]
		public uint Strref { get; set; }
		[NwnField("value")]
		public string Value { get; set; } = "";

		public override void Read(NwnReader r)
		{
			Strref = r.ReadDword(0);
			Value = r.ReadString();
		}

		public override void Write(NwnWriter w)
		{
			w.WriteDword(Strref, 0);
			w.WriteString(Value);
		}
	}

	public sealed class ResmanTlkOverrideList : NwnMessage
	{
		public const byte MajorId = 52;
		public const byte MinorId = 3;

		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("overrides")]
		public List<(uint, string)> Overrides { get; set; } = new List<(uint, string)>();

		/// <summary>
		/// Reads a dword count, then that many dword and string pairs. A count of zero yields an
		/// empty list.
		/// </summary>
		public override void Read(NwnReader r)
		{
			int len = (int)r.ReadInteger(NwnWireType.Dword);
			int n = len;
			List<(uint, string)> list = new List<(uint, string)>();
			for (int i = 0; i < n; i++)
			{
				(uint, string) item;
				uint a = r.ReadDword();
				string b = r.ReadString();
				item = (a, b);
				list.Add(item);
			}
			Overrides = list;
		}

		public override void Write(NwnWriter w)
		{
			w.WriteInteger(NwnWireType.Dword, Overrides.Count);
			foreach ((uint, string) item in Overrides)
			{
				(uint, string) _ = item;
				w.WriteDword(_.Item1);
				w.WriteString(_.Item2);
			}
		}
	}

	public sealed class ResmanReloadResources : NwnMessage
	{
		public const byte MajorId = 52;
		public const byte MinorId = 4;

		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.Both;

		[NwnField("bits")]
		public Bits BitsValue { get; set; }

		public override void Read(NwnReader r) { BitsValue = (Bits)r.ReadInteger(NwnWireType.Dword); }
		public override void Write(NwnWriter w) { w.WriteInteger(NwnWireType.Dword, (long)BitsValue); }

		/// <summary>
		/// Each flag occupies a distinct bit, so several reloads can be requested in one message by
		/// combining them. For example, ReloadRules | ReloadTlk is sent as 0x11.
		/// </summary>
		[Flags]
		public enum Bits : long
		{
			ReloadRules = 0x1,
			ReloadTextures = 0x2,
			ReloadCursors = 0x4,
			ReloadModels = 0x8,
			ReloadTlk = 0x10,
			ReloadPalettes = 0x20,
			ReloadShaders = 0x40,
			ReloadWalkableSellarenls = 0x80,
			DumpResources = 0x100,
			ReloadNui = 0x200,
			ReloadTilesets = 0x400,
		}
	}

	public sealed class ResmanSaveResources : NwnMessage
	{
		public const byte MajorId = 52;
		public const byte MinorId = 5;

		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("resources")]
		public List<Resource> Resources { get; set; } = new List<Resource>();

		public override void Read(NwnReader r)
		{
			int len = (int)r.ReadInteger(NwnWireType.Dword);
			int n = len;
			List<Resource> list = new List<Resource>();
			for (int i = 0; i < n; i++)
			{
				Resource item = r.ReadStruct<Resource>();
				list.Add(item);
			}
			Resources = list;
		}

		public override void Write(NwnWriter w)
		{
			w.WriteInteger(NwnWireType.Dword, Resources.Count);
			foreach (Resource item in Resources)
			{
				w.WriteStruct(item);
			}
		}

		public sealed class Resource : INwnStruct
		{
			[NwnField("name")]
			public string Name { get; set; } = "";
			[NwnField("restype")]
			public short Restype { get; set; }
			[NwnField("operation")]
			public ResourceOp Operation { get; set; }
			[NwnField("store")]
			public Store? StoreValue { get; set; }

			/// <summary>
			/// A Store operation is followed by a nested Store struct. For Delete or any other
			/// value nothing follows, and StoreValue is null.
			/// </summary>
			public void Read(NwnReader r)
			{
				Name = r.ReadResRef();
				Restype = r.ReadShort();
				Operation = (ResourceOp)r.ReadInteger(NwnWireType.Dword);
				if (NwnCond.L(Operation) == (long)ResourceOp.Store)
				{
					StoreValue = r.ReadStruct<Store>();
				}
				else
				{
					StoreValue = null;
				}
			}

			public void Write(NwnWriter w)
			{
				w.WriteResRef(Name);
				w.WriteShort(Restype);
				w.WriteInteger(NwnWireType.Dword, (long)Operation);
				if (NwnCond.L(Operation) == (long)ResourceOp.Store)
				{
					// StoreValue must be set whenever Operation is Store. The null-forgiving
					// operator does not check this.
					w.WriteStruct(StoreValue!);
				}
			}

			public sealed class Store : INwnStruct
			{
				[NwnField("flags")]
				public uint Flags { get; set; }
				[NwnField("data")]
				public byte[] Data { get; set; } = Array.Empty<byte>();
				[NwnField("sha1")]
				public byte[]? Sha1 { get; set; }

				/// <summary>
				/// Reads the flags, a dword length and the data bytes. A SHA-1 buffer follows only
				/// when the StoreNwsync bit is set in Flags; otherwise Sha1 is cleared to null.
				/// </summary>
				public void Read(NwnReader r)
				{
					Flags = r.ReadDword();
					int len = (int)r.ReadInteger(NwnWireType.Dword);
					Data = r.ReadVoid();
					if (NwnCond.Flag(Flags, (long)ResourceOpFlag.StoreNwsync))
					{
						Sha1 = r.ReadVoid();
					}
					else
					{
						Sha1 = null;
					}
				}

				/// <summary>
				/// Writes Data.Length as the length field before the bytes. Sha1 must be non-null
				/// whenever Flags has the StoreNwsync bit, since it is written under the same test
				/// Read uses.
				/// </summary>
				public void Write(NwnWriter w)
				{
					w.WriteDword(Flags);
					w.WriteInteger(NwnWireType.Dword, Data.Length);
					w.WriteVoid(Data);
					if (NwnCond.Flag(Flags, (long)ResourceOpFlag.StoreNwsync))
					{
						w.WriteVoid(Sha1!);
					}
				}
			}
		}
	}

	public enum ResourceOp : long
	{
		Store = 0,
		Delete = 1,
	}

	[Flags]
	public enum ResourceOpFlag : long
	{
		StoreNwsync = 0x1,
	}

	public sealed class ResmanResourcesReceived : NwnMessage
	{
		public const byte MajorId = 52;
		public const byte MinorId = 6;

		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		[NwnField("opaque")]
		public uint Opaque { get; set; }
		[NwnField("resources")]
		public List<byte> Resources { get; set; } = new List<byte>();

		/// <summary>
		/// Reads an opaque dword, then a word-sized count and that many single bytes. Math.Max
		/// clamps the list capacity at zero, so a negative count cannot make the constructor throw,
		/// and the loop then adds nothing.
		/// </summary>
		public override void Read(NwnReader r)
		{
			Opaque = r.ReadDword();
			int len = (int)r.ReadInteger(NwnWireType.Word);
			int n = len;
			List<byte> list = new List<byte>(Math.Max(0, n));
			for (int i = 0; i < n; i++)
			{
				byte item = r.ReadByte();
				list.Add(item);
			}
			Resources = list;
		}

		public override void Write(NwnWriter w)
		{
			w.WriteDword(Opaque);
			// The count goes out as a word, so the list length must fit that width.
			w.WriteInteger(NwnWireType.Word, Resources.Count);
			foreach (byte item in Resources)
			{
				w.WriteByte(item);
			}
		}
	}
}
