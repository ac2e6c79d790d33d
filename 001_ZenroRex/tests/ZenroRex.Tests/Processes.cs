using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroRex.Tests;

/// <summary>A built program of this solution, started as its own process on a loopback port.</summary>
public sealed class RunningProgram : IAsyncDisposable
{
    /// <summary>
    /// Test binaries sit under bin/&lt;configuration&gt;/&lt;framework&gt;/. The parent folder's
    /// name is the configuration, which is used to find the other programs of the same build.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// Six levels up from the test output folder is the repository root that every path below
    /// starts from.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../.."));
    /// <summary>The bridge's one data folder on this machine.</summary>
    public static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorveRio", "OnPremBridge");
    private readonly Process _process;
    private readonly StringWriter _output = new();

    private RunningProgram(Process process, string baseUrl)
    {
        _process = process;
        BaseUrl = baseUrl;
        Http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        // These handlers run on reader threads, hence the lock. Output takes the same lock.
        process.OutputDataReceived += (_, line) => { lock (_output) _output.WriteLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (_output) _output.WriteLine(line.Data); };
        // Reading starts only after the handlers are attached. Draining both streams keeps a full
        // pipe from stalling the child.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string BaseUrl { get; }

    /// <summary>The spooler stand-in's folder: its printers file and, under out/, what was printed.</summary>
    public string SpoolFolder { get; private set; } = "";

    public HttpClient Http { get; }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// The bridge in Development on a free port, with a fresh data folder, against the given cloud, with the
    /// spooler and PowerShell stand-ins and the given printers (a name, then optionally a tab and an address).
    /// </summary>
    public static async Task<RunningProgram> StartBridgeAsync(string cloudUrl, bool freshData = true,
        string[]? arguments = null, string[]? printers = null)
    {
        // The bridge has one data folder per machine, which is why tests run one at a time. A
        // fresh start deletes it.
        if (freshData && Directory.Exists(DataDirectory)) Directory.Delete(DataDirectory, recursive: true);
        var port = FreePort();
        var spool = Directory.CreateTempSubdirectory("winspool-").FullName;
        // One printer per line.
        File.WriteAllLines(Path.Combine(spool, "printers"), printers ?? ["Front desk", "Warehouse"]);
        // LD_LIBRARY_PATH points the native spooler calls at the stub library, and PATH puts the
        // PowerShell stub first, using the ':' separator of Unix. --skip-update is the default
        // argument.
        var bridge = await StartAsync(Path.Combine(Root, "001_ZenroRex/src/bin", Configuration, "net10.0/ZenroRex.dll"),
            arguments ?? ["--skip-update"], new()
            {
                ["ASPNETCORE_ENVIRONMENT"] = "Development",
                ["DevelopmentDashboardPort"] = port.ToString(),
                ["NorverioBaseUrl"] = cloudUrl,
                ["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/winspool/bin/native"),
                ["WINSPOOL_STUB_DIR"] = spool,
                ["PATH"] = Path.Combine(Root, "stubs/powershell") + ":" + Environment.GetEnvironmentVariable("PATH")
            }, $"http://127.0.0.1:{port}", "/api/health");
        // This is set only after startup, so it is empty while the bridge starts. DisposeAsync
        // deletes it.
        bridge.SpoolFolder = spool;
        return bridge;
    }

    /// <summary>What the spooler stand-in wrote, by file name.</summary>
    public string[] Printed() => Directory.Exists(Path.Combine(SpoolFolder, "out"))
        ? Directory.GetFiles(Path.Combine(SpoolFolder, "out")).Select(path => Path.GetFileName(path)).Where(name => name[0] != '.').Order().ToArray()
        : [];

    /// <summary>Waits until the local job has finished, and returns it.</summary>
    public async Task<JsonNode> FinishedJobAsync(HttpResponseMessage accepted)
    {
        // The accepted response must carry the new job's id.
        var id = (string?)(await accepted.Content.ReadFromJsonAsync<JsonNode>())!["id"];
        JsonNode? job = null;
        // The condition stores the last polled job, so it is returned without another request.
        await WaitUntilAsync(async () => (string?)(job = await GetJsonAsync($"/api/print-jobs/{id}"))["status"] is "Completed" or "Failed",
            "the print job did not finish");
        return job!;
    }

    /// <summary>The cloud stand-in on a free port.</summary>
    public static async Task<RunningProgram> StartCloudAsync(int tokenLifetimeSeconds = 3600)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        return await StartAsync(Path.Combine(Root, "stubs/NorveRioCloud/bin", Configuration, "net10.0/NorveRioCloud.dll"),
            ["--urls", url], new() { ["TokenLifetimeSeconds"] = tokenLifetimeSeconds.ToString() }, url, "/stub/telemetry");
    }

