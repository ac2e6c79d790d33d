using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using NorveRio.DeviceAuth;
using Xunit;

namespace ZenroRex.Tests;

/// <summary>Pairing with NorveRio through NorveRio.DeviceAuth, against the cloud stand-in.</summary>
public sealed class PairingTests
{
    [Fact]
    public async Task ABoardedBridgeConnectsAndStaysBoardedAfterARestart()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        JsonNode agent;
        await using (var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl))
        {
            agent = await bridge.PairAsync(cloud);
            await bridge.WaitUntilAsync(async () => (bool)(await bridge.GetJsonAsync("/api/connection"))["connected"]!,
                "the print stream did not connect");
        }

        await using var restarted = await RunningProgram.StartBridgeAsync(cloud.BaseUrl, freshData: false);
        await restarted.WaitUntilAsync(async () => (string?)(await restarted.GetJsonAsync("/api/pairing"))["status"] == "Boarded",
            "the restarted bridge is not boarded");

        var agents = (await cloud.GetJsonAsync("/stub/print_agents")).AsArray();
        Assert.Equal((string?)agent["printAgentId"], (string?)Assert.Single(agents)!["printAgentId"]);
    }

    [Fact]
    public async Task DisconnectOffboardsAndAsksForANewBoarding()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);
        var unpaired = await bridge.SendAsync(HttpMethod.Post, "/api/pairing/disconnect");
        await bridge.PairAsync(cloud);

        var disconnected = await bridge.SendAsync(HttpMethod.Post, "/api/pairing/disconnect");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, unpaired.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, disconnected.StatusCode);
        await bridge.WaitUntilAsync(async () => (string?)(await bridge.GetJsonAsync("/api/pairing"))["status"] == "ReadyForBoarding",
            "the bridge did not ask for a new boarding");
        Assert.Empty((await cloud.GetJsonAsync("/stub/print_agents")).AsArray());
    }

    [Fact]
    public async Task AForgedSignatureGetsNoToken()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        var device = new TestKeyStore();
        await BoardAsync(cloud, device);
        device.Forge = true;
        using var session = new DeviceAuthSession(new(cloud.Http, cloud.BaseUrl, device), (_, _) => { });

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => session.AuthenticateAsync(CancellationToken.None));

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Null(session.ValidAccessToken);
        Assert.False(session.AwaitingBoarding);
    }

    [Fact]
    public async Task AnExpiringTokenIsReplaced()
    {
        await using var cloud = await RunningProgram.StartCloudAsync(tokenLifetimeSeconds: 2);
        var device = new TestKeyStore();
        await BoardAsync(cloud, device);
        using var session = new DeviceAuthSession(new(cloud.Http, cloud.BaseUrl, device), (_, _) => { });

        await session.AuthenticateAsync(CancellationToken.None);
        var first = session.ValidAccessToken;
        await cloud.WaitUntilAsync(() => Task.FromResult(session.ValidAccessToken is { } token && token != first),
            "no new token was fetched", seconds: 10);

        Assert.NotNull(first);
        Assert.Equal(HttpStatusCode.Accepted, (await cloud.Http.SendAsync(Authorized(session.ValidAccessToken!))).StatusCode);
    }

    private static HttpRequestMessage Authorized(string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/device/telemetry")
        {
            Content = JsonContent.Create(new { traces = Array.Empty<object>(), events = Array.Empty<object>() })
        };
        request.Headers.Authorization = new("Bearer", token);
        return request;
    }

    private static async Task BoardAsync(RunningProgram cloud, IDeviceKeyStore device)
    {
        var registered = await cloud.Http.PostAsJsonAsync("/public/device_registrations",
            new DeviceRegistrationRequest(device.GetPublicKeyJwk(), "test", "NORVERIO_BRIDGE"),
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        var passphrase = (string?)(await registered.Content.ReadFromJsonAsync<JsonNode>())!["deviceBoardingPassphrase"];
        (await cloud.Http.PostAsJsonAsync("/stub/boardings", new { passphrase })).EnsureSuccessStatusCode();
    }

    /// <summary>A device key that can be told to sign with another key.</summary>
    private sealed class TestKeyStore : IDeviceKeyStore
    {
        private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly ECDsa _other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        public bool Forge { get; set; }

        public DeviceKeyJwk GetPublicKeyJwk()
        {
            var point = _key.ExportParameters(false).Q;
            return new("EC", "P-256", Base64Url.EncodeToString(point.X!), Base64Url.EncodeToString(point.Y!));
        }

        public byte[] Sign(byte[] data) => (Forge ? _other : _key).SignData(data, HashAlgorithmName.SHA256);
    }
}
