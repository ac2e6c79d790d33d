// Stand-in for the LaunchDarkly.EventSource package, which NuGet does not serve here: a
// server-sent-events client with the members NorverioSseListener uses, reading the stream
// with System.Net.ServerSentEvents. It connects once per StartAsync; the caller reconnects.
using System.Net.ServerSentEvents;

namespace LaunchDarkly.EventSource;

public sealed class Configuration
{
    private Configuration(Uri uri, IReadOnlyList<KeyValuePair<string, string>> headers)
    {
        Uri = uri;
        RequestHeaders = headers;
    }

    public Uri Uri { get; }

    public IReadOnlyList<KeyValuePair<string, string>> RequestHeaders { get; }

    public static ConfigurationBuilder Builder(Uri uri) => new(uri);

    public sealed class ConfigurationBuilder
    {
        private readonly Uri _uri;
        private readonly List<KeyValuePair<string, string>> _headers = [];

        internal ConfigurationBuilder(Uri uri) => _uri = uri;

        public ConfigurationBuilder RequestHeader(string name, string value)
        {
            _headers.Add(new(name, value));
            return this;
        }

        public Configuration Build() => new(_uri, _headers.ToArray());
    }
}

/// <summary>
/// Holds only Data, whereas the package's MessageEvent also carries the event name, the last event
/// ID and the origin.
/// </summary>
public sealed class MessageEvent(string data) { public string Data { get; } = data; }

public sealed class MessageReceivedEventArgs(string eventName, MessageEvent message) : EventArgs
{
    public string EventName { get; } = eventName;
    public MessageEvent Message { get; } = message;
}

public sealed class ExceptionEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

/// <summary>
/// Carries no ReadyState, which the package's StateChangedEventArgs has.
/// </summary>
public sealed class StateChangedEventArgs : EventArgs;

public sealed class EventSource(Configuration configuration) : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly CancellationTokenSource _closing = new();

    public event EventHandler<StateChangedEventArgs>? Opened;
    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;
    public event EventHandler<ExceptionEventArgs>? Error;
    public event EventHandler<StateChangedEventArgs>? Closed;

    /// <summary>Reads the stream until it ends, fails or <see cref="Close"/> is called.</summary>
    public async Task StartAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, configuration.Uri);
            request.Headers.Accept.ParseAdd("text/event-stream");
            foreach (var (name, value) in configuration.RequestHeaders)
                request.Headers.TryAddWithoutValidation(name, value);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _closing.Token);
            // A failing status raises Error with an HttpRequestException here, where the package
            // reports an EventSourceServiceUnsuccessfulResponseException.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"Unexpected HTTP status {(int)response.StatusCode} from the event stream", null, response.StatusCode);
            Opened?.Invoke(this, new());
            await using var stream = await response.Content.ReadAsStreamAsync(_closing.Token);
            await foreach (var item in SseParser.Create(stream).EnumerateAsync(_closing.Token))
                MessageReceived?.Invoke(this, new(item.EventType, new MessageEvent(item.Data)));
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Error?.Invoke(this, new(exception));
        }
        Closed?.Invoke(this, new());
    }

    public void Close()
    {
        try { _closing.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        Close();
        _closing.Dispose();
    }
}
