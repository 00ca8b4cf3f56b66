// Stand-in for the backend that enrols the agents and commands them, kept in memory: the routes
// that src/BackendApiClient.cs calls, plus the operator's side to queue actions, forget a device
// and list the devices. Not the real backend; claim codes come from the ClaimCodes setting.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

var app = WebApplication.CreateBuilder(args).Build();

var claimCodes = new HashSet<string>((app.Configuration["ClaimCodes"] ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
var devices = new Dictionary<string, Device>();

IResult Failure(int status, string message) => Results.Json(new { success = false, message }, statusCode: status);

// The error answer for an unknown device or a wrong bearer token, else null.
IResult? Authorize(string id, HttpRequest request, out Device? device)
{
    if (!devices.TryGetValue(id, out device)) return Failure(404, "Unknown device");
    return request.Headers.Authorization == "Bearer " + device.Token ? null : Failure(401, "Invalid token");
}

app.MapPost("/api/v1/devices/claim", (ClaimRequest body) =>
{
    lock (devices)
    {
        // Each code is used once.
        if (body.ClaimCode is null || !claimCodes.Remove(body.ClaimCode)) return Failure(400, "Invalid or used claim code");

        var device = new Device
        {
            Id = Guid.NewGuid().ToString("N"),
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            Hostname = body.Hostname,
            DisplayName = body.DisplayName,
            MachineFingerprint = body.MachineFingerprint,
        };
        devices[device.Id] = device;
        return Results.Ok(new { success = true, deviceId = device.Id, deviceToken = device.Token });
    }
});

app.MapPost("/api/v1/devices/{id}/heartbeat", (string id, HeartbeatRequest body, HttpRequest request) =>
{
    lock (devices)
    {
        if (Authorize(id, request, out var device) is { } error) return error;

        device!.Hostname = body.Hostname;
        device.Power = body.Power;
        device.LastSeenAt = DateTimeOffset.UtcNow.ToString("O");
        var pending = device.Actions.Where(a => a.Success is null).Select(a => new { a.ActionId, a.Type }).ToArray();
        return Results.Ok(new { success = true, lastSeenAt = device.LastSeenAt, pendingActions = pending });
    }
});

app.MapPost("/api/v1/devices/{id}/actions/{actionId}/ack", (string id, string actionId, AckRequest body, HttpRequest request) =>
{
    lock (devices)
    {
        if (Authorize(id, request, out var device) is { } error) return error;

        var action = device!.Actions.Find(a => a.ActionId == actionId);
        if (action is null) return Failure(404, "Unknown action");

        action.Success = body.Success;
        action.Message = body.Message;
        return Results.Ok(new { success = true });
    }
});

app.MapPost("/api/v1/devices/{id}/actions", (string id, QueueRequest body) =>
{
    lock (devices)
    {
        if (!devices.TryGetValue(id, out var device)) return Failure(404, "Unknown device");

        var action = new DeviceAction { ActionId = Guid.NewGuid().ToString("N"), Type = body.Type ?? "" };
        device.Actions.Add(action);
        return Results.Ok(new { success = true, actionId = action.ActionId });
    }
});

app.MapDelete("/api/v1/devices/{id}", (string id) =>
{
    lock (devices)
    {
        return devices.Remove(id) ? Results.Ok(new { success = true }) : Failure(404, "Unknown device");
    }
});

app.MapGet("/api/v1/devices", () =>
{
    // Serialized inside the lock, so no request changes a device halfway through.
    lock (devices)
    {
        return Results.Json(JsonSerializer.SerializeToElement(devices.Values, JsonSerializerOptions.Web));
    }
});

app.Run();

record ClaimRequest(string? ClaimCode, string? Hostname, string? DisplayName, string? MachineFingerprint);

record HeartbeatRequest(string? Hostname, JsonElement? Power);

record AckRequest(bool Success, string? Message);

record QueueRequest(string? Type);

sealed class Device
{
    public required string Id { get; init; }

    [JsonIgnore]
    public string Token { get; init; } = "";

    public string? Hostname { get; set; }

    public string? DisplayName { get; set; }

    public string? MachineFingerprint { get; set; }

    public string? LastSeenAt { get; set; }

    public JsonElement? Power { get; set; }

    public List<DeviceAction> Actions { get; } = new();
}

sealed class DeviceAction
{
    public required string ActionId { get; init; }

    public required string Type { get; init; }

    // Null until the agent acknowledges the action.
    public bool? Success { get; set; }

    public string? Message { get; set; }
}
