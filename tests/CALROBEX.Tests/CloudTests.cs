using System.Buffers.Binary;
using System.Security.Cryptography;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calrobex.Tests;

/// <summary>Pairing and the upload queue, through DesktopCloud, BoundedDesktopTransport and DesktopQueue, against the stand-in.</summary>
public class CloudTests(StandInCloud standIn) : IClassFixture<StandInCloud>
{
    (DesktopCloud Cloud, RecordingTransport Transport) Client()
    {
        // The transport is returned beside the cloud so a test can read its Requests and set
        // FailNext or Fault.
        var transport = new RecordingTransport();
        return (new DesktopCloud(new MemoryVault(), transport, standIn.Origin), transport);
    }

    /// <summary>As the window does it: start, open the approval page as the browser would, poll, redeem.</summary>
    static async Task<string> Pair(DesktopCloud cloud)
    {
        var pair = await cloud.StartPairingAsync();
        using (var browser = new HttpClient()) (await browser.GetAsync(pair.ApprovalUrl)).EnsureSuccessStatusCode();
        Assert.Equal("approved", (await cloud.PollPairingAsync()).State);
        return await cloud.RedeemPairingAsync();
    }

    async Task<(DesktopCloud Cloud, RecordingTransport Transport, DesktopQueue Queue, string Directory)> PairedQueue()
    {
        var (cloud, transport) = Client();
        await Pair(cloud);
        var directory = Files.Temporary();
        return (cloud, transport, new DesktopQueue(directory, cloud), directory);
    }

