/*
 * Tests the agent's main paths against FakeServer. Pairing keeps the credentials while the
 * settings file never holds them in plain text. A job's signatures verify against the chosen
 * certificate's public key. The runner loop goes online and passes a polled job to the processor.
 * The certificate catalog filters and orders what it is given. Shared fixtures such as Paired,
 * Job, Client and Certificate come from TestData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
using Xunit;
using static PelveTec.Tests.TestData;

namespace PelveTec.Tests
{
    /// <summary>One test a job of the agent.</summary>
    public class JobTests
    {
        [Fact]
        public async Task Pairing_keeps_token_and_signing_key_encrypted_in_settings()
        {
            var server = new FakeServer(_ => (200, Json.Serialize(new PairResponse
            {
                ApiVersion = 1, AgentId = "agt_1", Token = "token-123", SigningKey = "key-456", Company = new CompanyRef { Id = "c1", Name = "Biuro Nowak" },
            })));
            // PairAsync is called on a client with no token, and the fake answers every path with
            // the same pair response.
            var pair = await new AgentApiClient("http://welvefen.test", server).PairAsync(new PairRequest { Code = "123456" }, CancellationToken.None);
            var dir = TempDir();
            var store = new SettingsStore(dir);
            var settings = store.Load();

            settings.StorePairing(pair);
            store.Save(settings);

            var loaded = store.Load();
            Assert.Equal(("token-123", "key-456", "Biuro Nowak"), (loaded.Token, loaded.SigningKey, loaded.CompanyName));
            var text = File.ReadAllText(Path.Combine(dir, "settings.json"));
            // Load gives the token and key back, yet the raw file text contains neither, so they
            // are saved in a form other than plain text.
            Assert.DoesNotContain("token-123", text);
            Assert.DoesNotContain("key-456", text);
        }

        [Fact]
        public async Task Signing_a_job_sends_signatures_that_verify_against_the_certificate()
        {
            var certificate = Certificate("nonrepudiation");
            var settings = Paired();
            var server = new FakeServer(Signing(Begin(), "completed"));
            string? saved = null;
            // The save callback records the thumbprint the processor remembers after signing; the
            // last assert checks that it belongs to the certificate that signed.
            var processor = new JobProcessor(Client(server, settings), settings, new FakeUi(),
                () => Choices(certificate), save: s => saved = s.LastThumbprint);

            var outcome = await processor.ProcessAsync(Job(settings.SigningKey), CancellationToken.None);

            Assert.Equal(JobOutcome.Done, outcome);
            var signature = Assert.Single(Json.Deserialize<CompleteRequest>(server.Body("/complete")).Signatures);
            Assert.Equal("sub1", signature.SubmissionId);
            using var rsa = certificate.GetRSAPublicKey();
            // Checks the sent value against the UTF-8 bytes of the SignedInfo from the fake begin
            // answer, using SHA-256 and PKCS#1 v1.5 padding. This shows the processor signed
            // exactly that text with the certificate's key.
            Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(SignedInfo), Convert.FromBase64String(signature.SignatureValue),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.Equal(certificate.Thumbprint, saved);
        }

        [Fact]
        public async Task Agent_loop_goes_online_and_hands_the_job_to_the_processor()
        {
            var settings = Paired();
            var job = Job(settings.SigningKey);
            var server = new FakeServer(path =>
                path.EndsWith("/heartbeat") ? (200, Json.Serialize(new HeartbeatResponse { Company = new CompanyRef { Name = "Biuro Nowak" } }))
                : path.Contains("/jobs/next") ? (200, Json.Serialize(new NextJobsResponse { Jobs = { job } }))
                : (204, ""));
            var api = Client(server, settings);
            // PickNothing acts as if the picker were closed, so the job ends with a fail call that
            // carries user_cancelled instead of a signature.
            var processor = new JobProcessor(api, settings, new FakeUi { PickNothing = true }, () => Choices(Certificate("signature")));
            var runner = new AgentRunner(api, processor, "test", 1);
            var statuses = new List<string>();
            runner.StatusChanged += (status, detail) => statuses.Add(status + ":" + detail);

            // With once: true RunAsync returns, and exactly Connecting and then Online with the
            // heartbeat's company name are recorded.
            await runner.RunAsync(CancellationToken.None, once: true);

            Assert.Equal(new[] { "Connecting:", "Online:Biuro Nowak" }, statuses);
            Assert.Contains("user_cancelled", server.Body("/jobs/job1/fail"));
        }

        [Fact]
        public void Certificate_list_keeps_valid_signing_certificates_with_keys_non_repudiation_first()
        {
            var nonRepudiation = Certificate("nonrepudiation");
            var certificates = new[]
            {
                Certificate("signature"), Certificate("encipherment"), Certificate("shortlived"),
                new X509Certificate2(nonRepudiation.RawData), nonRepudiation,
            };

            // Only two of the five inputs are expected when checked ten days after NotBefore. The
            // copy rebuilt from RawData has no private key, so the entry kept is the original
            // instance, as Assert.Same checks.
            var list = CertificateCatalog.From(certificates, nonRepudiation.NotBefore.AddDays(10));

            Assert.Equal(new[] { "nonrepudiation", "signature" }, list.Select(c => c.CommonName));
            Assert.Same(nonRepudiation, list[0].Certificate);
        }
    }
}
