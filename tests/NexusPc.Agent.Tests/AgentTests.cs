using System.Net;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NexusPc.Agent;
using Xunit;

// The worker tests read the claim code, and ClaimCodeSource's test sets NEXUS_CLAIM_CODE.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class AgentTests : IDisposable
{
    private const string Claimed = """{"success":true,"deviceId":"dev-1","deviceToken":"tok"}""";

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeBackend _backend = new();
    private readonly AgentOptions _options = new() { CredentialsPath = "creds/device.json", HeartbeatSeconds = 1 };

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private BackendApiClient Api() =>
        new(new HttpClient(_backend), Options.Create(_options), NullLogger<BackendApiClient>.Instance);

    private DeviceCredentialStore Store() =>
        new(new HostingEnvironment { ContentRootPath = _dir }, Options.Create(_options));

    private AgentWorker Worker() => new(
        Api(),
        Store(),
        new PowerActionExecutor(Options.Create(_options), NullLogger<PowerActionExecutor>.Instance),
        Options.Create(_options),
        new HostingEnvironment { ContentRootPath = _dir },
        NullLogger<AgentWorker>.Instance);

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Worker_ClaimsSavesBeatsAndAcknowledgesActions()
    {
        _options.ClaimCode = "ABC-123";
        _backend.Routes["/api/v1/devices/claim"] = (HttpStatusCode.OK, Claimed);
        _backend.Routes["/api/v1/devices/dev-1/heartbeat"] = (HttpStatusCode.OK,
            """{"success":true,"pendingActions":[{"actionId":"a1","type":"Shutdown"},{"actionId":"a2","type":"reboot"}]}""");
        var worker = Worker();

        await worker.StartAsync(default);
        await WaitUntil(() => _backend.Requests.Count >= 4);
        await worker.StopAsync(default);

        var requests = _backend.Requests.Take(4).ToArray();
        Assert.Contains("\"claimCode\":\"ABC-123\"", requests[0].Body);
        Assert.Equal(new DeviceCredentials("dev-1", "tok"), Store().Load());
        Assert.Equal(("/api/v1/devices/dev-1/heartbeat", "Bearer tok"), (requests[1].Path, requests[1].Auth));
        Assert.Equal(("/api/v1/devices/dev-1/actions/a1/ack", "Bearer tok", """{"success":true,"message":"dry-run: Shutdown skipped"}"""), requests[2]);
        Assert.Equal(("/api/v1/devices/dev-1/actions/a2/ack", "Bearer tok", """{"success":false,"message":"Action not allowlisted: reboot"}"""), requests[3]);
    }

    [Fact]
    public async Task Worker_UnknownDeviceClearsCredentials_ThenMissingAndRefusedCodesAreRetried()
    {
        Store().Save(new DeviceCredentials("old", "t0"));
        _backend.Routes["/api/v1/devices/old/heartbeat"] = (HttpStatusCode.NotFound, "");
        _backend.Routes["/api/v1/devices/claim"] = (HttpStatusCode.BadRequest, """{"success":false,"message":"used"}""");
        var worker = Worker();

        await worker.StartAsync(default);
        await WaitUntil(() => Store().Load() is null);
        var claimFile = Path.Combine(_dir, "claim-code.txt");
        File.WriteAllText(claimFile, "ABC-123");
        await WaitUntil(() => _backend.Requests.Any(r => r.Path.EndsWith("/claim")));
        _backend.Routes["/api/v1/devices/claim"] = (HttpStatusCode.OK, Claimed);
        await WaitUntil(() => Store().Load()?.DeviceId == "dev-1");
        await worker.StopAsync(default);
        Assert.False(File.Exists(claimFile));
    }

    [Fact]
    public async Task Client_RefusedClaimThrows_FailedHeartbeatIsFailed_IncompleteActionsDropped()
    {
        var api = Api();
        var credentials = new DeviceCredentials("dev-1", "tok");
        var heartbeat = "/api/v1/devices/dev-1/heartbeat";

        _backend.Routes["/api/v1/devices/claim"] = (HttpStatusCode.OK, """{"success":false,"message":"used"}""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.ClaimAsync("X", default));
        _backend.Routes["/api/v1/devices/claim"] = (HttpStatusCode.Forbidden, Claimed);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.ClaimAsync("X", default));

        _backend.Routes[heartbeat] = (HttpStatusCode.OK, """{"success":false}""");
        Assert.Equal(HeartbeatResult.Failed, (await api.HeartbeatAsync(credentials, default)).Result);
        _backend.Routes[heartbeat] = (HttpStatusCode.InternalServerError, """{"success":true}""");
        Assert.Equal(HeartbeatResult.Failed, (await api.HeartbeatAsync(credentials, default)).Result);

        _backend.Routes[heartbeat] = (HttpStatusCode.OK,
            """{"success":true,"pendingActions":[{"actionId":"a1"},{"type":"suspend"},{"actionId":"a3","type":"suspend"}]}""");
        var outcome = await api.HeartbeatAsync(credentials, default);
        Assert.Equal(HeartbeatResult.Ok, outcome.Result);
        Assert.Equal(new PendingAction("a3", "suspend"), Assert.Single(outcome.PendingActions));
    }

    [Fact]
    public void ClaimCode_EnvironmentWinsOverSettingOverFile_BlanksSkipped_FilesConsumed()
    {
        var previous = Environment.GetEnvironmentVariable("NEXUS_CLAIM_CODE");
        var file = Path.Combine(_dir, "claim-code.txt");
        File.WriteAllText(file, " FILE-1\n");
        try
        {
            Environment.SetEnvironmentVariable("NEXUS_CLAIM_CODE", " ENV-1 ");
            Assert.Equal("ENV-1", ClaimCodeSource.TryRead(new AgentOptions { ClaimCode = "CFG-1" }, _dir));
            Environment.SetEnvironmentVariable("NEXUS_CLAIM_CODE", " ");
            Assert.Equal("CFG-1", ClaimCodeSource.TryRead(new AgentOptions { ClaimCode = "CFG-1" }, _dir));
            Assert.Equal("FILE-1", ClaimCodeSource.TryRead(new AgentOptions { ClaimCode = " " }, _dir));

            ClaimCodeSource.ConsumeFiles(_dir);
            Assert.False(File.Exists(file));
        }
        finally
        {
            Environment.SetEnvironmentVariable("NEXUS_CLAIM_CODE", previous);
        }
    }

    [Fact]
    public void CredentialStore_RelativePathUnderContentRoot_LoadSaveClear()
    {
        var store = Store();
        Assert.Equal(Path.Combine(_dir, "creds/device.json"), store.Path);
        Assert.Null(store.Load());

        store.Save(new DeviceCredentials("dev-1", "tok"));
        Assert.Equal(new DeviceCredentials("dev-1", "tok"), store.Load());

        store.Clear();
        Assert.False(File.Exists(store.Path));
    }
}
