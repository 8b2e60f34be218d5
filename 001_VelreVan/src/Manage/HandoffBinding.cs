using System.Security.Cryptography;
using System.Text;

namespace VelreVan.Manage;

/// <summary>
/// The per-launch secret material for a handoff: nonce, state and code
/// verifier, fresh on every attempt, base64url without padding. The raw
/// values must never be logged; <see cref="ToString"/> hides them.
/// </summary>
public sealed class HandoffBinding
{
    private HandoffBinding(string nonce, string state, string codeVerifier)
    {
        Nonce = nonce;
        State = state;
        CodeVerifier = codeVerifier;
    }

    public string Nonce { get; }
    public string State { get; }
    public string CodeVerifier { get; }
    public string CodeChallenge => Challenge(CodeVerifier);

    public override string ToString() => "HandoffBinding(***)";

    /// <summary>
    /// The SHA-256 hash is 32 bytes, so every challenge is 43 chars.
    /// </summary>
    public static string Challenge(string verifier) =>
        B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>24-byte nonce, 32-byte state, 48-byte verifier.</summary>
    public static HandoffBinding Generate() =>
        new(Token(24), Token(32), Token(48));

    /// <summary>n random bytes, base64url without padding.</summary>
    public static string Token(int bytes) => B64(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// Base64url without padding: 24 bytes give 32 chars, 32 bytes give 43 and 48 bytes give 64, so
    /// nonce and verifier fit the bridge's 16..128 and 43..128 checks.
    /// </summary>
    private static string B64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
