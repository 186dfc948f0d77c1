/*
 * Wraps the agent HTTP API under the base URL plus "/agent/v1", with one method per endpoint that
 * all go through a single generic send routine. Every endpoint except PairAsync attaches the Token
 * property as a bearer header. Each call gets its own timeout in place of the HttpClient limit.
 * Timeouts and network failures become ApiException with status 0. Non-success responses are
 * turned into ApiException by parsing their error body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelveTec.Core.Protocol;

namespace PelveTec.Core.Api
{
    /// <summary>
    /// Klient HTTP do Desktop Signing Agent API (kontrakt v1). Patrz
    /// agent-contract.md – rozdział 5 i 17.3.
    /// </summary>
    public sealed class AgentApiClient : IDisposable
    {
        /// <summary>
        /// Created once per client with an infinite timeout. When a handler is supplied, the client
        /// does not dispose it, so the caller keeps ownership.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _baseUrl;

        /// <summary>
        /// Read on every authenticated call. If it is null or empty, those calls throw ApiException
        /// 401 before any request is sent.
        /// </summary>
        public string Token { get; set; }

        /// <param name="apiUrl">adres API (bez końcowego slasha)</param>
        public AgentApiClient(string apiUrl, HttpMessageHandler handler = null, string userAgent = "welvefen-agent")
        {
            // TrimEnd avoids a double slash, for example "x/" becomes "x/agent/v1".
            _baseUrl = apiUrl.TrimEnd('/') + "/agent/v1";
            _http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
            // długie operacje nie mogą przekroczyć limitu HttpClient – robimy to per żądanie
            _http.Timeout = Timeout.InfiniteTimeSpan;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        }

        public Task<PairResponse> PairAsync(PairRequest req, CancellationToken ct) =>
            SendAsync<PairResponse>(HttpMethod.Post, "/pair", req, auth: false, ct: ct, timeout: TimeSpan.FromSeconds(30));

        public Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest req, CancellationToken ct) =>
            SendAsync<HeartbeatResponse>(HttpMethod.Post, "/heartbeat", req, auth: true, ct: ct, timeout: TimeSpan.FromSeconds(30));

        /// <summary>Long poll – serwer trzyma połączenie do <paramref name="waitSeconds"/> lub do pojawienia się zadania.</summary>
        public Task<NextJobsResponse> NextJobsAsync(int waitSeconds, CancellationToken ct) =>
            SendAsync<NextJobsResponse>(HttpMethod.Get, $"/jobs/next?wait={waitSeconds}", null, auth: true, ct: ct,
                timeout: TimeSpan.FromSeconds(waitSeconds + 20));

        /// <summary>
        /// Begin and Complete get 60 seconds, while pair, heartbeat and fail get 30.
        /// </summary>
        public Task<BeginResponse> BeginAsync(string jobId, BeginRequest req, CancellationToken ct) =>
            SendAsync<BeginResponse>(HttpMethod.Post, $"/jobs/{jobId}/begin", req, auth: true, ct: ct, timeout: TimeSpan.FromSeconds(60));

        public Task<CompleteResponse> CompleteAsync(string jobId, CompleteRequest req, CancellationToken ct) =>
            SendAsync<CompleteResponse>(HttpMethod.Post, $"/jobs/{jobId}/complete", req, auth: true, ct: ct, timeout: TimeSpan.FromSeconds(60));

        /// <summary>
        /// The response body is deserialized loosely and discarded. An empty body yields default
        /// instead of failing.
        /// </summary>
        public Task FailAsync(string jobId, FailRequest req, CancellationToken ct) =>
            SendAsync<JsonElement?>(HttpMethod.Post, $"/jobs/{jobId}/fail", req, auth: true, ct: ct, timeout: TimeSpan.FromSeconds(30));

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, bool auth,
                                           CancellationToken ct, TimeSpan timeout)
        {
            using (var request = new HttpRequestMessage(method, _baseUrl + path))
            {
                if (auth)
                {
                    if (string.IsNullOrEmpty(Token))
                        throw new ApiException(401, "unauthorized", "Program nie jest sparowany z Welvefen");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                }
                // A null body sends no content at all, as for the GET long poll.
                if (body != null)
                    request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");

                // The linked source cancels when either the caller's token fires or the
                // per-request timeout elapses.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(timeout);
                    HttpResponseMessage response;
                    // The filter separates the two causes. If the caller's token is not cancelled,
                    // the cancellation came from CancelAfter and is reported as a timeout. A real
                    // caller cancellation still propagates as OperationCanceledException.
                    try
                    {
                        response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new ApiException(0, "timeout", "Serwer Welvefen nie odpowiedział na czas");
                    }
                    catch (HttpRequestException ex)
                    {
                        // Status 0 marks failures where no HTTP response arrived.
                        throw new ApiException(0, "network", "Brak połączenia z serwerem Welvefen: " + ex.Message);
                    }

                    using (response)
                    {
                        // The body is read before checking the status so that error details can be
                        // parsed.
                        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                            throw ToException((int)response.StatusCode, text);
                        // Whitespace-only bodies return default(T), for example null for reference
                        // types, instead of throwing.
                        if (string.IsNullOrWhiteSpace(text))
                            return default(T);
                        return Json.Deserialize<T>(text);
                    }
                }
            }
        }

        /// <summary>
        /// With body {"error":{"code":"not_found"}}, both code and message become "not_found". A
        /// missing or null code becomes "error". A non-string code, or a root that is not an
        /// object, throws InvalidOperationException, which is caught, and the http_ fallback
        /// applies.
        /// </summary>
        internal static ApiException ToException(int status, string text)
        {
            try
            {
                using (var doc = JsonDocument.Parse(text))
                {
                    if (doc.RootElement.TryGetProperty("error", out var err))
                    {
                        var code = err.TryGetProperty("code", out var c) ? c.GetString() ?? "error" : "error";
                        var message = err.TryGetProperty("message", out var m) ? m.GetString() ?? code : code;
                        return new ApiException(status, code, message);
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException) { }
            // Bodies that are not JSON, lack "error" or shape it otherwise map to code
            // "http_<status>", e.g. "http_502".
            return new ApiException(status, "http_" + status, "Serwer Welvefen odpowiedział błędem " + status);
        }

        /// <summary>
        /// Disposes only the HttpClient, not any caller-supplied handler.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
