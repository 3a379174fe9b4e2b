namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Server → client: auth result.
/// </summary>
/// <remarks>
/// Layout: <c>U16(0) u8(Status)</c>, then by status:
/// 'R' → <c>u8(ResultCode)</c>; 'P' → <c>u8len GamePasswordChallenge u8len CdKeyChallenge
/// u8len MasterPasswordChallenge</c>; any other status → <c>u8len CdKeyChallenge
/// u8len MasterPasswordChallenge</c>.
/// </remarks>
/// <param name="Status">
/// <see cref="Rejected"/>, <see cref="PasswordRequired"/>, or <see cref="Accepted"/>.
/// </param>
/// <param name="Rejection">Result code when <paramref name="Status"/> is <see cref="Rejected"/>.</param>
/// <param name="GamePasswordChallenge">Nonce for the game password response.</param>
/// <param name="MasterPasswordChallenge">Nonce for the master password response.</param>
public sealed record BncrPacket(
    char Status,
    NwnAuthResult Rejection,
    byte[] GamePasswordChallenge,
    byte[] CdKeyChallenge,
    byte[] MasterPasswordChallenge) : NwnPacket
{
    /// <summary>
    /// BNCR status byte: authentication rejected (followed by a result code).
    /// </summary>
    public const char Rejected = 'R';

    /// <summary>
    /// BNCR status byte: a game password is required (continue with BNVS).
    /// </summary>
    public const char PasswordRequired = 'P';

    /// <summary>
    /// BNCR status byte: authentication accepted (continue with BNVS).
    /// </summary>
    public const char Accepted = 'V';

    public override string Head => "BNCR";

    protected override void WriteBody(PacketWriter w)
    {
        w.U16(0).U8((byte)Status);
        // A rejection writes only the result code; the challenge arrays are not sent.
        if (Status == Rejected) w.U8((byte)Rejection);
        else
        {
            // Only 'P' carries the game-password challenge, so 'V' and any other non-'R' status
            // start with the CD-key challenge.
            if (Status == PasswordRequired) w.Bytes8(GamePasswordChallenge);
            w.Bytes8(CdKeyChallenge).Bytes8(MasterPasswordChallenge);
        }
    }

    internal static BncrPacket Read(PacketReader r)
    {
        r.U16();
        // The byte is cast straight to char, so any value is taken as a status.
        var st = (char)r.U8();
        // Rejected packets get empty challenge arrays rather than null.
        if (st == Rejected) return new BncrPacket(st, (NwnAuthResult)r.U8(), [], [], []);
        var gp = st == PasswordRequired ? r.Bytes8() : [];
        // For any status other than 'R', Rejection is left at its default.
        return new BncrPacket(st, default, gp, r.Bytes8(), r.Bytes8());
    }
}
