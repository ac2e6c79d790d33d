/*
 * Keeps print jobs in memory, deduplicates submissions by idempotency key and by job id, and
 * remembers finished-job reports that still have to be delivered. Every public member takes one
 * lock, and all but RemoveUnstarted and RemovePendingReport prune expired state first, so readers
 * see only live entries. When a data directory is given, finished unexpired jobs with their keys,
 * plus pending reports, are written as JSON through a temporary file; write failures are logged
 * rather than thrown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ZenroRex.Models;
namespace ZenroRex.Services;
public partial class PrintJobStore
{
    /// <summary>
    /// A finished job without ExpiresAt expires 24 hours after CreatedAt, for example created at
    /// 10:00 means expired at 10:00 the next day.
    /// </summary>
    private static readonly TimeSpan HistoryLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// 16 MiB, or 16,777,216 bytes; larger state is not written and the previous file stays in
    /// place.
    /// </summary>
    private const int MaximumSavedBytes = 16 * 1024 * 1024;
    private const int MaximumCompletedHistory = 1000;
    /// <summary>
    /// Caps both the job map and the pending reports; at the cap new jobs are refused and new
    /// reports dropped silently.
    /// </summary>
    private const int MaximumRememberedJobs = 10000;
    private readonly TimeProvider _time;
    private readonly string? _outcomesPath;
    private readonly ILogger<PrintJobStore>? _logger;
    private readonly object _gate=new();
    private readonly Dictionary<string,PendingPrintReport> _pendingReports=[];
    private readonly Dictionary<Guid,PrintJob> _jobs=new();
    /// <summary>
    /// Ids listed by GetAll; a job can leave this set yet stay in _jobs while a key still points to
    /// it or while it is unfinished.
    /// </summary>
    private readonly HashSet<Guid> _history=[];
    /// <summary>
    /// Lookups index _jobs with these ids directly, so every referenced id must stay in _jobs.
    /// </summary>
    private readonly Dictionary<string,Guid> _idempotencyKeys=[];
    public PrintJobStore(TimeProvider? timeProvider=null,BridgePaths? paths=null,ILogger<PrintJobStore>? logger=null)
    {
        _time=timeProvider??TimeProvider.System;
        _outcomesPath=paths is null?null:Path.Combine(paths.DataDirectory,"print-outcomes.json");
        _logger=logger;
        Load();
    }

    /// <summary>
    /// Only Completed or Failed jobs are handled; the job is not added to _jobs here. Persist runs
    /// even when no report is added, so the file picks up the job's finished status.
    /// </summary>
    public void SaveCompleted(PrintJob job,string? norverioJobId=null,string? parentTraceparent=null)
    {
        if(job.Status is not (PrintJobStatus.Completed or PrintJobStatus.Failed))
        {
            return;
        }

        lock(_gate)
        {
            Prune();

            var expiresAt=job.ExpiresAt??job.CreatedAt+HistoryLifetime;
            if(norverioJobId is not null&&expiresAt>_time.GetUtcNow()&&_pendingReports.Count<MaximumRememberedJobs)
            {
                // TryAdd keeps any report already held for this id.
                _pendingReports.TryAdd(norverioJobId,new PendingPrintReport(norverioJobId,job.Status,job.Error,expiresAt,parentTraceparent));
            }
            Persist();
        }
    }
    public IReadOnlyList<PendingPrintReport> GetPendingReports()
    {
        lock(_gate)
        {
            Prune();
            return _pendingReports.Values.ToArray();
        }
    }
    public void SavePendingReport(PendingPrintReport report)
    {
        lock(_gate)
        {
            Prune();
            // Expired or duplicate reports are ignored; an existing entry is never replaced.
            if(report.ExpiresAt<=_time.GetUtcNow()||_pendingReports.ContainsKey(report.JobId))
            {
                return;
            }
            if(_pendingReports.Count>=MaximumRememberedJobs)
            {
                return;
            }

            _pendingReports.Add(report.JobId,report);
            Persist();
        }
    }
    public void RemovePendingReport(string jobId)
    {
        lock(_gate)
        {
            if(_pendingReports.Remove(jobId))
            {
                Persist();
            }
        }
    }
    private void Persist()
    {
        if(_outcomesPath is null)
        {
            return;
        }

        // Writing a sibling file and then moving it over the target replaces the saved file in one
        // step instead of leaving it half-written.
        var temporaryPath=_outcomesPath+".tmp";
        try
        {
            // TryAddOrGet adds one key only with a newly stored job, which this inversion relies
            // on to find each job's key.
            var keysByJobId=_idempotencyKeys.ToDictionary(entry=>entry.Value,entry=>entry.Key);
            var now=_time.GetUtcNow();
            // Queued or running jobs are not saved, only finished ones that have not expired.
            var saved=new SavedPrintState(
                _jobs.Values.Where(job=>job.Status is PrintJobStatus.Completed or PrintJobStatus.Failed&&(job.ExpiresAt??job.CreatedAt+HistoryLifetime)>now)
                    .Select(job=>new SavedPrintJob(job,keysByJobId.GetValueOrDefault(job.Id)))
                    .ToArray(),
                _pendingReports.Values.ToArray());
            var bytes=JsonSerializer.SerializeToUtf8Bytes(saved);
            if(bytes.Length>MaximumSavedBytes)
            {
                _logger?.LogWarning("Print outcomes exceed the saved size limit; duplicate protection after restart may be lost");
                return;
            }
            File.WriteAllBytes(temporaryPath,bytes);
            File.Move(temporaryPath,_outcomesPath,true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(exception,"Could not save print outcomes; duplicate protection after restart may be lost");
        }
        finally
        {
            try
            {
                // After a successful move the temporary file is already gone; after a failure this
                // removes the leftover.
                File.Delete(temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger?.LogWarning(exception,"Could not clean up the temporary print outcomes file");
            }
        }
    }
    /// <summary>
    /// A hint only; TryAddOrGet checks the cap again under the lock.
    /// </summary>
    public bool CanAcceptNewJob { get { lock(_gate) { Prune(); return _jobs.Count<MaximumRememberedJobs; } } }
    public PrintJob? Get(Guid id)
    {
        lock(_gate)
        {
            Prune();
            return _jobs.GetValueOrDefault(id);
        }
    }
    public PrintJob? GetDuplicate(string idempotencyKey)
    {
        lock(_gate)
        {
            Prune();
            return _idempotencyKeys.TryGetValue(idempotencyKey,out var id)?_jobs[id]:null;
        }
    }
    public IReadOnlyList<PrintJob> GetAll()
    {
        lock(_gate)
        {
            Prune();
            return _history.Select(id=>_jobs[id])
                .OrderByDescending(job=>job.CreatedAt)
                .ToList();
        }
    }
    /// <summary>
    /// An existing key wins even if the candidate differs, then a stored job with the same id is
    /// returned. The method returns false only when the store is full, and added is true only when
    /// the candidate itself was stored.
    /// </summary>
    public bool TryAddOrGet(
        PrintJob candidate,
        string? idempotencyKey,
        [NotNullWhen(true)]out PrintJob? job,
        out bool added)
    {
        lock(_gate)
        {
            Prune();
            added=false;

            if(idempotencyKey is not null&&_idempotencyKeys.TryGetValue(idempotencyKey,out var existingId))
            {
                job=_jobs[existingId];
                return true;
            }
            if(_jobs.TryGetValue(candidate.Id,out job))
            {
                return true;
            }
            if(_jobs.Count>=MaximumRememberedJobs)
            {
                job=null;
                return false;
            }

            _jobs.Add(candidate.Id,candidate);
            _history.Add(candidate.Id);
            if(idempotencyKey is not null)
            {
                _idempotencyKeys.Add(idempotencyKey,candidate.Id);
            }

            job=candidate;
            added=true;
            return true;
        }
    }
    public void RemoveUnstarted(PrintJob job)
    {
        lock(_gate)
        {
            // Removes only the exact stored instance while it is queued with no execution owner,
            // along with its keys. Nothing is persisted, because unfinished jobs are never saved.
            if(job.HasExecutionOwner||job.Status!=PrintJobStatus.Queued||
                !_jobs.TryGetValue(job.Id,out var existing)||!ReferenceEquals(existing,job))
            {
                return;
            }

            _jobs.Remove(job.Id);
            _history.Remove(job.Id);
            foreach(var key in _idempotencyKeys
                .Where(entry=>entry.Value==job.Id)
                .Select(entry=>entry.Key)
                .ToArray())
            {
                _idempotencyKeys.Remove(key);
            }
        }
    }
    private void Prune()
    {
        var now=_time.GetUtcNow();
        foreach(var key in _pendingReports.Where(entry=>entry.Value.ExpiresAt<=now).Select(entry=>entry.Key).ToArray())
        {
            _pendingReports.Remove(key);
        }
        var cutoff=now-HistoryLifetime;
        // Finished jobs are ranked newest first by CompletedAt, or CreatedAt when that is missing;
        // those past the first 1000 or older than 24 hours leave _history. With 1005 recent ones,
        // the 5 oldest go.
        var completed=_history.Select(id=>_jobs[id]).Where(job=>job.Status is PrintJobStatus.Completed or PrintJobStatus.Failed)
            .OrderByDescending(job=>job.CompletedAt??job.CreatedAt).ThenByDescending(job=>job.CreatedAt).ToArray();
        // With no finished jobs listed and every job listed, there is nothing to trim.
        if(completed.Length==0&&_history.Count==_jobs.Count)
        {
            return;
        }
        for(var index=0;index<completed.Length;index++)
        {
            if(index>=MaximumCompletedHistory||(completed[index].CompletedAt??completed[index].CreatedAt)<=cutoff)
            {
                _history.Remove(completed[index].Id);
            }
        }
        // Dropping expired keys means a later submission with the same key creates a new job.
        foreach(var key in _idempotencyKeys.Where(entry=>_jobs[entry.Value] is{Status:PrintJobStatus.Completed or PrintJobStatus.Failed} job
            &&(job.ExpiresAt??job.CreatedAt+HistoryLifetime)<=now)
            .Select(entry=>entry.Key).ToArray())
        {
            _idempotencyKeys.Remove(key);
        }
        if(_history.Count==_jobs.Count)
        {
            return;
        }
        var referencedIds=_idempotencyKeys.Values.ToHashSet();
        foreach(var (id,job) in _jobs.ToArray())
        {
            // A job leaves _jobs only when it is finished, out of history and referenced by no
            // key, which keeps key lookups valid.
            if(!_history.Contains(id)&&!referencedIds.Contains(id)&&job.Status is PrintJobStatus.Completed or PrintJobStatus.Failed)
            {
                _jobs.Remove(id);
            }
        }
    }
    /// <summary>
    /// Shape of the saved JSON file.
    /// </summary>
    private sealed record SavedPrintState(SavedPrintJob[] Jobs,PendingPrintReport[] Reports);
    private sealed record SavedPrintJob(PrintJob Job,string? IdempotencyKey);
}
