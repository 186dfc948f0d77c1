/*
 * Test doubles and fixtures shared by the agent tests. FakeServer is the HTTP handler given to
 * AgentApiClient: it answers each request from a function of its path and logs path and body so
 * tests can check what was sent. FakeUi answers the dialogs without showing any. TestData builds
 * paired settings, jobs signed with a given key, begin and complete answers, and certificates from
 * .pfx files in the test output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelveTec.Core.Api;
using PelveTec.Core.Protocol;
using PelveTec.Core.Runner;
using PelveTec.Core.Signing;
using PelveTec.Core.Storage;

// Mono makes the DPAPI key on first use; classes run in parallel would each make their own.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelveTec.Tests
{
    /// <summary>The server's place: answers by path and keeps every request with its body.</summary>
    sealed class FakeServer : HttpMessageHandler
    {
        private readonly Func<string, (int Status, string Body)> _respond;
        public readonly List<(string Path, string Body)> Requests = new();

        public FakeServer(Func<string, (int, string)> respond) => _respond = respond;

        /// <summary>
        /// Single throws unless exactly one logged request ends with pathEnd, so a test also fails
        /// when the call was made twice or not at all.
        /// </summary>
        public string Body(string pathEnd) => Requests.Single(r => r.Path.EndsWith(pathEnd)).Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
            // The request is logged before the responder runs, so it is recorded even when the
            // responder throws.
            Requests.Add((request.RequestUri.PathAndQuery, body));
            var (status, text) = _respond(request.RequestUri.PathAndQuery);
            // Any int is cast to a status code, so tests can return 204, 401 or 502; the body is
            // always sent as string content.
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(text) };
        }
    }

    /// <summary>The dialogs' place: picks the first certificate unless told otherwise and declines warnings.</summary>
    sealed class FakeUi : IUserInteraction
    {
        public bool PickNothing;

        /// <summary>
        /// Returns null as if the picker were closed; otherwise it takes the first choice and
        /// ignores the preferred thumbprint.
        /// </summary>
        public CertificateChoice ChooseCertificate(SignJobSummary summary, IReadOnlyList<CertificateChoice> choices, string preferredThumbprint) =>
            PickNothing ? null : choices[0];
        /// <summary>
        /// Always declines, so any begin answer with warnings ends as user_cancelled.
        /// </summary>
        public bool ConfirmWarnings(SignJobSummary summary, BeginResponse begin) => false;
        public void ShowResult(SignJobSummary summary, CompleteResponse result) { }
        public void ShowError(string title, string message) { }
    }

    static class TestData
    {
        public const string SignedInfo = "<SignedInfo><Reference URI=\"#sub1\"></Reference></SignedInfo>";

        public static X509Certificate2 Certificate(string name) =>
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".pfx"), "test");

        public static IReadOnlyList<CertificateChoice> Choices(X509Certificate2 certificate) =>
            CertificateCatalog.From(new[] { certificate }, certificate.NotBefore.AddDays(1));

        public static string Sha256(string text)
        {
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public static AgentSettings Paired()
        {
            var settings = new AgentSettings();
            // Pairs through StorePairing as a real pairing would, with agent agt_1, token-1 and
            // key-1, which the other fixtures reuse.
            settings.StorePairing(new PairResponse
            {
                AgentId = "agt_1", Token = "token-1", SigningKey = "key-1", Company = new CompanyRef { Id = "c1", Name = "Biuro Nowak" },
            });
            return settings;
        }

        public static AgentApiClient Client(FakeServer server, AgentSettings settings) =>
            new AgentApiClient("http://welvefen.test", server) { Token = settings.Token };

        public static SignJob Job(string signingKey, int minutesLeft = 10)
        {
            var summary = new SignJobSummary
            {
                CompanyName = "Biuro Nowak", Items = { new SummaryItem { SubmissionId = "sub1", Label = "VAT-7", Kind = "vat7" } },
            };
            var job = new SignJob
            {
                Id = "job1",
                ExpiresAt = DateTime.UtcNow.AddMinutes(minutesLeft).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                SummaryJson = Json.Serialize(summary),
            };
            // The signature is computed from the key, job id, agent id agt_1 (the same id Paired
            // stores), expiry and summary JSON.
            job.Signature = JobSignature.Compute(signingKey, job.Id, "agt_1", job.ExpiresAt, job.SummaryJson);
            return job;
        }

        public static BeginResponse Begin(params string[] warnings) => new BeginResponse
        {
            Items = { new BeginItem { SubmissionId = "sub1", Label = "VAT-7", SignedInfoC14n = SignedInfo, SignedInfoSha256 = Sha256(SignedInfo) } },
            Warnings = warnings.ToList(),
        };

        /// <summary>Begin and complete of job1 as the service answers them; fail gets an empty 204.</summary>
        public static Func<string, (int, string)> Signing(BeginResponse begin, string completeStatus) => path =>
            path.EndsWith("/begin") ? (200, Json.Serialize(begin))
            : path.EndsWith("/complete") ? (200, Json.Serialize(new CompleteResponse
            {
                Status = completeStatus, Items = { new CompleteItem { SubmissionId = "sub1", State = completeStatus == "failed" ? "failed" : "signed" } },
            }))
            : (204, "");

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "pelvetec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
