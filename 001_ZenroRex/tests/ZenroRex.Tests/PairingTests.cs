using System.Net;
using System.Net.Http.Json;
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
        // The first bridge is disposed at the end of this block, before the restart below.
        await using (var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl))
        {
            agent = await bridge.PairAsync(cloud);
            await bridge.WaitUntilAsync(async () => (bool)(await bridge.GetJsonAsync("/api/connection"))["connected"]!,
                "the print stream did not connect");
        }

        // freshData: false keeps the data folder, so the restarted bridge must come back boarded
        // with no new pairing.
        await using var restarted = await RunningProgram.StartBridgeAsync(cloud.BaseUrl, freshData: false);
        await restarted.WaitUntilAsync(async () => (string?)(await restarted.GetJsonAsync("/api/pairing"))["status"] == "Boarded",
            "the restarted bridge is not boarded");

        var agents = (await cloud.GetJsonAsync("/stub/print_agents")).AsArray();
        // Still one agent, the one created by the first boarding, so the restart registered
        // nothing new.
        Assert.Equal((string?)agent["printAgentId"], (string?)Assert.Single(agents)!["printAgentId"]);
    }

    [Fact]
    public async Task DisconnectOffboardsAndAsksForANewBoarding()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);
        // Before any boarding there is nothing to disconnect, which the bridge answers with 503.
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
    public async Task AnExpiringTokenIsReplaced()
    {
        // A two-second lifetime makes the session need a new token well within the ten-second wait
        // below.
        await using var cloud = await RunningProgram.StartCloudAsync(tokenLifetimeSeconds: 2);
        var folder = Directory.CreateTempSubdirectory("device-key-");
        using var device = new WindowsDeviceKeyStore(folder.FullName, "NorveRio.OnPremBridge.DeviceIdentity", true);
        await BoardAsync(cloud, device);
        using var session = new DeviceAuthSession(new(cloud.Http, cloud.BaseUrl, device), (_, _) => { });

        await session.AuthenticateAsync(CancellationToken.None);
        var first = session.ValidAccessToken;
        // Polls ValidAccessToken until it returns a token different from the first.
        await cloud.WaitUntilAsync(() => Task.FromResult(session.ValidAccessToken is { } token && token != first),
            "no new token was fetched", seconds: 10);

        Assert.NotNull(first);
        // The cloud accepts telemetry with the renewed token, answering 202.
        Assert.Equal(HttpStatusCode.Accepted, (await cloud.Http.SendAsync(Authorized(session.ValidAccessToken!))).StatusCode);
        folder.Delete(recursive: true);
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

    /// <summary>
    /// Registers the store's public key, using web serializer defaults so property names go out
    /// camelCase, then boards the device with the passphrase from the reply;
    /// EnsureSuccessStatusCode throws if boarding fails.
    /// </summary>
    private static async Task BoardAsync(RunningProgram cloud, IDeviceKeyStore device)
    {
        var registered = await cloud.Http.PostAsJsonAsync("/public/device_registrations",
            new DeviceRegistrationRequest(device.GetPublicKeyJwk(), "test", "NORVERIO_BRIDGE"),
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        var passphrase = (string?)(await registered.Content.ReadFromJsonAsync<JsonNode>())!["deviceBoardingPassphrase"];
        (await cloud.Http.PostAsJsonAsync("/stub/boardings", new { passphrase })).EnsureSuccessStatusCode();
    }
}
