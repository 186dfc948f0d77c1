/*
 * Runs the agent's work loop and handles each signing job. AgentRunner sends a heartbeat and stops
 * for good if the server demands a newer version or rejects the credentials. Otherwise it
 * long-polls for jobs, hands each one to JobProcessor, and falls back to a capped exponential
 * backoff when the API fails. JobProcessor walks a job through verification, expiry, certificate
 * choice, the begin call, a hash check, local RSA signing and the complete call, and reports most
 * abandoned jobs through a fail call. The certificate source, signer, clock, delay and settings
 * saver can be replaced through constructor parameters.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelveTec.Core.Api;
using PelveTec.Core.Protocol;
using PelveTec.Core.Signing;
using PelveTec.Core.Storage;

namespace PelveTec.Core.Runner
{
    public static class AgentVersion
    {
        /// <summary>
        /// Wersja z metadanych assembly w postaci Major.Minor.Build.
        /// </summary>
        public static readonly string Current = ReadCurrent();

        private static string ReadCurrent()
        {
            // An assembly without version metadata gives 0.0.0. Build is -1 for a two-part
            // version, so Math.Max clamps it: 1.4 becomes "1.4.0".
            var v = typeof(AgentVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }

        /// <summary>
        /// Returns false when either string does not parse, so a missing or malformed minimum never
        /// forces an update. Components are compared numerically, e.g. 1.4.0 &lt; 1.10.0.
        /// </summary>
        public static bool IsOlder(string version, string than) =>
            Version.TryParse(version, out var a) && Version.TryParse(than, out var b) && a < b;
    }

    /// <summary>
    /// Pętla pracy agenta: pingi (= ogłoszenie działania) i dyżur przy longpollu.
    /// Awaria sieci to zwykły tryb offline — backoff i ponawianie bez wyjątków wyżej.
    /// </summary>
    public sealed class AgentRunner
    {
        private readonly AgentApiClient _api;
        private readonly JobProcessor _processor;
        private readonly string _os;
        /// <summary>
        /// Waits out the backoff after an API error; it defaults to Task.Delay.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <summary>
        /// Raised synchronously from inside the loop. The detail is the company name when online,
        /// the required version on UpdateRequired, or the API error message.
        /// </summary>
        public event Action<AgentStatus, string?>? StatusChanged;
        /// <summary>Zadanie pobrane z serwera (także gdy za chwilę wygaśnie w oknie).</summary>
        public event Action<SignJob>? JobArrived;

        public AgentRunner(AgentApiClient api, JobProcessor processor, string os, int waitSeconds = 25,
            Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            _api = api;
            _processor = processor;
            _os = os;
            _waitSeconds = waitSeconds;
            _delay = delay ?? Task.Delay;
        }

        /// <summary>
        /// The long-poll wait passed to NextJobsAsync on every request.
        /// </summary>
        private readonly int _waitSeconds;

        /// <summary>
        /// Działa do anulowania albo — w trybie <paramref name="once"/> — do
        /// przetworzenia pierwszego zadania.
        /// </summary>
        public async Task RunAsync(CancellationToken ct, bool once = false)
        {
            // Starts at 2 s, doubles after each failed cycle up to 60 s, and resets after a
            // successful heartbeat: 2, 4, 8, 16, 32, 60, 60 and so on.
            var backoff = TimeSpan.FromSeconds(2);
            Raise(AgentStatus.Connecting, null);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Every outer cycle, including each retry after an outage, starts with a
                    // heartbeat, so the version check and Online status are refreshed before
                    // polling resumes.
                    HeartbeatResponse hb = await _api.HeartbeatAsync(new HeartbeatRequest
                    {
                        AgentVersion = AgentVersion.Current,
                        Os = _os,
                    }, ct).ConfigureAwait(false);

                    if (AgentVersion.IsOlder(AgentVersion.Current, hb.MinAgentVersion))
                    {
                        // Returns without raising Stopped, so UpdateRequired stays the last status
                        // reported.
                        Raise(AgentStatus.UpdateRequired, hb.MinAgentVersion);
                        return; // dalej pracować nie może
                    }

                    Raise(AgentStatus.Online, hb.Company.Name);
                    backoff = TimeSpan.FromSeconds(2);

                    // Polls without further heartbeats. It leaves only through cancellation, the
                    // once flag, or an exception caught below; an ordinary API error leads back to
                    // a fresh heartbeat.
                    while (!ct.IsCancellationRequested)
                    {
                        NextJobsResponse jobs = await _api.NextJobsAsync(_waitSeconds, ct).ConfigureAwait(false);
                        foreach (var job in jobs.Jobs)
                        {
                            // Fires before any check, so listeners also see jobs that later fail
                            // verification or have expired.
                            JobArrived?.Invoke(job);
                            // Jobs are handled one at a time, so the next job in a batch waits
                            // until the user is done with this one. The returned JobOutcome is not
                            // used here.
                            await _processor.ProcessAsync(job, ct).ConfigureAwait(false);
                            // With once set, the loop ends after the first job whatever its
                            // outcome, and Stopped is not raised.
                            if (once) return;
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation requested through ct ends the loop and falls through to
                    // Stopped. A cancellation exception while ct is not cancelled is not caught
                    // here.
                    break;
                }
                catch (ApiException ex) when (ex.Status == 401 || ex.Status == 403)
                {
                    // 401 or 403 ends the loop with Revoked instead of Stopped, with no retry.
                    Raise(AgentStatus.Revoked, ex.Message);
                    return;
                }
                catch (ApiException ex)
                {
                    // Any other API error counts as offline: the message becomes the detail, and
                    // after the delay the whole cycle restarts from the heartbeat.
                    Raise(AgentStatus.Offline, ex.Message);
                    // Cancellation during the wait leaves the loop and still raises Stopped.
                    try { await _delay(backoff, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                    // For example, after a 32 s wait the next one is 60 s, not 64.
                    backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 60));
                }
            }

            Raise(AgentStatus.Stopped, null);
        }

        private void Raise(AgentStatus status, string? detail) => StatusChanged?.Invoke(status, detail);
    }

    public sealed class JobProcessor
    {
        private readonly AgentApiClient _api;
        private readonly AgentSettings _settings;
        private readonly IUserInteraction _ui;
        /// <summary>
        /// Called again for every job, so the list reflects the store at the moment each job is
        /// processed.
        /// </summary>
        private readonly Func<IReadOnlyList<CertificateChoice>> _certificates;
        private readonly Func<X509Certificate2, byte[], byte[]> _sign;
        private readonly Func<DateTimeOffset> _clock;
        /// <summary>
        /// Optional. When null, the remembered thumbprint changes only in memory.
        /// </summary>
        private readonly Action<AgentSettings> _save;

        public JobProcessor(AgentApiClient api, AgentSettings settings, IUserInteraction ui,
            Func<IReadOnlyList<CertificateChoice>>? certificates = null,
            Func<X509Certificate2, byte[], byte[]>? sign = null,
            Func<DateTimeOffset>? clock = null,
            Action<AgentSettings>? save = null)
        {
            _api = api;
            _settings = settings;
            _ui = ui;
            _certificates = certificates ?? (() => CertificateCatalog.FromUserStore());
            _sign = sign ?? HashSigner.SignSha256Pkcs1;
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            _save = save;
        }

        /// <summary>
        /// Returns Rejected, Cancelled, Failed or Done. A fail report is sent on seven of the ten
        /// abandon paths; an expired job and ApiExceptions from begin or complete are only shown.
        /// Exceptions of other types, such as from parsing the summary, are not caught here.
        /// </summary>
        public async Task<JobOutcome> ProcessAsync(SignJob job, CancellationToken ct)
        {
            // 1) Podpis zadania: agent pracuje wyłącznie na zadaniach Welvefen.
            if (!JobSignature.Verify(_settings.SigningKey, _settings.AgentId ?? "", job))
            {
                _ui.ShowError("Zadanie odrzucone",
                    "Nie udało się potwierdzić, że zadanie pochodzi z Welvefen. Podpis nie został wykonany.");
                await TryFailAsync(job.Id, FailCodes.Error, "Agent odrzucił zadanie: niezgodny podpis zadania.");
                return JobOutcome.Rejected;
            }

            // Runs after verification, so the expiry being checked is one covered by the HMAC.
            if (JobSignature.IsExpired(job, _clock()))
            {
                _ui.ShowError("Zadanie wygasło",
                    "To zadanie podpisu jest już nieważne. Kliknij „Podpisz i wyślij” w Welvefen jeszcze raz.");
                return JobOutcome.Rejected;
            }

            // 2) Streszczenie zadania do pokazania użytkownikowi.
            var summary = Json.Deserialize<SignJobSummary>(job.SummaryJson);

            // 3) Wybór certyfikatu.
            var certificates = _certificates();
            // An empty list stops before the user is asked anything and reports
            // FailCodes.NoCertificate.
            if (certificates.Count == 0)
            {
                _ui.ShowError("Brak certyfikatu",
                    "Nie znaleziono certyfikatu z kluczem do podpisu. Włóż kartę lub token albo zaloguj się do podpisu w chmurze i spróbuj ponownie.");
                await TryFailAsync(job.Id, FailCodes.NoCertificate);
                return JobOutcome.Failed;
            }

            // The last used thumbprint is passed for preselection. A null return means the user
            // cancelled.
            var chosen = _ui.ChooseCertificate(summary, certificates, _settings.LastThumbprint);
            if (chosen == null)
            {
                await TryFailAsync(job.Id, FailCodes.UserCancelled);
                return JobOutcome.Cancelled;
            }

            // 4) Begin: serwer podaje dane do podpisu; agent je weryfikuje.
            BeginResponse begin;
            try
            {
                // Only the public certificate is sent, as DER bytes in Base64; the reply holds the
                // texts to sign for that signer.
                begin = await _api.BeginAsync(job.Id, new BeginRequest
                {
                    Certificate = Convert.ToBase64String(chosen.Certificate.RawData),
                }, ct).ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                // A begin error is shown but not reported with a fail call, and the job ends as
                // Failed.
                _ui.ShowError("Podpis nie został rozpoczęty", ex.Message);
                return JobOutcome.Failed;
            }

            // 5) Ostrzeżenia serwera — użytkownik musi je potwierdzić.
            if (begin.Warnings.Count > 0 && !_ui.ConfirmWarnings(summary, begin))
            {
                await TryFailAsync(job.Id, FailCodes.UserCancelled, "Anulowano po ostrzeżeniach.");
                return JobOutcome.Cancelled;
            }

            // 6) Podpis lokalny (PIN-GUI karty), po jednym podpisie na pozycję.
            var complete = new CompleteRequest();
            // Every item is checked and signed before anything is sent. Any failure abandons the
            // whole job, so signatures already made are discarded.
            foreach (var item in begin.Items)
            {
                // These exact UTF-8 bytes are both hashed and signed, so the check covers
                // precisely what the key signs.
                var bytes = Encoding.UTF8.GetBytes(item.SignedInfoC14n);

                // The SHA-256 is recomputed locally. A mismatch stops before the key is used for
                // this item.
                if (!ShaMatches(bytes, item.SignedInfoSha256))
                {
                    _ui.ShowError("Podpis wstrzymany",
                        "Dane do podpisu nie zgadzają się ze skrótem podanym przez serwer. Nic nie podpisano.");
                    await TryFailAsync(job.Id, FailCodes.Error, "Niezgodny skrót danych do podpisu.");
                    return JobOutcome.Failed;
                }

                try
                {
                    // Called once per item, so with several items the key is used several times.
                    var signature = _sign(chosen.Certificate, bytes);
                    complete.Signatures.Add(new SignatureItem
                    {
                        SubmissionId = item.SubmissionId,
                        SignatureValue = Convert.ToBase64String(signature),
                    });
                }
                catch (SigningCancelledException)
                {
                    // A cancellation while signing any item cancels the whole job.
                    await TryFailAsync(job.Id, FailCodes.UserCancelled);
                    return JobOutcome.Cancelled;
                }
                catch (SigningFailedException ex)
                {
                    _ui.ShowError("Podpis nie powiódł się", ex.Message);
                    // Every non-cancel signing error is reported as FailCodes.PinFailed, whatever
                    // its cause.
                    await TryFailAsync(job.Id, FailCodes.PinFailed, ex.Message);
                    return JobOutcome.Failed;
                }
            }

            // 7) Complete: przekazanie podpisów serwerowi.
            CompleteResponse result;
            try
            {
                result = await _api.CompleteAsync(job.Id, complete, ct).ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                // A complete error is shown without a fail call, and the thumbprint is not
                // remembered.
                _ui.ShowError("Podpis nie został przyjęty", ex.Message);
                return JobOutcome.Failed;
            }

            // Remembered only after the complete call returned, even if its status is "failed".
            _settings.LastThumbprint = chosen.Thumbprint;
            _save?.Invoke(_settings);
            _ui.ShowResult(summary, result);
            // Per-item errors in result.Items do not change the outcome; only the overall status
            // decides.
            return result.Status == "failed" ? JobOutcome.Failed : JobOutcome.Done;
        }

        private static bool ShaMatches(byte[] bytes, string expectedBase64)
        {
            using var sha = SHA256.Create();
            // Compares Base64 strings exactly, so only standard padded Base64 of the 32-byte
            // digest matches; hex or any other encoding fails.
            return Convert.ToBase64String(sha.ComputeHash(bytes)) == expectedBase64;
        }

        /// <summary>
        /// A best-effort report. Only ApiException is swallowed, and CancellationToken.None means
        /// the report is still attempted after ct was cancelled.
        /// </summary>
        private async Task TryFailAsync(string jobId, string code, string? message = null)
        {
            try
            {
                await _api.FailAsync(jobId, new FailRequest { Code = code, Message = message },
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (ApiException)
            {
                // Błąd zgłoszenia nie jest pokazywany użytkownikowi.
            }
        }
    }
}
