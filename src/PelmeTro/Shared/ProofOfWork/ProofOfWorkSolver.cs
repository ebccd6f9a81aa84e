/*
 * Brute-forces a nonce for a hash puzzle by counting up from zero, and counts the leading zero
 * bits of a hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelmeTro.Shared.ProofOfWork;

/// <summary>Finds a nonce such that SHA-256(challenge + nonce) starts with <c>difficulty</c> zero bits.</summary>
public static class ProofOfWorkSolver
{
    public static string Solve(string challenge, int difficulty)
    {
        // Unbounded loop: expected tries double with each bit of difficulty, e.g. 20 bits takes
        // about a million hashes; difficulty 0 returns "0".
        for (long nonce = 0; ; nonce++)
        {
            var candidate = nonce.ToString();
            if (LeadingZeroBits(SHA256.HashData(Encoding.UTF8.GetBytes(challenge + candidate))) >= difficulty)
                return candidate;
        }
    }

    public static int LeadingZeroBits(byte[] hash)
    {
        var bits = 0;
        foreach (var b in hash)
        {
            if (b == 0) { bits += 8; continue; }
            // Widening to uint adds 24 leading zeros, removed here; e.g. 0x00 then 0x1F gives 8 +
            // 27 - 24 = 11.
            return bits + System.Numerics.BitOperations.LeadingZeroCount((uint)b) - 24;
        }
        return bits;
    }
}
