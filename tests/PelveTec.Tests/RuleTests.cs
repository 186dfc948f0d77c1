/*
 * Tests the branches around the main paths: each JobProcessor rule's outcome and the at most one
 * fail code it sends, and the runner's statuses and retry delays for a revoked, outdated or
 * unreachable service. It also covers how AgentApiClient turns error answers into ApiException,
 * where SettingsStore finds its folder and URL, and how JobSignature treats hex case and expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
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
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("wrong_hmac", JobOutcome.Rejected, "error")]
        [InlineData("expired", JobOutcome.Rejected, null)]
        [InlineData("no_certificate", JobOutcome.Failed, "no_certificate")]
        [InlineData("picker_closed", JobOutcome.Cancelled, "user_cancelled")]
        [InlineData("warnings_declined", JobOutcome.Cancelled, "user_cancelled")]
        [InlineData("sha_mismatch", JobOutcome.Failed, "error")]
        [InlineData("complete_failed", JobOutcome.Failed, null)]
        public async Task Job_processor_rules(string rule, JobOutcome expected, string? failCode)
        {
            var settings = Paired();
            // A job signed with another key fails verification. One with minutesLeft -1 expired a
            // minute ago. Every other rule gets a valid job with ten minutes left.
            var job = Job(rule == "wrong_hmac" ? "other-key" : settings.SigningKey, rule == "expired" ? -1 : 10);
            var begin = Begin(rule == "warnings_declined" ? new[] { "Certyfikat nie jest zgłoszony" } : new string[0]);
            // Changing the digest makes SignedInfoSha256 disagree with SignedInfoC14n; the last
            // assert then expects no signer call and no complete request.
            if (rule == "sha_mismatch") begin.Items[0].SignedInfoSha256 = Sha256("inne dane");
            var server = new FakeServer(Signing(begin, rule == "complete_failed" ? "failed" : "completed"));
            var signed = 0;
            var processor = new JobProcessor(Client(server, settings), settings, new FakeUi { PickNothing = rule == "picker_closed" },
                () => rule == "no_certificate" ? new List<CertificateChoice>() : Choices(Certificate("signature")),
                (certificate, data) => { signed++; return new byte[] { 1 }; });

            Assert.Equal(expected, await processor.ProcessAsync(job, CancellationToken.None));

            var fails = server.Requests.Where(r => r.Path.EndsWith("/fail")).Select(r => Json.Deserialize<FailRequest>(r.Body).Code);
            // SingleOrDefault gives null when no fail call was made, which is what expired and
            // complete_failed expect.
            Assert.Equal(failCode, fails.SingleOrDefault());
            // An expired job is dropped before any request, not even a fail call.
            if (rule == "expired") Assert.Empty(server.Requests);
            if (rule == "sha_mismatch") Assert.Equal((0, false), (signed, server.Requests.Any(r => r.Path.EndsWith("/complete"))));
        }

        [Theory]
        [InlineData("revoked", "Connecting,Revoked")]
        [InlineData("outdated", "Connecting,UpdateRequired")]
        [InlineData("network", "Connecting,Offline,Revoked")]
        public async Task Agent_loop_statuses(string rule, string expected)
        {
            var settings = Paired();
            var heartbeats = 0;
            var server = new FakeServer(_ =>
            {
                // In the network case only the first call throws a connection failure; every later
                // call gets the 401 answer, which ends the loop as Revoked.
                if (rule == "network" && heartbeats++ == 0) throw new HttpRequestException("Connection refused");
                return rule == "outdated"
                    ? (200, Json.Serialize(new HeartbeatResponse { MinAgentVersion = "99.0.0" }))
                    : (401, "{\"error\":{\"code\":\"unauthorized\",\"message\":\"Odwołany\"}}");
            });
            var api = Client(server, settings);
            var delays = new List<TimeSpan>();
            var runner = new AgentRunner(api, new JobProcessor(api, settings, new FakeUi()), "test", 1,
                (delay, ct) => { delays.Add(delay); return Task.CompletedTask; });
            var statuses = new List<AgentStatus>();
            runner.StatusChanged += (status, detail) => statuses.Add(status);

            await runner.RunAsync(CancellationToken.None);

            Assert.Equal(expected, string.Join(",", statuses));
            Assert.Equal(rule == "network" ? new[] { TimeSpan.FromSeconds(2) } : new TimeSpan[0], delays);
        }

        [Fact]
        public async Task Api_client_errors_map_to_their_codes()
        {
            var server = new FakeServer(path => path.EndsWith("/pair")
                ? (400, "{\"error\":{\"code\":\"invalid_code\",\"message\":\"Zły kod\"}}")
                : (502, "<html>Bad Gateway</html>"));
            var api = new AgentApiClient("http://welvefen.test", server);

            var unpaired = await Assert.ThrowsAsync<ApiException>(() => api.HeartbeatAsync(new HeartbeatRequest(), CancellationToken.None));
            // With no token, the heartbeat fails as 401 before anything reaches the server.
            Assert.Equal((401, 0), (unpaired.Status, server.Requests.Count));

            var wrongCode = await Assert.ThrowsAsync<ApiException>(() => api.PairAsync(new PairRequest { Code = "1" }, CancellationToken.None));
            Assert.Equal((400, "invalid_code", "Zły kod"), (wrongCode.Status, wrongCode.Code, wrongCode.Message));

            api.Token = "token-1";
            var gateway = await Assert.ThrowsAsync<ApiException>(() => api.HeartbeatAsync(new HeartbeatRequest(), CancellationToken.None));
            // A body that is not the JSON error shape gets the code http_ plus the status, here
            // http_502.
            Assert.Equal((502, "http_502"), (gateway.Status, gateway.Code));
        }

        [Fact]
        public void Settings_follow_the_environment_and_a_corrupt_file_loads_defaults()
        {
            var dir = TempDir();
            // A store created without a folder reads PELVETEC_DIR and WELVEFEN_API_URL. The
            // finally block clears them because the tests share one process.
            Environment.SetEnvironmentVariable("PELVETEC_DIR", dir);
            Environment.SetEnvironmentVariable("WELVEFEN_API_URL", "http://localhost:5080");
            try
            {
                var store = new SettingsStore();
                store.Save(Paired());
                Assert.True(store.Load().IsPaired);

                var otherProfile = Paired();
                // A protected token that this profile can't unprotect makes the loaded settings
                // unpaired instead of throwing.
                otherProfile.TokenProtected = Convert.ToBase64String(new byte[48]);
                store.Save(otherProfile);
                Assert.False(store.Load().IsPaired);

                File.WriteAllText(Path.Combine(dir, "settings.json"), "{ to nie jest JSON");
                var settings = store.Load();

                // A file that isn't JSON loads defaults, and the API URL still comes from the
                // environment.
                Assert.Equal(("http://localhost:5080", false), (settings.ApiUrl, settings.IsPaired));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PELVETEC_DIR", null);
                Environment.SetEnvironmentVariable("WELVEFEN_API_URL", null);
            }
        }

        [Fact]
        public void Job_signature_accepts_uppercase_hex_and_an_unparsable_expiry_is_expired()
        {
            var job = Job("key-1");
            job.Signature = job.Signature.ToUpperInvariant();
            Assert.True(JobSignature.Verify("key-1", "agt_1", job));

            job.ExpiresAt = "jutro";
            // An expiry that can't be parsed counts as expired instead of throwing.
            Assert.True(JobSignature.IsExpired(job, DateTimeOffset.UtcNow));
        }
    }
}