    /// <summary>The label printer stand-in at a loopback address, keeping labels under LabelFolder.</summary>
    public static async Task<RunningProgram> StartLabelPrinterAsync(string address, params string[] settings)
    {
        var labels = Directory.CreateTempSubdirectory("labels-").FullName;
        var printer = await StartAsync(Path.Combine(Root, "stubs/LabelPrinter/bin", Configuration, "net10.0/LabelPrinter.dll"),
            [address, "--out", labels, .. settings], [], $"http://{address}", "/");
        printer.LabelFolder = labels;
        return printer;
    }

    public string LabelFolder { get; private set; } = "";

    private static async Task<RunningProgram> StartAsync(string program, string[] arguments,
        Dictionary<string, string> environment, string baseUrl, string readyPath)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.GetDirectoryName(program)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList passes each argument whole, so paths with spaces need no quoting.
        start.ArgumentList.Add(program);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // These entries override the inherited environment; the PATH given replaces the inherited
        // one.
        foreach (var (name, value) in environment) start.Environment[name] = value;
        var running = new RunningProgram(Process.Start(start)!, baseUrl);
        await running.WaitUntilAsync(async () =>
        {
            // While the program is still starting, a refused connection counts as not ready
            // instead of failing.
            try { return (await running.Http.GetAsync(readyPath)).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }, $"{Path.GetFileName(program)} did not start");
        return running;
    }

    /// <summary>Polls until the condition holds, or fails with what the program printed.</summary>
    public async Task WaitUntilAsync(Func<Task<bool>> condition, string failure, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            // If the program has exited, the wait stops at once, and its output goes into the
            // exception.
            if (DateTime.UtcNow > deadline || _process.HasExited)
                throw new TimeoutException(failure + Environment.NewLine + Output);
            // With the default 30 seconds this polls about 150 times.
            await Task.Delay(200);
        }
    }

    public async Task<JsonNode> GetJsonAsync(string path) => (await Http.GetFromJsonAsync<JsonNode>(path))!;

    /// <summary>A local API change, with the header LocalApiBoundary asks for.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body)
        };
        request.Headers.Add("X-NorveRio-Local-Request", "1");
        return await Http.SendAsync(request);
    }

    /// <summary>Registers this bridge with the cloud and boards it, as an operator does with the passphrase.</summary>
    public async Task<JsonNode> PairAsync(RunningProgram cloud)
    {
        string? passphrase = null;
        // deviceCode is null until the bridge has a passphrase to show, so this polls.
        await WaitUntilAsync(async () =>
            (passphrase = (string?)(await GetJsonAsync("/api/pairing"))["deviceCode"]) is not null, "no passphrase");
        var boarded = await cloud.Http.PostAsJsonAsync("/stub/boardings", new { passphrase });
        // The boarding response is the new print agent.
        var agent = (await boarded.Content.ReadFromJsonAsync<JsonNode>())!;
        await WaitUntilAsync(async () => (string?)(await GetJsonAsync("/api/pairing"))["status"] == "Boarded", "not boarded");
        return agent;
    }

    /// <summary>Sends the program a signal, as `kill` does.</summary>
    public void Signal(string signal) => Process.Start("kill", ["-" + signal, _process.Id.ToString()])!.WaitForExit();

    /// <summary>Waits for the program to end, and returns its exit code.</summary>
    public async Task<int> ExitCodeAsync()
    {
        // Throws on cancellation after 30 seconds instead of hanging on a program that does not
        // stop.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _process.WaitForExitAsync(timeout.Token);
        return _process.ExitCode;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 makes the OS pick a free port. The listener closes on return, and the program
        // binds the port afterwards.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        if (!_process.HasExited)
        {
            // The whole process tree is killed, so anything the program started goes too.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        // Empty paths are skipped; a cloud has neither folder.
        foreach (var folder in new[] { SpoolFolder, LabelFolder }.Where(folder => folder.Length > 0))
            Directory.Delete(folder, recursive: true);
    }
}
