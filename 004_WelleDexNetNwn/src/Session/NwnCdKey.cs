using System.Security.Cryptography;
using System.Text;
using static WelleDex.Aurora.Text;

namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// The player's own CD key, as the player enters it: the public part the client announces
/// (BNXI, BNCS) and the private part that only ever leaves hashed, as the answer to the server's
/// challenge (BNVS). The server checks the answer.
/// </summary>
/// <param name="PublicKey">The public part, sent as is.</param>
/// <param name="PrivateKey">The private part, never sent.</param>
public sealed record NwnCdKey(string PublicKey, string PrivateKey)
{
    /// <summary>The answer to the server's CD-key challenge: <see cref="Md5Hex"/> of the private
    /// key's bytes followed by the challenge, as the session answers its password challenges.</summary>
    public byte[] ChallengeResponse(byte[] cdKeyChallenge)
    {
        var key = Windows1252.GetBytes(PrivateKey);
        return Md5Hex([.. key, .. cdKeyChallenge]);
    }

    /// <summary>The MD5 digest of <paramref name="data"/> as 32 lower-case ASCII hex digits.</summary>
    public static byte[] Md5Hex(byte[] data) => Encoding.ASCII.GetBytes(Convert.ToHexStringLower(MD5.HashData(data)));
}
