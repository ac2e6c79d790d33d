// Stand-in for a network label printer (a ZPL printer such as a Zebra), for running and testing
// the bridge on this machine:
//   dotnet run --project stubs/LabelPrinter -- 127.0.0.2 [--out DIR] [setting=value ...]
// On TCP port 9100 of that loopback address it answers the host status (~HS), the host
// identification (~HI) and SGD `! U1 getvar "name"` queries from its settings, and keeps each label
// it is sent, byte for byte, as a file under DIR (default: labels/ beside where it runs). On HTTP
// port 80 it serves a plain status page. It prints nothing.
using System.Net;
using System.Net.Sockets;
using System.Text;

var address = IPAddress.Parse(args.FirstOrDefault(argument => !argument.StartsWith("--") && !argument.Contains('=')) ?? "127.0.0.2");
var outFolder = args.SkipWhile(argument => argument != "--out").Skip(1).FirstOrDefault() ?? "labels";
Directory.CreateDirectory(outFolder);
var settings = new Dictionary<string, string>
{
    ["model"] = "ZD421-203dpi",
    ["firmware"] = "V93.21.26Z",
    ["dots_per_mm"] = "8",
    ["ezpl.print_width"] = "832",
    ["zpl.label_length"] = "1218",
    ["rfid.enable"] = "off",
    ["zpl.left_position"] = "0",
    ["zpl.label_top"] = "0",
    ["paper_out"] = "0",
    ["paused"] = "0",
    ["head_open"] = "0",
    ["ribbon_out"] = "0"
};
foreach (var setting in args.Where(argument => argument.Contains('=')))
    settings[setting[..setting.IndexOf('=')]] = setting[(setting.IndexOf('=') + 1)..];
var labels = 0;

var zpl = new TcpListener(address, 9100);
zpl.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await zpl.AcceptTcpClientAsync();
        _ = Task.Run(() => ServeAsync(client));
    }
});

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://{address}:80");
var app = builder.Build();
app.MapGet("/", () => Results.Content(
    $"<!doctype html><title>{settings["model"]}</title><h1>{settings["model"]}</h1><p>Firmware {settings["firmware"]}</p>" +
    $"<p>Status: {(settings["paper_out"] == "1" ? "PAPER OUT" : settings["paused"] == "1" ? "PAUSED" : "READY")}</p>" +
    $"<p>Labels received: {Volatile.Read(ref labels)}</p>", "text/html"));
app.Run();

async Task ServeAsync(TcpClient client)
{
    using var connection = client;
    var stream = client.GetStream();
    var pending = new List<byte>();
    FileStream? label = null;
    var buffer = new byte[8192];
    try
    {
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            // Once a label has begun, every later byte on this connection goes into that one file
            // and nothing more is answered. Several labels, or a ~HS sent after a label, on one
            // connection therefore end up in a single file. A Zebra printer acts on tilde commands
            // as they come and prints each ^XA…^XZ label on its own.
            if (label is not null)
            {
                await label.WriteAsync(buffer.AsMemory(0, read));
                continue;
            }
            pending.AddRange(buffer.AsSpan(0, read).ToArray());
            while (pending.Count > 0 && label is null)
            {
                var text = Encoding.ASCII.GetString(pending.ToArray());
                var start = text.Length - text.TrimStart('\r', '\n', ' ').Length;
                text = text[start..];
                if (text.Length == 0) { pending.Clear(); break; }
                var (answer, consumed) = Answer(text);
                if (answer is not null)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
                    pending.RemoveRange(0, start + consumed);
                }
                else if (IsQueryPrefix(text)) break;
                else
                {
                    label = File.Create(Path.Combine(outFolder, $"label-{Interlocked.Increment(ref labels):D4}.zpl"));
                    await label.WriteAsync(pending.ToArray());
                    pending.Clear();
                }
            }
        }
    }
    catch (IOException) { }
    finally
    {
        label?.Dispose();
    }
}

(string? Answer, int Consumed) Answer(string text)
{
    const char stx = '\u0002', etx = '\u0003';
    if (text.StartsWith("~HS", StringComparison.Ordinal))
        return ($"{stx}030,{settings["paper_out"]},{settings["paused"]},{settings["zpl.label_length"]},000,0,0,0,000,0,0,0{etx}\r\n" +
            $"{stx}000,0,{settings["head_open"]},{settings["ribbon_out"]},0,0,0,0,00000000,0,000{etx}\r\n" +
            $"{stx}1234,0{etx}\r\n", 3);
    if (text.StartsWith("~HI", StringComparison.Ordinal))
        return ($"{stx}{settings["model"]},{settings["firmware"]},{settings["dots_per_mm"]},8192KB,{(settings["rfid.enable"] == "on" ? "R" : "")}{etx}\r\n", 3);
    if (text.StartsWith("! U1 getvar", StringComparison.Ordinal) && text.IndexOf('\n') is var end and > 0)
    {
        var name = text[..end].Split('"') is { Length: >= 2 } parts ? parts[1] : "";
        return ($"\"{settings.GetValueOrDefault(name, "?")}\"", end + 1);
    }
    return (null, 0);
}

static bool IsQueryPrefix(string text)
    => "~HS".StartsWith(text, StringComparison.Ordinal) || "~HI".StartsWith(text, StringComparison.Ordinal)
        || text.StartsWith("! U1 getvar", StringComparison.Ordinal) || "! U1 getvar".StartsWith(text, StringComparison.Ordinal);
