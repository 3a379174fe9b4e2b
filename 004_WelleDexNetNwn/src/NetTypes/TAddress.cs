using System;
using System.Runtime.InteropServices;

namespace WelleDex.Net.Nwn.NetTypes;

[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 20)]
public unsafe partial struct TAddress
{
    /// <summary>
    /// This must equal the Size in the StructLayout attribute, and every view below lies within
    /// these 20 bytes.
    /// </summary>
    public const int SizeOf = 20;

    /// _mData entries 16-19: 0/3=network pointer, 1=NwnPlayerName/objectId, 2=uint32 counter
    [FieldOffset(16)]  public fixed byte MData16[4];

    // Overlapping typed views of the 20-byte composite.
    // Layout: [u32 type][u32 histCtr][u32 histMax][byte[8]][4-byte tail].
    // For type==1 (object-id flat), bytes 16..19 are the low 32 bits of SessionNum.
    [FieldOffset( 0)]  public uint Type;
    [FieldOffset( 4)]  public uint HistCtr;
    [FieldOffset( 8)]  public uint HistMax;
    [FieldOffset(12)]  public ulong MData8;              // bytes 12..19 (type==1 => SessionNum)

    [FieldOffset(12)]  public fixed byte MData12[4];     // start of tail
    /// <summary>
    /// This overlaps MData16 and bytes 16..19 of MData8, so writing one changes the others.
    /// </summary>
    [FieldOffset(16)]  public uint ObjectLow;            // When type == 1, low 32 bits of player object-id
}
