using System.Security.Cryptography;
using System.Text;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// OAuth 2.0 PKCE pairs (RFC 7636, S256 method).
/// </summary>
public static class PkceCodes
{
    /// <summary>Generates a (verifier, S256 challenge, nonce) triple.</summary>
    public static (string Verifier, string Challenge, string Nonce) Generate()
    {
        // 32 random bytes encode to 43 characters, the shortest verifier RFC 7636 allows.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge hashes the verifier's ASCII text, not the raw bytes, as S256 requires.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var nonce = Base64Url(RandomNumberGenerator.GetBytes(16));
        return (verifier, challenge, nonce);
    }

    /// <summary>
    /// Base64url without padding keeps the values safe to put in a query string.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