    /// <summary>A finished recording of the given length, made the way the recorder makes it.</summary>
    static string Record(DesktopQueue queue, string directory, int bytes)
    {
        var id = queue.Prepare();
        var data = new byte[bytes];
        for (var i = 0; i < bytes / 2; i++) BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 0.3)));
        using (var journal = new WaveJournal(Path.Combine(directory, id + ".wav"))) journal.Append(data);
        queue.Finish(id, false);
        return id;
    }

    static QueueItem Item(string directory, string id) => CloudJson.Decode<QueueItem>(File.ReadAllBytes(Path.Combine(directory, id + ".upload.json")));

    /// <summary>The audio the stand-in assembled for a lesson, read whole (past the transport's 2 MB cap).</summary>
    async Task<byte[]> Audio(DesktopCloud cloud, string lessonId)
    {
        var manifest = await cloud.GetLessonManifestAsync(lessonId);
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", cloud.Vault.Load().Login!.Session.Token);
        return await client.GetByteArrayAsync(new Uri(standIn.Origin, $"api/lessons/{lessonId}/audio?token={manifest.StatusToken}"));
    }

    [Fact]
    public async Task Pairing_links_the_account_and_refuses_a_wrong_verifier_or_an_expired_request()
    {
        var (cloud, _) = Client();
        Assert.Equal("100200300", await Pair(cloud));
        Assert.Equal("100200300", cloud.Owner);
        Assert.Null(cloud.Vault.Load().Pair);
        Assert.NotNull(cloud.Vault.Load().Login?.Session.Token);

        var (other, _) = Client();
        var pair = await other.StartPairingAsync();
        using (var browser = new HttpClient()) await browser.GetAsync(pair.ApprovalUrl);
        await other.PollPairingAsync();
        // Replacing the stored verifier makes its hash differ from the challenge sent at start, so
        // redeem is refused with PAIRING_EXPIRED.
        other.Vault.Save(other.Vault.Load() with { Pair = other.Vault.Load().Pair! with { Verifier = "wrong" } });
        Assert.Equal("PAIRING_EXPIRED", (await Assert.ThrowsAsync<CloudFailure>(other.RedeemPairingAsync)).Code);
        Assert.Null(other.Owner);

        await other.StartPairingAsync();
        // Half a second past the fixture's pairing lifetime, so this request has surely expired
        // when polled.
        await Task.Delay(TimeSpan.FromSeconds(StandInCloud.PairingSeconds + 0.5));
        Assert.Equal("PAIRING_EXPIRED", (await Assert.ThrowsAsync<CloudFailure>(other.PollPairingAsync)).Code);
    }

    [Fact]
    public async Task A_recording_made_before_pairing_is_adopted_uploaded_verified_and_announced_once()
    {
        var (cloud, _) = Client();
        var directory = Files.Temporary();
        var queue = new DesktopQueue(directory, cloud);
        // ChunkSize + 3000 bytes of audio cannot fit one chunk, so the upload needs at least two.
        var id = Record(queue, directory, DesktopQueue.ChunkSize + 3000);
        // The recording was made with no owner; it is adopted with the owner id that pairing
        // returned.
        queue.AdoptUnlinked(await Pair(cloud));

        var summary = await queue.Sync();
        var item = Item(directory, id);
        Assert.Equal(("done", null), (item.State, item.ErrorCode));
        Assert.Equal(File.ReadAllBytes(Path.Combine(directory, id + ".wav")), await Audio(cloud, item.LessonId!));
        var result = Assert.Single(summary.Results!);
        Assert.Equal((Guid.Parse(item.LessonId!), "Finished · 2.2 minutes"), (result.Id, result.Detail));
        // A second Sync reports nothing, so the finished lesson is announced only once.
        Assert.Empty((await queue.Sync()).Results!);
    }

    [Fact]
    public async Task Sync_resumes_an_upload_and_sends_only_the_missing_chunks()
    {
        var (cloud, transport, queue, directory) = await PairedQueue();
        var id = Record(queue, directory, DesktopQueue.ChunkSize + 3000);
        var item = Item(directory, id);
        var file = File.ReadAllBytes(Path.Combine(directory, id + ".wav"));
        var (run, _) = await cloud.StartNativeUploadAsync(new { mode = "desktop", sizeBytes = item.Bytes, metadata = new { startedAt = item.StartedAt } });
        var first = file.AsMemory(0, DesktopQueue.ChunkSize);
        await cloud.UploadNativeChunkAsync(run.UploadId, 0, first, Convert.ToBase64String(SHA256.Create().ComputeHash(first.ToArray())));
        // Cleared so only the requests of the following Sync are checked: chunk 0 is already
        // stored, so just chunk 1 should be sent.
        transport.Requests.Clear();

        await queue.Sync();
        Assert.Equal([$"PUT /api/desktop/native/{run.UploadId}/chunks/1"], transport.Requests.Where(request => request.StartsWith("PUT")));
        Assert.Equal(file, await Audio(cloud, Item(directory, id).LessonId!));
    }

    [Fact]
    public async Task Sync_keeps_a_recording_after_a_server_failure_and_sends_it_on_the_next_try()
    {
        var (cloud, transport, queue, directory) = await PairedQueue();
        var id = Record(queue, directory, 64000);
        // The next PUT of a chunk fails, which leaves the item uploading with OVERLOADED and still
        // waiting.
        transport.FailNext = "PUT /api/desktop/native/";

        Assert.Equal(1, (await queue.Sync()).Waiting);
        Assert.Equal(("uploading", "OVERLOADED"), (Item(directory, id).State, Item(directory, id).ErrorCode));
        // A pause before the second try, which then finishes the upload.
        await Task.Delay(1200);
        await queue.Sync();
        Assert.Equal("done", Item(directory, id).State);
    }

    [Fact]
    public async Task Sync_checks_a_lesson_still_processing_again_and_an_unknown_outcome_only_after_a_minute()
    {
        var (cloud, transport, queue, directory) = await PairedQueue();
        var processing = Record(queue, directory, 64000);
        transport.Fault = new(200, "{\"latest\":{\"status\":1,\"progressStep\":8},\"statusToken\":\"\"}"u8.ToArray());
        transport.FailNext = "/manifest";
        await queue.Sync();
        Assert.Equal("uploaded", Item(directory, processing).State);
        // A queue whose clock is 2 s ahead checks the lesson again and now sees it done.
        await new DesktopQueue(directory, cloud, () => DateTimeOffset.UtcNow.AddSeconds(2)).Sync();
        Assert.Equal("done", Item(directory, processing).State);

        var unknown = Record(queue, directory, 64000);
        // A null reply to complete gives an unknown outcome, stored as processing-unknown with
        // CLOUD_RESPONSE_INVALID.
        transport.Fault = new(200, "null"u8.ToArray());
        transport.FailNext = "/complete";
        await queue.Sync();
        Assert.Equal(("processing-unknown", "CLOUD_RESPONSE_INVALID"), (Item(directory, unknown).State, Item(directory, unknown).ErrorCode));
        transport.Requests.Clear();
        // Within the minute the item counts as waiting and no native upload request is made for
        // it.
        Assert.Equal(1, (await queue.Sync()).Waiting);
        Assert.DoesNotContain(transport.Requests, request => request.Contains("/api/desktop/native"));
        // With the clock 61 s ahead the unknown outcome is checked again and completes.
        await new DesktopQueue(directory, cloud, () => DateTimeOffset.UtcNow.AddSeconds(61)).Sync();
        Assert.Equal("done", Item(directory, unknown).State);
    }

    [Fact]
    public async Task A_recording_of_another_account_is_counted_and_not_sent_and_an_unreadable_journal_needs_attention()
    {
        var (cloud, transport, queue, directory) = await PairedQueue();
        var id = Record(queue, directory, 64000);
        // Rewriting the journal with owner 555 makes the recording belong to another account.
        File.WriteAllBytes(Path.Combine(directory, id + ".upload.json"), CloudJson.Encode(Item(directory, id) with { OwnerId = "555" }));
        // A journal that is not valid JSON is counted as needing attention.
        File.WriteAllText(Path.Combine(directory, Guid.NewGuid() + ".upload.json"), "{broken");

        var summary = await queue.Sync();
        Assert.Equal((1, 1, 1), (summary.Waiting, summary.OtherOwner, summary.Attention));
        Assert.DoesNotContain(transport.Requests, request => request.Contains("/api/desktop/native"));
        // Summary reports the same attention count as the last Sync.
        Assert.Equal(1, queue.Summary().Attention);
    }
}
