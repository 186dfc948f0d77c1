// Stand-in for the Welvefen service (stub): the agent contract /agent/v1 that AgentApiClient calls,
// with state in memory, plus a few plain calls under /stub in place of Welvefen's web pages.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PelveTec.Core.Protocol;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
// --minAgentVersion X.Y.Z at start; by default the agent's own version 1.0.0 passes.
var minAgentVersion = app.Configuration["minAgentVersion"] ?? "1.0.0";

var codes = new Dictionary<string, CompanyRef>();
var agents = new List<Agent>();
var jobs = new Dictionary<string, Job>();
var gate = new object();

Console.WriteLine("Zastępnik serwisu Welvefen (stub do prób, stan w pamięci): kontrakt /agent/v1 i wywołania /stub.");
Console.WriteLine("To nie jest prawdziwy serwis Welvefen.");

static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
static string Sha256(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
static IResult Error(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

Agent? Authorize(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header.Substring(7) : "";
    lock (gate) return agents.FirstOrDefault(a => a.Token == token && !a.Revoked);
}

IResult WithJob(HttpRequest request, string id, Func<Agent, Job, IResult> action)
{
    var agent = Authorize(request);
    if (agent == null) return Error(401, "unauthorized", "Nieznany lub odwołany token agenta");
    lock (gate)
        return jobs.TryGetValue(id, out var job) && job.AgentId == agent.Id
            ? action(agent, job)
            : Error(404, "job_not_found", "Nie ma takiego zadania");
}

var api = app.MapGroup("/agent/v1");

api.MapPost("/pair", (PairRequest req) =>
{
    lock (gate)
    {
        if (!codes.Remove(req.Code.Trim(), out var company))
            return Error(400, "invalid_code", "Nieprawidłowy albo wykorzystany kod połączenia");
        var agent = new Agent("agt_" + Random(8), Random(32), Random(32), company);
        agents.Add(agent);
        Console.WriteLine($"Sparowano agenta {agent.Id} ({req.Hostname}, {req.AgentVersion}) z firmą {company.Name}");
        return Results.Ok(new PairResponse
        {
            ApiVersion = 1, AgentId = agent.Id, Token = agent.Token, SigningKey = agent.SigningKey, Company = company,
        });
    }
});

api.MapPost("/heartbeat", (HttpRequest request, HeartbeatRequest req) =>
{
    var agent = Authorize(request);
    if (agent == null) return Error(401, "unauthorized", "Nieznany lub odwołany token agenta");
    return Results.Ok(new HeartbeatResponse
    {
        ServerTime = DateTimeOffset.UtcNow.ToString("o"),
        LatestAgentVersion = minAgentVersion,
        MinAgentVersion = minAgentVersion,
        Company = agent.Company,
    });
});

// Long poll: the agent's jobs not handed out yet, as soon as there are any, else an empty list.
api.MapGet("/jobs/next", async (HttpRequest request, int wait, CancellationToken ct) =>
{
    var agent = Authorize(request);
    if (agent == null) return Error(401, "unauthorized", "Nieznany lub odwołany token agenta");
    var until = DateTime.UtcNow.AddSeconds(wait);
    var response = new NextJobsResponse();
    while (true)
    {
        lock (gate)
        {
            foreach (var job in jobs.Values.Where(j => j.AgentId == agent.Id && !j.Delivered))
            {
                job.Delivered = true;
                response.Jobs.Add(job.Wire);
            }
        }
        if (response.Jobs.Count > 0 || DateTime.UtcNow >= until) return Results.Ok(response);
        await Task.Delay(200, ct);
    }
});

api.MapPost("/jobs/{id}/begin", (HttpRequest request, string id, BeginRequest req) => WithJob(request, id, (agent, job) =>
{
    if (job.State != "pending") return Error(409, "job_state", "Zadanie nie czeka na podpis: " + job.State);
    try { job.Certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(req.Certificate)); }
    catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
    {
        return Error(400, "invalid_certificate", "Nie da się odczytać certyfikatu");
    }
    job.State = "begun";
    var response = new BeginResponse
    {
        Warnings = job.Warnings,
        Signer = new SignerInfo { Name = job.Certificate.GetNameInfo(X509NameType.SimpleName, false), Status = "unchecked" },
    };
    foreach (var item in job.Summary.Items)
    {
        // A SignedInfo of the XML-DSig shape whose one reference is the digest of the item.
        var signedInfo = "<ds:SignedInfo xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">"
            + "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"></ds:CanonicalizationMethod>"
            + "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\"></ds:SignatureMethod>"
            + $"<ds:Reference URI=\"#{item.SubmissionId}\"><ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"></ds:DigestMethod>"
            + $"<ds:DigestValue>{Sha256(item.Kind + "|" + item.Label)}</ds:DigestValue></ds:Reference></ds:SignedInfo>";
        response.Items.Add(new BeginItem
        {
            SubmissionId = item.SubmissionId, Label = item.Label, SignedInfoC14n = signedInfo, SignedInfoSha256 = Sha256(signedInfo),
        });
    }
    job.Begun = response.Items;
    return Results.Ok(response);
}));

api.MapPost("/jobs/{id}/complete", (HttpRequest request, string id, CompleteRequest req) => WithJob(request, id, (agent, job) =>
{
    if (job.State != "begun") return Error(409, "job_state", "Zadanie nie zostało rozpoczęte: " + job.State);
    using var rsa = job.Certificate!.GetRSAPublicKey()!;
    var result = new CompleteResponse();
    foreach (var item in job.Begun)
    {
        var value = req.Signatures.FirstOrDefault(s => s.SubmissionId == item.SubmissionId)?.SignatureValue;
        bool verified;
        try
        {
            verified = value != null && rsa.VerifyData(Encoding.UTF8.GetBytes(item.SignedInfoC14n),
                Convert.FromBase64String(value), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException) { verified = false; }
        result.Items.Add(new CompleteItem
        {
            SubmissionId = item.SubmissionId,
            State = verified ? (job.Summary.SendAfter ? "sent" : "signed") : "failed",
            Error = verified ? null : (value == null ? "Brak podpisu" : "Podpis nie zgadza się z certyfikatem"),
        });
        job.Signatures[item.SubmissionId] = value;
    }
    result.Status = result.Items.Any(i => i.State != "failed") ? "completed" : "failed";
    job.State = result.Status;
    job.Result = result;
    return Results.Ok(result);
}));

api.MapPost("/jobs/{id}/fail", (HttpRequest request, string id, FailRequest req) => WithJob(request, id, (agent, job) =>
{
    job.State = "failed";
    job.FailCode = req.Code;
    job.FailMessage = req.Message;
    Console.WriteLine($"Zadanie {job.Wire.Id}: agent zgłosił {req.Code} {req.Message}");
    return Results.NoContent();
}));

// Plain calls in place of Welvefen's web pages.
app.MapPost("/stub/codes", (string company) =>
{
    lock (gate)
    {
        string code;
        do code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
        while (codes.ContainsKey(code));
        codes[code] = new CompanyRef { Id = "cmp_" + Random(6), Name = company };
        return Results.Ok(new { code, company = codes[code] });
    }
});

app.MapPost("/stub/jobs", (NewJob req) =>
{
    lock (gate)
    {
        var agent = agents.LastOrDefault(a => !a.Revoked);
        if (agent == null) return Error(409, "not_paired", "Żaden agent nie jest sparowany");
        var summary = new SignJobSummary
        {
            Version = 1, CompanyName = agent.Company.Name, CompanyNip = req.CompanyNip, SendAfter = req.SendAfter,
            RequestedBy = req.RequestedBy, CreatedAt = DateTimeOffset.UtcNow.ToString("o"),
            Items = req.Items.Select(i => new SummaryItem { SubmissionId = "sub_" + Random(6), Label = i.Label, Kind = i.Kind }).ToList(),
        };
        var wire = new SignJob
        {
            Id = "job_" + Random(8),
            ExpiresAt = DateTime.UtcNow.AddSeconds(req.LifetimeSeconds).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            SummaryJson = Json.Serialize(summary),
        };
        wire.Signature = JobSignature.Compute(agent.SigningKey, wire.Id, agent.Id, wire.ExpiresAt, wire.SummaryJson);
        jobs[wire.Id] = new Job(wire, agent.Id, summary, req.Warnings);
        return Results.Ok(new { id = wire.Id, expiresAt = wire.ExpiresAt });
    }
});

app.MapGet("/stub/jobs/{id}", (string id) =>
{
    lock (gate)
    {
        if (!jobs.TryGetValue(id, out var job)) return Error(404, "job_not_found", "Nie ma takiego zadania");
        return Results.Ok(new
        {
            id, state = job.State, delivered = job.Delivered, failCode = job.FailCode, failMessage = job.FailMessage,
            items = job.Result?.Items.Select(i => new { i.SubmissionId, i.State, i.Error, signatureValue = job.Signatures[i.SubmissionId] }),
        });
    }
});

app.MapPost("/stub/revoke", () =>
{
    lock (gate)
    {
        var agent = agents.LastOrDefault(a => !a.Revoked);
        if (agent == null) return Error(409, "not_paired", "Żaden agent nie jest sparowany");
        agent.Revoked = true;
        return Results.Ok(new { agentId = agent.Id, revoked = true });
    }
});

app.Run();

sealed class Agent(string id, string token, string signingKey, CompanyRef company)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public string SigningKey { get; } = signingKey;
    public CompanyRef Company { get; } = company;
    public bool Revoked { get; set; }
}

sealed class Job(SignJob wire, string agentId, SignJobSummary summary, List<string> warnings)
{
    public SignJob Wire { get; } = wire;
    public string AgentId { get; } = agentId;
    public SignJobSummary Summary { get; } = summary;
    public List<string> Warnings { get; } = warnings;
    public bool Delivered { get; set; }
    public string State { get; set; } = "pending";
    public X509Certificate2? Certificate { get; set; }
    public List<BeginItem> Begun { get; set; } = new();
    public Dictionary<string, string?> Signatures { get; } = new();
    public CompleteResponse? Result { get; set; }
    public string? FailCode { get; set; }
    public string? FailMessage { get; set; }
}

sealed class NewJob
{
    public List<SummaryItem> Items { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public bool SendAfter { get; set; }
    public string? CompanyNip { get; set; }
    public string? RequestedBy { get; set; }
    public int LifetimeSeconds { get; set; } = 600;
}
