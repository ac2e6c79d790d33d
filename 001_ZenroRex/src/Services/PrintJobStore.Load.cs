/*
 * Restores saved print jobs, their idempotency keys and pending status reports from the outcomes
 * file into the store's in-memory collections, then calls Prune. A missing path or file leaves the
 * store empty, and a read or parse failure is logged instead of thrown.
 */
using System.Text.Json;
namespace ZenroRex.Services;
public partial class PrintJobStore
{
    private void Load()
    {
        if(_outcomesPath is null||!File.Exists(_outcomesPath))
        {
            return;
        }

        try
        {
            var saved=JsonSerializer.Deserialize<SavedPrintState>(File.ReadAllBytes(_outcomesPath));
            if(saved is null)
            {
                return;
            }
            foreach(var (job,idempotencyKey) in saved.Jobs)
            {
                // A job id that is already present is skipped entirely, so its history entry and
                // idempotency key are not added a second time.
                if(!_jobs.TryAdd(job.Id,job))
                {
                    continue;
                }
                _history.Add(job.Id);
                if(idempotencyKey is not null)
                {
                    _idempotencyKeys.TryAdd(idempotencyKey,job.Id);
                }
            }
            foreach(var report in saved.Reports)
            {
                _pendingReports.TryAdd(report.JobId,report);
            }
            Prune();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are caught; entries added before the failure stay
            // in the store, and Prune is not run.
            _logger?.LogWarning(exception,"Could not read saved print outcomes; duplicate protection after restart may be lost");
        }
    }
}
