using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenroRex.Services;

public sealed record PendingInstallerLogBatch(string CaptureId, ClientTelemetryLogBatch Payload, long NextOffset, int NextLine, int NextPart, bool Complete);

public sealed class InstallerLogTelemetry
{
    private const int MaxMessageCharacters = 1600;
    private const int MaxEntriesPerBatch = 8;
    private const int MaxLineBytes = 64 * 1024;
    private static readonly Regex SensitiveKey = new(@"\b(?:password|passwd|token|secret|api[_-]?key|authorization|private[_-]?key|credential|passphrase)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BearerCredential = new(@"\bBearer\s+[^\s;]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly string _directory;
    private readonly string _updateDirectory;
    private readonly object _gate = new();

    public InstallerLogTelemetry(BridgePaths paths)
    {
        _directory = Path.Combine(paths.DataDirectory, "telemetry", "installer-logs");
        _updateDirectory = paths.UpdateDirectory;
        Directory.CreateDirectory(_directory);
    }

    public string Start(string logPath, string targetVersion, string traceparent)
    {
        var cursor = new Cursor(Guid.NewGuid().ToString("N"), logPath, targetVersion, traceparent, DateTimeOffset.UtcNow, null, false, 0, 0, 0);
        Save(cursor);
        return cursor.Id;
    }

    public void SetProcess(string id, int processId)
    {
        lock (_gate)
        {
            var cursor = Load(id);
            if (cursor is not null)
            {
                Save(cursor with { ProcessId = processId });
            }
        }
    }

    public void MarkReady(string id)
    {
        lock (_gate)
        {
            var cursor = Load(id);
            if (cursor is not null)
            {
                Save(cursor with { Ready = true });
            }
        }
    }

    public PendingInstallerLogBatch? NextBatch()
    {
        lock (_gate)
        {
            foreach (var file in CursorFiles())
            {
                Cursor? cursor;
                try
                {
                    cursor = JsonSerializer.Deserialize<Cursor>(File.ReadAllText(file));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Could not read MSI telemetry cursor: " + ex.GetType().Name);
                    continue;
                }
                if (cursor is null)
                {
                    continue;
                }
                if (!cursor.Ready)
                {
                    if (cursor.ProcessId is int processId && InstallerIsRunning(processId, cursor.StartedAt))
                    {
                        continue;
                    }
                    if (cursor.ProcessId is null && DateTimeOffset.UtcNow - cursor.StartedAt < TimeSpan.FromMinutes(2))
                    {
                        continue;
                    }
                    if (File.Exists(cursor.LogPath) && DateTimeOffset.UtcNow - File.GetLastWriteTimeUtc(cursor.LogPath) < TimeSpan.FromSeconds(15))
                    {
                        continue;
                    }
                    cursor = cursor with { Ready = true };
                    Save(cursor);
                }
                if (ReadBatch(cursor) is { } batch) return batch;
            }
            return null;
        }
    }

    public void Acknowledge(PendingInstallerLogBatch batch)
    {
        lock (_gate)
        {
            var cursor = Load(batch.CaptureId);
            if (cursor is null || cursor.Offset > batch.NextOffset ||
                (cursor.Offset == batch.NextOffset && cursor.Line > batch.NextLine) ||
                (cursor.Offset == batch.NextOffset && cursor.Line == batch.NextLine && cursor.Part >= batch.NextPart))
            {
                return;
            }
            if (batch.Complete)
            {
                try
                {
                    File.Delete(CursorPath(cursor.Id));
                    PruneDeliveredLogs();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Could not finish MSI telemetry: " + ex.GetType().Name);
                }
            }
            else
            {
                Save(cursor with { Offset = batch.NextOffset, Line = batch.NextLine, Part = batch.NextPart });
            }
        }
    }

    private PendingInstallerLogBatch? ReadBatch(Cursor cursor)
    {
        if (!File.Exists(cursor.LogPath))
        {
            return Build(cursor, [new ClientTelemetryLogLine(0, 0, 1, "[MSI verbose log is missing]")], cursor.Offset, cursor.Line + 1, 0, true);
        }

        try
        {
            using var shared = new FileStream(cursor.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var (encoding, width) = DetectEncoding(shared);
            shared.Seek(cursor.Offset, SeekOrigin.Begin);
            using var stream = new BufferedStream(shared, 8192);
            long offset = cursor.Offset;
            int lineNumber = cursor.Line;
            var lines = new List<ClientTelemetryLogLine>();
            while (true)
            {
                var lineStart = offset;
                var read = ReadLine(stream, encoding, width, offset);
                if (read is null)
                {
                    break;
                }
                var (raw, nextOffset) = read.Value;
                var parts = SplitLine(RedactCredentials(raw));
                int partStart = lineNumber == cursor.Line ? cursor.Part : 0;
                for (int part = partStart; part < parts.Count; part++)
                {
                    lines.Add(new ClientTelemetryLogLine(lineNumber, part, parts.Count, parts[part]));
                    if (lines.Count == MaxEntriesPerBatch)
                    {
                        bool midLine = part + 1 < parts.Count;
                        return Build(cursor, lines, midLine ? lineStart : nextOffset, midLine ? lineNumber : lineNumber + 1, midLine ? part + 1 : 0, false);
                    }
                }
                offset = nextOffset;
                lineNumber++;
            }
            if (lines.Count == 0)
            {
                if (cursor.Line == 0)
                {
                    return Build(cursor, [new ClientTelemetryLogLine(0, 0, 1, "[MSI verbose log is empty]")], offset, 1, 0, true);
                }
                File.Delete(CursorPath(cursor.Id));
                return null;
            }
            return Build(cursor, lines, offset, lineNumber, 0, true);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Could not stream MSI verbose log: " + ex.GetType().Name);
            return null;
        }
    }

    private static (Encoding Encoding, int Width) DetectEncoding(FileStream file)
    {
        Span<byte> header = stackalloc byte[3];
        header.Clear();
        int read = (int)Math.Min(file.Length, header.Length);
        file.ReadExactly(header[..read]);
        if (read >= 2 && header[0] == 0xff && header[1] == 0xfe) return (Encoding.Unicode, 2);
        if (read >= 2 && header[0] == 0xfe && header[1] == 0xff) return (Encoding.BigEndianUnicode, 2);
        if (read >= 2 && header[1] == 0) return (Encoding.Unicode, 2);
        if (read >= 2 && header[0] == 0) return (Encoding.BigEndianUnicode, 2);
        return (Encoding.UTF8, 1);
    }

    private static (string Line, long NextOffset)? ReadLine(BufferedStream stream, Encoding encoding, int width, long offset)
    {
        using var bytes = new MemoryStream();
        bool truncated = false;
        while (true)
        {
            int first = stream.ReadByte();
            if (first < 0)
            {
                return bytes.Length == 0 && !truncated ? null : (Decode(bytes.ToArray(), encoding) + (truncated ? " [line truncated after 64 KiB]" : ""), offset);
            }
            if (bytes.Length < MaxLineBytes) bytes.WriteByte((byte)first); else truncated = true;
            offset++;
            if (width == 1)
            {
                if (first == (byte)'\n') break;
                continue;
            }
            int second = stream.ReadByte();
            if (second < 0)
            {
                return (Decode(bytes.ToArray(), encoding) + (truncated ? " [line truncated after 64 KiB]" : ""), offset);
            }
            if (bytes.Length < MaxLineBytes) bytes.WriteByte((byte)second); else truncated = true;
            offset++;
            if (encoding == Encoding.Unicode && first == (byte)'\n' && second == 0) break;
            if (encoding == Encoding.BigEndianUnicode && first == 0 && second == (byte)'\n') break;
        }
        return (Decode(bytes.ToArray(), encoding) + (truncated ? " [line truncated after 64 KiB]" : ""), offset);
    }

    private static string Decode(byte[] bytes, Encoding encoding)
    {
        string value;
        try
        {
            value = encoding.CodePage == Encoding.UTF8.CodePage ? new UTF8Encoding(false, true).GetString(bytes) : encoding.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            value = Encoding.Latin1.GetString(bytes);
        }
        return value.TrimStart('\uFEFF').TrimEnd('\r', '\n');
    }

    private static List<string> SplitLine(string line)
    {
        if (line.Length == 0) return [""];
        var values = new List<string>();
        for (int offset = 0; offset < line.Length;)
        {
            int length = Math.Min(MaxMessageCharacters, line.Length - offset);
            if (offset + length < line.Length && char.IsHighSurrogate(line[offset + length - 1])) length--;
            values.Add(line.Substring(offset, length));
            offset += length;
        }
        return values;
    }

    private static string RedactCredentials(string line)
    {
        if (SensitiveKey.IsMatch(line)) return "[MSI line redacted: sensitive property]";
        return BearerCredential.Replace(line, "Bearer [redacted]");
    }

    private static PendingInstallerLogBatch Build(Cursor cursor, List<ClientTelemetryLogLine> lines, long nextOffset, int nextLine, int nextPart, bool complete)
        => new(cursor.Id, new ClientTelemetryLogBatch("bridge.update.msiexec.log", cursor.Traceparent, new Dictionary<string, string>
        {
            ["target_version"] = cursor.TargetVersion,
            ["capture_id"] = cursor.Id,
            ["log_source"] = "msiexec"
        }, lines), nextOffset, nextLine, nextPart, complete);

    private static bool InstallerIsRunning(int processId, DateTimeOffset startedAt)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited && process.ProcessName.Equals("msiexec", StringComparison.OrdinalIgnoreCase) && Math.Abs((process.StartTime.ToUniversalTime() - startedAt.UtcDateTime).TotalMinutes) < 2;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Save(Cursor cursor)
    {
        try
        {
            var path = CursorPath(cursor.Id);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(cursor));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Could not persist MSI telemetry cursor: " + ex.GetType().Name);
        }
    }

    private Cursor? Load(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<Cursor>(File.ReadAllText(CursorPath(id)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private string CursorPath(string id) => Path.Combine(_directory, id + ".json");

    private void PruneDeliveredLogs()
    {
        try
        {
            var pendingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in CursorFiles())
            {
                if (JsonSerializer.Deserialize<Cursor>(File.ReadAllText(file)) is { } cursor) pendingPaths.Add(cursor.LogPath);
            }
            foreach (var path in Directory.GetFiles(_updateDirectory, "installer-*.log").Where(path => !pendingPaths.Contains(path)).OrderByDescending(File.GetLastWriteTimeUtc).Skip(10))
                File.Delete(path);
        }
        catch (Exception ex) { Console.Error.WriteLine("Could not prune delivered MSI logs: " + ex.GetType().Name); }
    }

    private string[] CursorFiles()
    {
        try { return Directory.GetFiles(_directory, "*.json"); }
        catch (Exception ex) { Console.Error.WriteLine("Could not list MSI telemetry cursors: " + ex.GetType().Name); return []; }
    }

    private sealed record Cursor(string Id, string LogPath, string TargetVersion, string Traceparent, DateTimeOffset StartedAt, int? ProcessId, bool Ready, long Offset, int Line, int Part);
}
