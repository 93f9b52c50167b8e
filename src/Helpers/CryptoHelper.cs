using System.Security.Cryptography;
using System.Text;

namespace ObviRo.Helpers;

public static class CryptoHelper
{
    /// <summary>
    /// The answer to a host's challenge: HMAC-SHA256 of the nonce keyed by the password, as
    /// lowercase hex. Both sides compute it; the password never goes on the wire.
    /// </summary>
    public static string ChallengeResponse(string password, string nonce)
    {
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(nonce));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }
}
