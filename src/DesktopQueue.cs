/*
 * Keeps a durable queue of desktop recordings, one JSON journal per recording id next to its WAV
 * file, and moves each through capture, fingerprinting and upload to the cloud. Prepare writes a
 * capturing journal, Finish hashes the finished audio to mark it recorded, and Recover repairs
 * captures left open by an earlier run. Sync runs one pass at a time behind a semaphore and hands
 * each due item of the current owner to Upload. Upload resumes from parts the server already
 * holds, sends the rest in fixed chunks, completes the upload, waits for processing and verifies
 * the result. State changes go back to the journal, and the count of unreadable journals from the
 * latest scan is shared with Summary.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace Calrobex;
sealed class DesktopQueue
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes, and the server's plan must use the same size, so a
    /// 10,000,000-byte recording is three chunks, the last of 1,611,392 bytes.
    /// </summary>
    internal const int ChunkSize = 4 << 20;
    string directory;
    DesktopCloud cloud;
    readonly Func<DateTimeOffset> now;
    readonly SemaphoreSlim sync = new(1,1);
    /// <summary>
    /// Number of journals that failed to load in the latest Items scan; each scan replaces it
    /// rather than adding to it.
    /// </summary>
    int unreadable;
    /// <summary>
    /// The clock is injectable; by default times come from UTC now, so the round-trip StartedAt
    /// strings share an offset and sort in time order.
    /// </summary>
    public DesktopQueue(string directory, DesktopCloud cloud, Func<DateTimeOffset>? clock = null){this.directory=directory;this.cloud=cloud;now=clock??(()=>DateTimeOffset.UtcNow);}
    string Journal(string id)=>Path.Combine(directory,id+".upload.json");string Audio(string id)=>Path.Combine(directory,id+".wav");
    QueueItem Load(string path)
    {
        using var stream=DesktopFiles.Open(path,8192,false,true);var bytes=new byte[stream.Length];stream.ReadExactly(bytes);var item=CloudJson.Decode<QueueItem>(bytes);
        // Any mismatch rejects the journal: the id must be a lowercase canonical GUID matching the
        // file name, the size must lie from 0 to 2^31 bytes, an owner id must be 1 to 16 digits
        // with no leading zero, a hash must be 64 lowercase hex characters, and the state must be
        // one the queue writes.
        if(item.Schema!=1||!Guid.TryParseExact(item.Id,"D",out var parsed)||item.Id!=parsed.ToString()||Path.GetFileName(path)!=item.Id+".upload.json"||item.Bytes<0||item.Bytes>2147483648L||item.StartedAt==null||item.StartedAt.Length>100||(item.OwnerId!=null&&!Regex.IsMatch(item.OwnerId,@"^[1-9][0-9]{0,15}$"))||(item.Sha256!=null&&!Regex.IsMatch(item.Sha256,"^[a-f0-9]{64}$"))||!new[]{"capturing","recorded","uploading","uploaded","uploaded-partial","processing","processing-unknown","attention","done"}.Contains(item.State))throw new CloudFailure("JOURNAL_INVALID");
        return item;
    }
    void Save(QueueItem item,bool createOnly=false)=>DesktopFiles.Write(Journal(item.Id),CloudJson.Encode(item),createOnly);
    List<QueueItem> Items()
    {
        var items=new List<QueueItem>();var failures=0;
        // A journal that cannot be read or fails validation is counted and skipped, so one bad
        // file does not stop the scan.
        foreach(var file in Directory.EnumerateFiles(directory,"*.upload.json"))
        {
            try{items.Add(Load(file));}
            catch(Exception e)when(e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or CloudFailure)
            {failures++;}
        }
        Volatile.Write(ref unreadable,failures);return items.OrderBy(x=>x.StartedAt,StringComparer.Ordinal).ToList();
    }
    public string Prepare()
    {
        var id=Guid.NewGuid().ToString();
        // The journal starts in capturing with no size or hash and is asked to be written
        // create-only; with no cloud owner it stays unlinked until AdoptUnlinked.
        Save(new(1,id,now().ToString("O"),cloud.Owner,"capturing",false,0,null,false,null,0),true);
        return id;
    }
    (long Bytes,string Hash) Fingerprint(string id)
    {
        using var file=DesktopFiles.Open(Audio(id),2147483648L,false,false);
        // A file of 44 bytes or fewer counts as an empty recording; the hash is lowercase hex, the
        // form Load accepts.
        if(file.Length<=44)throw new CloudFailure("EMPTY_RECORDING");
        return(file.Length,Convert.ToHexStringLower(SHA256.HashData(file)));
    }
    public void Finish(string id,bool interrupted)
    {
        var item=Load(Journal(id))with{Interrupted=interrupted};
        // A missing or empty recording moves the item to attention with its error code; I/O errors
        // are not caught here and reach the caller with the journal unchanged.
        try{var f=Fingerprint(id);item=item with{Bytes=f.Bytes,Sha256=f.Hash,State="recorded"};}
        catch(CloudFailure error){item=item with{State="attention",ErrorCode=error.Code};}
        Save(item);
    }
    public void Recover()
    {
        // Only journals still in capturing are handled, as left by a run that ended mid-recording.
        foreach(var item in Items().Where(x=>x.State=="capturing")){
            // The WAV is opened writable for WaveJournal.Recover and closed before Finish rehashes
            // it as interrupted; any failure leaves the item in attention with RECOVERY_REQUIRED.
            try{using(var wave=DesktopFiles.Open(Audio(item.Id),2147483648L,true,false))WaveJournal.Recover(wave);Finish(item.Id,true);}
            catch(Exception e)when(e is IOException or UnauthorizedAccessException or CloudFailure)
            {Save(item with{Interrupted=true,State="attention",ErrorCode="RECOVERY_REQUIRED"});}
        }
    }
    public void AdoptUnlinked(string owner)
    {
        // Only the signed-in owner may claim ownerless items, and captures still in progress stay
        // ownerless.
        if(cloud.Owner!=owner)throw new CloudFailure("OWNER_MISMATCH",403);
        foreach(var item in Items().Where(x=>x.OwnerId==null&&x.State!="capturing"))Save(item with{OwnerId=owner});
    }
    object Metadata(QueueItem item)=>new{recordingStack="v1-mediarecorder",sampleRate=AudioTimeline.Rate,mimeType="audio/wav",deviceLabel="desktop-system-mic",quality="desktop-pcm16-v1",startedAt=item.StartedAt,interrupted=item.Interrupted};
    async Task<QueueItem> Upload(QueueItem original)
    {
        string? checksum=null;
        try
        {
            // Size and start time are checked again here, so a journal without a recorded size
            // never starts an upload.
            if(original.Bytes<=0||original.Bytes>2147483648L||original.StartedAt==null||original.StartedAt.Length>100)throw new CloudFailure("RECORDING_INVALID");
            await DesktopRestore.ReadyAsync(cloud);
            var (run,plan)=await cloud.StartNativeUploadAsync(new{mode="desktop",sizeBytes=original.Bytes,metadata=Metadata(original)});
            // The server's plan must match the local split before anything is sent; TotalChunks is
            // the size divided by ChunkSize, rounded up.
            if(plan.ChunkSize!=ChunkSize||plan.TotalChunks!=(original.Bytes+ChunkSize-1)/ChunkSize)throw new CloudFailure("UPLOAD_START_FAILED");
            var present=new Dictionary<int,NativePart>();
            // Parts already on the server are collected so they can be skipped; a server-side
            // failure here means starting with none, and sequence numbers outside the plan are
            // ignored.
            try{var remote=await cloud.GetNativeChunksAsync(run.UploadId,false);foreach(var part in remote.Parts.Where(x=>x.Seq>=0&&x.Seq<plan.TotalChunks))present[part.Seq]=part;}
            catch(CloudFailure e)when(e.Server){present.Clear();}
            var uploaded=present.Values.Sum(x=>(long)x.Bytes);
            if(uploaded>original.Bytes)throw new CloudFailure("REMOTE_PARTS_INVALID");
            var startedBytes=uploaded;
            // UploadId is saved, and kept in original, before any chunk is sent, so the retry path
            // can query the same upload.
            Save(original=original with{State="uploading",UploadId=run.UploadId},false);
            using(var file=DesktopFiles.Open(Audio(original.Id),2147483648L,true,false)){
                file.Position=0;var buffer=new byte[ChunkSize];
                for(var seq=0;seq<plan.TotalChunks;seq++){
                    // Every chunk is ChunkSize except the last; in the 10,000,000-byte example,
                    // seq 2 gets 1,611,392 bytes.
                    var byteSize=(int)Math.Min(ChunkSize,original.Bytes-(long)seq*ChunkSize);
                    // The file is read in order, so a skipped chunk still moves the read position
                    // past its bytes.
                    if(present.TryGetValue(seq,out var existing)){if(existing.Bytes!=byteSize)throw new CloudFailure("REMOTE_PARTS_INVALID");file.Position+=byteSize;continue;}
                    var done=0;
                    // ReadAsync may return fewer bytes than asked, so reads repeat until the chunk
                    // is full; a read of zero means the file ended before the journaled size.
                    while(done<byteSize){
                        var read=await file.ReadAsync(buffer.AsMemory(done,byteSize-done));
                        if(read==0)throw new CloudFailure("AUDIO_FILE_UNREADABLE");
                        done+=read;
                    }
                    // The checksum lives outside the try so the retry path can look for the last
                    // chunk sent among the server's parts.
                    checksum=Convert.ToBase64String(SHA256.HashData(buffer.AsSpan(0,byteSize)));
                    var part=(await cloud.UploadNativeChunkAsync(run.UploadId,seq,buffer.AsMemory(0,byteSize),checksum)).Part;
                    // The server must echo the same checksum in one of its two fields.
                    if(!(part.Sha256==checksum||part.ChecksumSha256==checksum))throw new CloudFailure("REMOTE_PARTS_INVALID");
                    uploaded+=byteSize;
                    // Progress is reported as the running total, which includes parts skipped as
                    // already present.
                    await DesktopTransferReports.ReportAsync(cloud,run.UploadId,uploaded);
                }
                buffer.AsSpan().Clear();
            }
            var final=(await cloud.GetNativeChunksAsync(run.UploadId,true)).Parts.OrderBy(x=>x.Seq).ToArray();
            // The final list must have one part per planned chunk, consecutive sequence numbers
            // and the exact total size; a short total reports INCOMPLETE_UPLOAD, anything else
            // REMOTE_PARTS_INVALID.
            if(final.Length!=plan.TotalChunks||final.Zip(final.Skip(1),(a,b)=>a.Seq+1==b.Seq).Any(ok=>!ok)||final.Sum(x=>(long)x.Bytes)!=original.Bytes)throw new CloudFailure(final.Sum(x=>(long)x.Bytes)<original.Bytes?"INCOMPLETE_UPLOAD":"REMOTE_PARTS_INVALID");
            await DesktopTransferReports.FinalAsync(cloud,run.UploadId,final.Sum(x=>(long)x.Bytes),plan.TotalChunks,startedBytes);
            var startedAt=DateTimeOffset.UtcNow;
            await cloud.CompleteNativeUploadAsync(run.UploadId);
            ProcessingSnapshot result;
            // If waiting fails, transcription is requested and the wait is tried once more; a
            // second failure leaves through the outer handlers.
            try{result=await cloud.WaitNativeDoneAsync(run.UploadId);}
            catch(CloudFailure){await cloud.RequestNativeTranscribeAsync(run.UploadId);result=await cloud.WaitNativeDoneAsync(run.UploadId);}
            await DesktopBackgroundJobs.ClaimNativeResultAsync(cloud,run.UploadId);
            await DesktopTransferReports.AssociateResultAsync(cloud,run.UploadId,result.LessonId);
            await DesktopTransferReports.CompleteSuccessAsync(cloud,run.UploadId,startedBytes,result.LessonId,startedAt);
            // The journal is marked done before verification, and Sync then saves whatever state
            // the verification below returns.
            var updated=original with{State="done",UploadId=run.UploadId,LessonId=result.LessonId};Save(updated);
            try
            {
                // Transient statuses and missing audio during these checks leave the item
                // uploaded-partial for a later check instead of failing the upload.
                var manifest=await cloud.GetLessonManifestAsync(result.LessonId);
                // A latest status of 1 at step 8 counts as still processing, so the item returns
                // as uploaded and verification waits for a later pass.
                var processing=manifest.Latest?.Status==1&&manifest.Latest.ProgressStep==8;
                if(processing)return updated with{State="uploaded",NextAttempt=0};
                var transcript=await cloud.GetNativeTranscriptAsync(result.LessonId);
                var internalLesson=await cloud.GetInternalLessonAsync(result.LessonId);
                if(processing||internalLesson.AudioKey!=run.AudioKey)throw new CloudFailure("UPLOAD_AUDIO_MISSING");
                var audio=await cloud.VerifyDesktopPlaybackAsync(result.LessonId,manifest.StatusToken,checked((int)original.Bytes),plan.TotalChunks,checksum);
                // Ready needs a latest transcript, no silence result and the
                // desktop-voice-review-accepted quality flag.
                var ready=transcript.Latest!=null&&transcript.Silence==null&&(transcript.Latest.QualityFlags??"").Split(',').Any(f=>f.Trim()=="desktop-voice-review-accepted");
                // Verified audio with a ready transcript gives done, and missing audio with a
                // ready transcript gives attention; any other mix stays uploaded-partial, with
                // UPLOAD_AUDIO_MISSING for missing audio or UPLOAD_VERIFICATION_UNAVAILABLE when
                // only the transcript is ready.
                return updated with{State=audio==ArtifactVerification.Verified&&ready?"done":audio==ArtifactVerification.Missing&&ready?"attention":"uploaded-partial",ResultSeen=ready,
                    NextAttempt=0,ErrorCode=audio==ArtifactVerification.Verified?null:audio==ArtifactVerification.Missing?"UPLOAD_AUDIO_MISSING":ready?"UPLOAD_VERIFICATION_UNAVAILABLE":null};
            }
            catch(CloudFailure error)when(error.Status is 0 or >=500 or 408 or 429||error.Code=="UPLOAD_AUDIO_MISSING")
            {return updated with{State="uploaded-partial",NextAttempt=0,ErrorCode=error.Code=="UPLOAD_AUDIO_MISSING"?"UPLOAD_AUDIO_MISSING":"VERIFY_TEMPORARY"};}
        }
        catch(CloudFailure error)when(error.Status is 0 or 408 or 429 or >=500&&original.State!="processing")
        {
            // A failure before the upload started has no upload to query: the item stays for retry.
            if(original.UploadId==null)return original with{NextAttempt=0,ErrorCode=error.Code};
            // Reached only for statuses 0, 408, 429 or 5xx on an item not in processing; the
            // server's part list decides whether the interrupted upload went through.
            try{
                var remote=await cloud.GetNativeChunksAsync(original.UploadId,false);var next=original with{State="uploading",NextAttempt=0,ErrorCode=error.Code};
                // A server part carrying the checksum of the last chunk sent is taken as proof
                // that the upload went through, so the item is waited on, claimed, reported and
                // saved as done; otherwise it is saved as uploading for Sync to retry.
                if(checksum!=null&&remote.Parts.Any(x=>x.ChecksumSha256==checksum)){var result=await cloud.WaitNativeDoneAsync(original.UploadId);await DesktopBackgroundJobs.ClaimNativeResultAsync(cloud,original.UploadId);await DesktopTransferReports.AssociateResultAsync(cloud,original.UploadId,result.LessonId);await DesktopTransferReports.CompleteSuccessAsync(cloud,original.UploadId,remote.Parts.Sum(x=>(long)x.Bytes),result.LessonId,DateTimeOffset.UtcNow);Save(next with{State="done",LessonId=result.LessonId});return Load(Journal(original.Id));}
                Save(next);return Load(Journal(original.Id));
            }
            catch(Exception e)when(e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // If that query or a journal write fails with an I/O, access or not-supported
                // error, an item with no lesson id goes to attention and one with a lesson id to
                // uploaded-partial, while an item already uploaded-partial is left as it is.
                var current=Load(Journal(original.Id));
                if(current.State!="uploaded-partial")Save(current with{State=original.LessonId==null?"attention":"uploaded-partial",ErrorCode=error.Code,NextAttempt=0});
                return Load(Journal(original.Id));
            }
        }
        catch(CloudFailure error)
        {
            // Device and claim errors always end in attention.
            var authentication=error.Code is "DEVICE_UNAUTHORIZED" or "CLOUD_DEVICE_MISMATCH" or "EXTENSION_CLAIM_PENDING" or "INVALID_EXTENSION_CLAIM" or "CLOUD_UNAVAILABLE";
            // Codes that leave the outcome unknown, and any 2xx status, become processing-unknown
            // with a retry one minute from now; every other failure, including a transient one
            // while processing, goes to attention.
            var unknown=!authentication&&(error.Code is "CLOUD_RESPONSE_INVALID" or "JOB_STATUS_UNKNOWN" or "TRANSCRIPT_STATUS_UNKNOWN"||error.Status is >=200 and <300);
            return unknown?original with{State="processing-unknown",NextAttempt=now().ToUnixTimeMilliseconds()+60_000,ErrorCode=error.Code}
                :original with{State="attention",NextAttempt=0,ErrorCode=error.Code};
        }
    }
    public async Task<QueueSummary> Sync()
    {
        // Only one Sync runs at a time; Summary reads the journals without this lock.
        await sync.WaitAsync();
        try
        {
            var visible=false;var owner=cloud.Owner;var next=long.MaxValue;var pending=0;int? status=null;
            // Processing, uploading and recorded items go first, and the stable sort keeps the
            // oldest first within each group.
            foreach(var item in Items().OrderBy(x=>x.State switch{"processing"=>0,"uploading"=>1,"recorded"=>2,_=>3}))
            {
                // Items of other owners are only counted as pending, except captures.
                if(item.OwnerId!=owner){if(item.State!="capturing")pending++;continue;}
                // A finished item costs one transfer-report count lookup, made only while nothing
                // visible has been found yet.
                if(item.State is "done" or "uploaded-partial"){if(item.NextAttempt==0&&!visible){status=await DesktopTransferReports.CountAsync(cloud);visible=status>0;}continue;}
                // Items in other states, or not yet due, are skipped; upload states other than
                // processing still count as pending.
                if(item.State is not ("recorded" or "uploading" or "uploaded" or "processing" or "processing-unknown")||item.NextAttempt>now().ToUnixTimeMilliseconds()){if(item.State is "recorded" or "uploading" or "uploaded" or "processing-unknown")pending++;continue;}
                try{if(!await DesktopRestore.ReadyAsync(cloud)){next=Math.Min(next,item.NextAttempt+60000);pending++;continue;}}
                catch(CloudFailure error){
                    // A failed readiness check keeps states past the upload, and keeps any state
                    // on a transient status; otherwise the item moves to attention.
                    var state=item.State is "processing" or "uploaded" or "uploaded-partial" or "processing-unknown"||error.Status is 0 or 408 or 429 or >=500?item.State:"attention";
                    Save(item with{State=state,NextAttempt=0,ErrorCode=error.Code});continue;
                }
                // Work runs only while DesktopAuthority grants an operation, and the finally block
                // ends each granted one.
                if(!DesktopAuthority.TryBegin()){pending++;next=Math.Min(next,item.NextAttempt+60000);continue;}
                try
                {
                    var updated=await Upload(item);visible=visible||await DesktopBackgroundJobs.IsRecentlySyncedAsync(cloud.Owner);pending+=updated.State is "recorded" or "uploading" or "uploaded" or "processing" or "processing-unknown"?1:0;
                    // Done is saved as returned; processing retries at once, processing-unknown
                    // keeps Upload's one-minute delay, upload states retry after 950 to 1049 ms of
                    // jitter, and any other state waits at least a second from now.
                    if(updated.State=="done"){Save(updated);}
                    else Save(updated with{NextAttempt=updated.State switch
                    {
                        "processing"=>0,
                        "processing-unknown"=>updated.NextAttempt,
                        "recorded" or "uploading" or "uploaded"=>now().ToUnixTimeMilliseconds()+Random.Shared.Next(950,1050),
                        _=>Math.Max(now().ToUnixTimeMilliseconds()+1000,item.NextAttempt*2)
                    },ErrorCode=updated.ErrorCode??item.ErrorCode});
                    if(updated.NextAttempt>0)next=Math.Min(next,updated.NextAttempt);
                }finally{DesktopAuthority.EndOperation();}
            }
            // If no finished item triggered a count lookup, it is made once here.
            status??=await DesktopTransferReports.CountAsync(cloud);visible=visible||status>0;
            var latest=Items().Where(x=>x.OwnerId==owner).OrderByDescending(x=>x.StartedAt,StringComparer.Ordinal).FirstOrDefault();
            // Up to eight unannounced results are marked announced before returning, so each one
            // is listed once.
            var results=Items().Where(x=>x.OwnerId==owner&&x.ResultSeen&&!x.ResultAnnounced).Take(8).ToArray();
            foreach(var item in results)Save(item with{ResultAnnounced=true});
            // The error shown is the one on the owner's most recent recording, or null if it has
            // none.
            var lastError=latest?.OwnerId==owner?latest.ErrorCode:null;
            // Ownerless items count as unlinked only while no owner is signed in; a preview needs
            // a lesson id that parses as a GUID, and its minutes are bytes over two bytes per
            // sample at AudioTimeline.Rate, divided by 60.
            return new(pending,owner==null?Items().Count(x=>x.State!="capturing"&&x.OwnerId==null):0,
                Items().Count(x=>x.OwnerId!=null&&x.OwnerId!=owner),
                Volatile.Read(ref unreadable),lastError,owner!=null,visible,status.Value,
                results.Select(x=>x.LessonId!=null&&Guid.TryParse(x.LessonId,out var lessonId)?new LessonPreview(lessonId,"Transcript ready",x.StartedAt,"Finished · "+(x.Bytes/(AudioTimeline.Rate*2d)/60).ToString("0.0")+" minutes","done"):null).OfType<LessonPreview>().ToArray());
        }
        finally{sync.Release();}
    }
    public QueueSummary Summary()
    {
        // Each item counts in at most one of unlinked, foreign, attention or pending; finished and
        // capturing items count in none.
        var owner=cloud.Owner;var pending=0;var unlinked=0;var foreign=0;var attention=0;string? error=null;
        foreach(var item in Items())
        {
            if(item.OwnerId==null)unlinked++;
            else if(item.OwnerId!=owner)foreign++;
            else if(item.State is "attention" or "processing-unknown")attention++;
            else if(item.State is not ("done" or "uploaded-partial" or "capturing"))pending++;
            // The error kept is the last one, in start-time order, among the owner's items.
            if(item.OwnerId==owner&&item.ErrorCode!=null)error=item.ErrorCode;
        }
        // Journals that could not be read in the latest scan count as needing attention.
        attention+=Volatile.Read(ref unreadable);
        return new(pending,unlinked,foreign,attention,error);
    }
}
