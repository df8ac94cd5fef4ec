// Stand-in for the CALROBEX cloud, for trying and testing the desktop client on this machine. It
// follows the protocol the client and it share (pairing, sessions, native upload, lessons, transfer
// reports) and keeps its state in memory. Two parts are not rebuilt: the Telegram sign-in (opening
// the approval page approves the pairing for the stand-in's one account) and transcription (a
// lesson is done with accepted voice when its 16-bit audio has sound, and silent when it has none).
// Start: dotnet run --project stubs/Cloud -- --urls http://127.0.0.1:5080
// Settings (command line or environment): PairingSeconds (600), SessionSeconds (3600).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

const int ChunkSize = 4 << 20;
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase);
var app = builder.Build();
var pairingLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("PairingSeconds", 600));
var sessionLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("SessionSeconds", 3600));
var state = new object();
var account = new Account("100200300", "Stand-in", "standin");
var pairings = new Dictionary<string, Pairing>();
var sessions = new Dictionary<string, Session>();
var refreshes = new Dictionary<string, Session>();
var rotations = new Dictionary<string, Session>();
var uploads = new Dictionary<string, Upload>();
var lessons = new Dictionary<string, Lesson>();
var transfers = new Dictionary<string, Transfer>();

IResult Fail(int status, string code) => Results.Json(new { code }, statusCode: status);
string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
string Hash(byte[] bytes) => Convert.ToBase64String(SHA256.HashData(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string? Owner(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    lock (state)
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && sessions.TryGetValue(header[7..], out var session)
            && session.ExpiresAt > DateTimeOffset.UtcNow ? session.OwnerId : null;
}
Session Issue(string owner)
{
    var session = new Session(Token(), DateTimeOffset.UtcNow + sessionLifetime, owner, Token(), DateTimeOffset.UtcNow.AddDays(30));
    sessions[session.Token] = session;
    refreshes[session.RefreshToken] = session;
    return session;
}
object Reply(Session session) => new { token = session.Token, expiresAt = session.ExpiresAt.ToString("O"), ownerId = session.OwnerId,
    refreshToken = session.RefreshToken, refreshExpiresAt = session.RefreshExpiresAt.ToString("O") };
// Each call below that needs a device runs through this: 401 for a token the stand-in did not issue.
IResult Authorized(HttpContext context, Func<string, IResult> work) => Owner(context) is { } owner ? work(owner) : Fail(401, "DEVICE_UNAUTHORIZED");
IResult WithUpload(HttpContext context, string id, Func<Upload, IResult> work) => Authorized(context, owner =>
{
    lock (state) return uploads.TryGetValue(id, out var upload) && upload.OwnerId == owner ? work(upload) : Fail(404, "UPLOAD_NOT_FOUND");
});
IResult WithLesson(HttpContext context, string id, Func<Lesson, IResult> work) => Authorized(context, owner =>
{
    lock (state) return lessons.TryGetValue(id, out var lesson) && lesson.OwnerId == owner ? work(lesson) : Fail(404, "LESSON_NOT_FOUND");
});
object Part(int seq, byte[] bytes, string checksum) => new { seq, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), checksumSha256 = checksum, bytes = bytes.Length };
// Stands in for transcription: the lesson has sound when the RMS of its 16-bit samples is above a small threshold.
void Process(Upload upload)
{
    var lesson = lessons[upload.LessonId];
    lesson.Status = "running";
    Task.Run(() =>
    {
        var audio = lesson.Audio;
        var start = audio.Length > 44 && Encoding.ASCII.GetString(audio, 0, 4) == "RIFF" ? 44 : 0;
        double sum = 0;
        var count = (audio.Length - start) / 2;
        for (var i = 0; i < count; i++) { double sample = BitConverter.ToInt16(audio, start + i * 2) / 32768.0; sum += sample * sample; }
        lock (state)
        {
            lesson.Voice = count > 0 && Math.Sqrt(sum / count) > 0.01;
            lesson.Status = "done";
        }
    });
}

app.MapPost("/api/desktop/pairings", (JsonObject body, HttpContext context) =>
{
    var challenge = (string?)body["challenge"];
    if (string.IsNullOrEmpty(challenge)) return Fail(400, "PAIRING_INVALID");
    var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    var pairing = new Pairing(Guid.NewGuid().ToString(), code, challenge, DateTimeOffset.UtcNow + pairingLifetime);
    lock (state) pairings[pairing.OperationId] = pairing;
    return Results.Json(new { operationId = pairing.OperationId, code, approvalUrl = $"{context.Request.Scheme}://{context.Request.Host}/pair/{code}" });
});
// The approval page stands in for the Telegram sign-in: opening it approves the pairing.
app.MapGet("/pair/{code}", (string code) =>
{
    lock (state)
    {
        var pairing = pairings.Values.FirstOrDefault(item => item.Code == code && item.ExpiresAt > DateTimeOffset.UtcNow);
        if (pairing is null) return Results.Content("<p>Запрос истёк.</p>", "text/html; charset=utf-8", statusCode: 404);
        pairing.Approved = true;
        return Results.Content($"<p>Компьютер подключён к аккаунту {account.Name}. Окно можно закрыть.</p>", "text/html; charset=utf-8");
    }
});
app.MapGet("/api/desktop/pairings/{id}", (string id) =>
{
    lock (state)
    {
        if (!pairings.TryGetValue(id, out var pairing)) return Fail(404, "PAIRING_EXPIRED");
        var expired = pairing.ExpiresAt <= DateTimeOffset.UtcNow;
        return Results.Json(new { state = expired ? "expired" : pairing.Approved ? "approved" : "pending", ownerId = pairing.Approved ? account.Id : null,
            account = pairing.Approved ? account : null, code = pairing.Code });
    }
});
app.MapPost("/api/desktop/pairings/{id}/redeem", (string id, JsonObject body) =>
{
    lock (state)
    {
        if (!pairings.TryGetValue(id, out var pairing) || !pairing.Approved || pairing.ExpiresAt <= DateTimeOffset.UtcNow
            || (string?)body["verifier"] is not { } verifier || Hash(Encoding.ASCII.GetBytes(verifier)) != pairing.Challenge) return Fail(400, "PAIRING_EXPIRED");
        pairings.Remove(id);
        var session = Issue(account.Id);
        return Results.Json(new { token = session.Token, expiresAt = session.ExpiresAt.ToString("O"), ownerId = session.OwnerId,
            refreshToken = session.RefreshToken, refreshExpiresAt = session.RefreshExpiresAt.ToString("O"), deviceId = Guid.NewGuid().ToString() });
    }
});
// A retry with the same rotation id gets the same session back; otherwise the refresh token is used up.
app.MapPost("/api/desktop/sessions/refresh", (JsonObject body) =>
{
    lock (state)
    {
        if ((string?)body["rotationId"] is { } rotation && rotations.TryGetValue(rotation, out var repeated)) return Results.Json(Reply(repeated));
        if ((string?)body["refreshToken"] is not { } refresh || !refreshes.Remove(refresh, out var old) || old.RefreshExpiresAt <= DateTimeOffset.UtcNow)
            return Fail(401, "AUTH_REQUIRED");
        sessions.Remove(old.Token);
        var session = Issue(old.OwnerId);
        if ((string?)body["rotationId"] is { } id) rotations[id] = session;
        return Results.Json(Reply(session));
    }
});

// An open upload of the same owner, start and size is resumed rather than started anew.
app.MapPost("/api/desktop/native", (JsonObject body, HttpContext context) => Authorized(context, owner =>
{
    var size = (long?)body["sizeBytes"] ?? 0;
    var startedAt = (string?)body["metadata"]?["startedAt"];
    if (size <= 0 || size > 2147483648L) return Fail(400, "UPLOAD_INVALID");
    lock (state)
    {
        var upload = uploads.Values.FirstOrDefault(item => item.OwnerId == owner && item.StartedAt == startedAt && item.Size == size && item.LessonId == "");
        if (upload is null)
        {
            upload = new Upload(Guid.NewGuid().ToString(), owner, startedAt, size, (int)((size + ChunkSize - 1) / ChunkSize));
            uploads[upload.Id] = upload;
        }
        return Results.Json(new { run = new { uploadId = upload.Id, audioKey = upload.AudioKey }, plan = new { chunkSize = ChunkSize, totalChunks = upload.TotalChunks } });
    }
}));
app.MapGet("/api/desktop/native/{id}/chunks", (string id, int? after, bool? verified, HttpContext context) => WithUpload(context, id, upload =>
{
    var parts = upload.Parts.Where(part => part.Key > (after ?? -1)).OrderBy(part => part.Key).ToArray();
    var page = parts.Take(100).Select(part => Part(part.Key, part.Value.Bytes, part.Value.Checksum)).ToArray();
    return Results.Json(new { parts = page, nextAfter = parts.Length > 100 ? parts[99].Key : (int?)null });
}));
app.MapPut("/api/desktop/native/{id}/chunks/{seq:int}", async (string id, int seq, HttpContext context) =>
{
    using var memory = new MemoryStream();
    await context.Request.Body.CopyToAsync(memory);
    var bytes = memory.ToArray();
    var checksum = context.Request.Headers["X-Checksum-Sha256"].ToString();
    return WithUpload(context, id, upload =>
    {
        if (seq < 0 || seq >= upload.TotalChunks || bytes.Length != (int)Math.Min(ChunkSize, upload.Size - (long)seq * ChunkSize)) return Fail(400, "CHUNK_INVALID");
        if (Convert.ToBase64String(SHA256.HashData(bytes)) != checksum) return Fail(400, "CHUNK_CHECKSUM");
        upload.Parts[seq] = (bytes, checksum);
        return Results.Json(new { part = Part(seq, bytes, checksum) });
    });
});
app.MapPost("/api/desktop/native/{id}/complete", (string id, HttpContext context) => WithUpload(context, id, upload =>
{
    if (upload.Parts.Count != upload.TotalChunks) return Fail(409, "INCOMPLETE_UPLOAD");
    var audio = upload.Parts.OrderBy(part => part.Key).SelectMany(part => part.Value.Bytes).ToArray();
    if (upload.LessonId == "")
    {
        upload.LessonId = Guid.NewGuid().ToString();
        lessons[upload.LessonId] = new Lesson(upload.LessonId, upload.OwnerId, upload.AudioKey, audio, Token());
    }
    Process(upload);
    return Results.Json(new { id = upload.Id, status = "processing", sha256 = Convert.ToHexStringLower(SHA256.HashData(audio)), bytes = (long)audio.Length });
}));
app.MapPost("/api/desktop/native/{id}/transcribe", (string id, HttpContext context) => WithUpload(context, id, upload =>
{
    if (upload.LessonId == "") return Fail(409, "INCOMPLETE_UPLOAD");
    Process(upload);
    return Results.Json(new { job = new { status = "queued" } });
}));
app.MapGet("/api/desktop/native/{id}/processing", (string id, HttpContext context) => WithUpload(context, id, upload =>
    Results.Json(new { status = upload.LessonId == "" ? "queued" : lessons[upload.LessonId].Status, lessonId = upload.LessonId == "" ? null : upload.LessonId })));
app.MapPost("/api/desktop/native/{id}/claim", (string id, HttpContext context) => WithUpload(context, id, upload =>
    upload.LessonId != "" && lessons[upload.LessonId].Status == "done" ? Results.Json(new { }) : Fail(409, "JOB_NOT_DONE")));

app.MapGet("/api/lessons/{id}/manifest", (string id, HttpContext context) => WithLesson(context, id, lesson =>
    Results.Json(new { latest = new { status = lesson.Status == "done" ? 2 : 1, progressStep = lesson.Status == "done" ? 9 : 8 }, statusToken = lesson.StatusToken })));
app.MapGet("/api/lessons/{id}/transcript", (string id, HttpContext context) => WithLesson(context, id, lesson =>
    Results.Json(new
    {
        latest = lesson.Status == "done" && lesson.Voice ? new { qualityFlags = "desktop-voice-review-accepted" } : null,
        silence = lesson.Status == "done" && !lesson.Voice ? new { reason = "no-speech" } : null,
    })));
app.MapGet("/api/internal/lessons/{id}", (string id, HttpContext context) => WithLesson(context, id, lesson => Results.Json(new { audioKey = lesson.AudioKey })));
app.MapGet("/api/lessons/{id}/audio", (string id, string? token, HttpContext context) => WithLesson(context, id, lesson =>
    token != lesson.StatusToken ? Fail(403, "AUDIO_TOKEN") : lesson.Audio.Length == 0 ? Fail(404, "AUDIO_MISSING")
        : Results.Bytes(lesson.Audio, "audio/wav", enableRangeProcessing: true)));

app.MapPost("/api/desktop/transfers/{id}/{report}", (string id, string report, JsonObject body, HttpContext context) => Authorized(context, owner =>
{
    if (report is not ("progress" or "final" or "result" or "complete")) return Fail(404, "REPORT_UNKNOWN");
    lock (state)
    {
        var transfer = transfers.TryGetValue(id, out var known) ? known : transfers[id] = new Transfer(owner);
        if (transfer.OwnerId != owner) return Fail(404, "UPLOAD_NOT_FOUND");
        transfer.Reports[report] = body;
        return Results.Json(new { });
    }
}));
app.MapGet("/api/desktop/transfers/count", (HttpContext context) => Authorized(context, owner =>
{
    lock (state) return Results.Json(new { count = transfers.Values.Count(item => item.OwnerId == owner && item.Reports.ContainsKey("complete")) });
}));

app.Run();

record Account(string Id, string Name, string Username);
record Session(string Token, DateTimeOffset ExpiresAt, string OwnerId, string RefreshToken, DateTimeOffset RefreshExpiresAt);
record Pairing(string OperationId, string Code, string Challenge, DateTimeOffset ExpiresAt) { public bool Approved { get; set; } }
record Upload(string Id, string OwnerId, string? StartedAt, long Size, int TotalChunks)
{
    public string AudioKey => $"desktop/{OwnerId}/{Id}.wav";
    public Dictionary<int, (byte[] Bytes, string Checksum)> Parts { get; } = [];
    public string LessonId { get; set; } = "";
}
record Lesson(string Id, string OwnerId, string AudioKey, byte[] Audio, string StatusToken)
{
    public string Status { get; set; } = "queued";
    public bool Voice { get; set; }
}
record Transfer(string OwnerId) { public Dictionary<string, JsonObject> Reports { get; } = []; }
