/*
 * Generates four-group recovery codes and checks a typed code against its stored hash, ignoring
 * case and separators.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelmeTro.Shared;

/// <summary>One-time recovery codes: shown once, only their SHA-256 hash is stored.</summary>
public static class RecoveryCode
{
    /// <summary>
    /// 32 symbols that leave out I, O, 0 and 1.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string Generate()
    {
        var chars = RandomNumberGenerator.GetItems<char>(Alphabet, 16);
        // Sixteen random characters cut into four groups of four, e.g. ABCD-EFGH-JKLM-NPQR.
        return string.Join('-', Enumerable.Range(0, 4).Select(i => new string(chars, i * 4, 4)));
    }

    public static string Hash(string code) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(code))));

    public static bool Matches(string code, string? hash)
    {
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(hash)) return false;
        // Both Base64 strings are compared in fixed time.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Hash(code)), Encoding.UTF8.GetBytes(hash));
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "abcd efgh jklm npqr" hashes the same
    /// as "ABCD-EFGH-JKLM-NPQR".
    /// </summary>
    private static string Normalize(string code) =>
        new(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
