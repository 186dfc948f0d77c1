/*
 * Authenticates jobs received from the server. Compute builds an HMAC-SHA256 over the pipe-joined
 * job fields, keyed with the pairing signing key, and returns it as lowercase hex. Verify
 * recomputes it for a job and this agent's id and compares it with the job's signature, ignoring
 * case. IsExpired is a separate check against a supplied clock, so the caller must run both.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelveTec.Core.Protocol
{
    public static class JobSignature
    {
        /// <summary>
        /// HMAC-SHA256(signingKey, "{jobId}|{agentId}|{expiresAt}|{summaryJson}") jako hex.
        /// </summary>
        public static string Compute(string signingKey, string jobId, string agentId, string expiresAt, string summaryJson)
        {
            // Fields are joined without escaping, so a '|' inside a field moves the boundaries.
            // The HMAC matches only if the other side builds the same string, for example
            // "j1|a7|<expiresAt>|{...}".
            var message = string.Join("|", jobId, agentId, expiresAt, summaryJson);
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(signingKey));
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
            var sb = new StringBuilder(hash.Length * 2);
            // "x2" gives two lowercase hex digits per byte, so the 32-byte HMAC becomes 64
            // characters. Verify lowercases the incoming signature to match this form.
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static bool Verify(string signingKey, string agentId, SignJob job)
        {
            var expected = Compute(signingKey, job.Id, agentId, job.ExpiresAt, job.SummaryJson);
            return ConstantTimeEquals(expected, job.Signature.ToLowerInvariant());
        }

        private static bool ConstantTimeEquals(string a, string b)
        {
            // A length mismatch returns at once. Only the comparison of the contents avoids
            // stopping early.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // The XOR of each character pair is OR-ed into diff, so every character is visited
            // wherever the first mismatch is.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// An ExpiresAt that does not parse counts as expired. Text without an offset is read as
        /// UTC, and the job is already expired at the exact expiry instant (&lt;=).
        /// </summary>
        public static bool IsExpired(SignJob job, DateTimeOffset now) =>
            !DateTimeOffset.TryParse(job.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
            || expires <= now;
    }
}
