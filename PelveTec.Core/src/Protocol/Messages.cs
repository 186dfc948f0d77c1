/*
 * Data shapes for the agent protocol, serialized through the shared Json options. Pairing returns
 * the agent id, token and signing key. Heartbeats report the agent version and receive the minimum
 * supported version. Next-jobs delivers signed jobs whose summary stays a raw string. Begin sends
 * the chosen certificate and receives the texts to sign with their hashes. Complete returns one
 * RSA signature per submission, and fail reports why a job was abandoned. Non-nullable strings
 * default to empty rather than null.
 */
using System.Collections.Generic;

namespace PelveTec.Core.Protocol
{
    public sealed class PairRequest
    {
        public string Code { get; set; } = "";
        public string? AgentVersion { get; set; }
        public string? Hostname { get; set; }
        public string? Os { get; set; }
    }

    public sealed class CompanyRef
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public sealed class PairResponse
    {
        public int ApiVersion { get; set; }
        public string AgentId { get; set; } = "";
        public string Token { get; set; } = "";
        /// <summary>
        /// The HMAC key that JobSignature uses to authenticate jobs. AgentSettings stores it,
        /// together with Token, only in DPAPI-protected form.
        /// </summary>
        public string SigningKey { get; set; } = "";
        public CompanyRef Company { get; set; } = new CompanyRef();
    }

    public sealed class HeartbeatRequest
    {
        public string AgentVersion { get; set; } = "";
        public string? Os { get; set; }
    }

    public sealed class HeartbeatResponse
    {
        public string ServerTime { get; set; } = "";
        public string LatestAgentVersion { get; set; } = "";
        /// <summary>
        /// Compared with AgentVersion.Current through Version.TryParse. An empty or unparsable
        /// value never stops the agent.
        /// </summary>
        public string MinAgentVersion { get; set; } = "";
        public CompanyRef Company { get; set; } = new CompanyRef();
    }

    public sealed class SignJob
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Kept as text because it enters the job HMAC exactly as received. JobSignature.IsExpired
        /// parses it and treats unparsable values as expired.
        /// </summary>
        public string ExpiresAt { get; set; } = "";
        /// <summary>Surowy JSON streszczenia zadania. HMAC zadania liczony jest
        /// z tego łańcucha znaków bez żadnych zmian.</summary>
        public string SummaryJson { get; set; } = "";
        /// <summary>HMAC-SHA256(SigningKey, id|agentId|expiresAt|summaryJson) jako hex.</summary>
        public string Signature { get; set; } = "";
    }

    public sealed class NextJobsResponse
    {
        /// <summary>
        /// A long-poll reply can carry zero or several jobs, and AgentRunner processes them one
        /// after another.
        /// </summary>
        public List<SignJob> Jobs { get; set; } = new List<SignJob>();
    }

    /// <summary>Streszczenie zadania czytelne dla użytkownika.</summary>
    public sealed class SignJobSummary
    {
        public int Version { get; set; }
        public string CompanyName { get; set; } = "";
        public string? CompanyNip { get; set; }

        /// <summary>
        /// Stays "test" when the summary JSON omits the property.
        /// </summary>
        public string Environment { get; set; } = "test";
        public List<SummaryItem> Items { get; set; } = new List<SummaryItem>();
        public bool SendAfter { get; set; }
        public string? RequestedBy { get; set; }
        public string CreatedAt { get; set; } = "";
    }

    public sealed class SummaryItem
    {
        public string SubmissionId { get; set; } = "";
        public string Label { get; set; } = "";
        public string Kind { get; set; } = "";
    }

    public sealed class BeginRequest
    {
        /// <summary>Certyfikat (DER) w Base64.</summary>
        public string Certificate { get; set; } = "";
    }

    public sealed class BeginResponse
    {
        public List<BeginItem> Items { get; set; } = new List<BeginItem>();
        public List<string> Warnings { get; set; } = new List<string>();
        public SignerInfo Signer { get; set; } = new SignerInfo();
    }

    public sealed class BeginItem
    {
        public string SubmissionId { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>Tekst do podpisu RSA (podpisywane są jego bajty UTF-8).</summary>
        public string SignedInfoC14n { get; set; } = "";
        /// <summary>Skrót weryfikowany przez agenta PRZED podpisem.</summary>
        public string SignedInfoSha256 { get; set; } = "";
    }

    public sealed class SignerInfo
    {
        public string? Name { get; set; }
        public string Status { get; set; } = "";
    }

    public sealed class CompleteRequest
    {
        /// <summary>
        /// JobProcessor adds one entry per BeginItem, in the order received, and sends the request
        /// only after every item was signed.
        /// </summary>
        public List<SignatureItem> Signatures { get; set; } = new List<SignatureItem>();
    }

    public sealed class SignatureItem
    {
        public string SubmissionId { get; set; } = "";
        /// <summary>Podpis RSA (Base64).</summary>
        public string SignatureValue { get; set; } = "";
    }

    public sealed class CompleteResponse
    {
        /// <summary>
        /// JobProcessor treats exactly "failed" as a failed outcome; any other value counts as
        /// done.
        /// </summary>
        public string Status { get; set; } = "";
        public List<CompleteItem> Items { get; set; } = new List<CompleteItem>();
    }

    public sealed class CompleteItem
    {
        public string SubmissionId { get; set; } = "";
        public string State { get; set; } = "";
        public string? Error { get; set; }
    }

    /// <summary>
    /// Code defaults to FailCodes.Error, but JobProcessor always sets it explicitly.
    /// </summary>
    public sealed class FailRequest
    {
        /// <summary>user_cancelled | no_certificate | pin_failed | error</summary>
        public string Code { get; set; } = FailCodes.Error;
        public string? Message { get; set; }
    }
}
