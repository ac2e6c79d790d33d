/*
 * Writes a completed job through one PrintJobStore and reads it back through a second store over
 * the same folder, checking that the job, its lookup by cloud id and its pending cloud report were
 * all persisted; the temporary folder is deleted even if an assertion fails.
 */
using ZenroRex.Models;
using ZenroRex.Services;
using Xunit;

namespace ZenroRex.Tests;

public sealed class PrintJobStoreTests
{
    [Fact]
    public void CompletedJobsAndPendingReportsSurviveARestart()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var paths = new BridgePaths(folder.FullName);
            var job = new PrintJob
            {
                Id = Guid.NewGuid(), PrinterName = "Front desk", FileName = "job.pdf", CreatedAt = DateTimeOffset.UtcNow
            };
            var store = new PrintJobStore(paths: paths);
            // TryAddOrGet returns true because no job with this cloud id exists yet.
            Assert.True(store.TryAddOrGet(job, "cloud-job-1", out _, out _));
            job.Status = PrintJobStatus.Completed;
            job.CompletedAt = DateTimeOffset.UtcNow;
            store.SaveCompleted(job, "cloud-job-1");

            var reopened = new PrintJobStore(paths: paths);

            Assert.Equal(PrintJobStatus.Completed, reopened.Get(job.Id)?.Status);
            Assert.Equal(job.Id, reopened.GetDuplicate("cloud-job-1")?.Id);
            Assert.Equal(job.Id, Assert.Single(reopened.GetAll()).Id);
            var report = Assert.Single(reopened.GetPendingReports());
            Assert.Equal(("cloud-job-1", PrintJobStatus.Completed), (report.JobId, report.Status));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
