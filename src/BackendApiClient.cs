/*
 * Calls the backend's device API over HTTP. ClaimAsync sends a claim code with the host name,
 * display name and machine fingerprint and gets back device credentials. HeartbeatAsync and
 * AckActionAsync need those credentials, using DeviceId in the URL and DeviceToken as a bearer
 * token. A heartbeat reports host name and power state and returns the actions the backend has
 * queued; acknowledgements post a success flag and message per action. The calls share only the
 * base URL, which is read from options on every call, and one set of JSON options.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using NexusPc.Agent;

/// <summary>
/// Built only from queued entries whose id and type are both non-null.
/// </summary>
public sealed record PendingAction(string ActionId, string Type);

/// <summary>
/// UnknownDevice is kept apart from Failed: it comes only from a 404, which the logged warning
/// treats as a sign the device must be claimed again.
/// </summary>
public enum HeartbeatResult
{
    Ok,
    Failed,
    UnknownDevice,
}

public sealed class HeartbeatOutcome
{
    public required HeartbeatResult Result { get; init; }

    /// <summary>
    /// Defaults to empty, so Failed and UnknownDevice outcomes never carry a null list.
    /// </summary>
    public IReadOnlyList<PendingAction> PendingActions { get; init; } = Array.Empty<PendingAction>();
}

public sealed class BackendApiClient
{
    private readonly HttpClient _http;
    private readonly IOptions<AgentOptions> _options;
    private readonly ILogger<BackendApiClient> _logger;

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON such as "success" or "pendingActions" bind to
    /// the PascalCase members below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public BackendApiClient(HttpClient http, IOptions<AgentOptions> options, ILogger<BackendApiClient> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Throws InvalidOperationException on any failure; success needs a 2xx status, Success true,
    /// and both a device id and token in the body.
    /// </summary>
    public async Task<DeviceCredentials> ClaimAsync(string claimCode, CancellationToken ct)
    {
        var options = _options.Value;
        using var request = new HttpRequestMessage(HttpMethod.Post, Combine(options.BackendBaseUrl, "/api/v1/devices/claim"))
        {
            Content = JsonContent.Create(new
            {
                claimCode,
                hostname = Environment.MachineName,
                displayName = options.ResolvedDisplayName,
                machineFingerprint = MachineFingerprint.Current(),
            }),
        };

        using var response = await _http.SendAsync(request, ct);
        // The body is parsed before the status is checked, so an error response must still carry
        // JSON; a literal null body throws here.
        var body = await response.Content.ReadFromJsonAsync<ClaimResponse>(JsonOptions, ct)
            ?? throw new InvalidOperationException("Respuesta de vinculación vacía");

        // The property pattern also proves DeviceId and DeviceToken non-null for the return below.
        if (!response.IsSuccessStatusCode || body is not { Success: true, DeviceId: not null, DeviceToken: not null })
        {
            _logger.LogError("Vinculación falló ({Status}): {Message}", (int)response.StatusCode, body.Message);
            throw new InvalidOperationException("Vinculación falló: " + body.Message);
        }

        return new DeviceCredentials(body.DeviceId, body.DeviceToken);
    }

    public async Task<HeartbeatOutcome> HeartbeatAsync(DeviceCredentials credentials, CancellationToken ct)
    {
        var options = _options.Value;
        using var request = new HttpRequestMessage(HttpMethod.Post, Combine(options.BackendBaseUrl, $"/api/v1/devices/{credentials.DeviceId}/heartbeat"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.DeviceToken);
        request.Content = JsonContent.Create(new
        {
            hostname = Environment.MachineName,
            power = PowerStateReporter.Current(),
        });

        using var response = await _http.SendAsync(request, ct);
        // Checked before the body is read and before the generic failure path, so a 404 with any
        // body becomes UnknownDevice and can trigger re-claiming, not a plain failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogWarning("Dispositivo desconocido en la API (404); hay que volver a vincular");
            return new HeartbeatOutcome { Result = HeartbeatResult.UnknownDevice };
        }

        // Read after the 404 check, so any other non-JSON error body still makes this call throw.
        var body = await response.Content.ReadFromJsonAsync<HeartbeatResponse>(JsonOptions, ct);

        // A JSON null body gives body null here, so it is logged with the HTTP reason phrase and
        // reported as Failed.
        if (!response.IsSuccessStatusCode || body is not { Success: true })
        {
            _logger.LogWarning("Heartbeat falló ({Status}): {Message}", (int)response.StatusCode, body?.Message ?? response.ReasonPhrase);
            return new HeartbeatOutcome { Result = HeartbeatResult.Failed };
        }

        // A missing list counts as empty, and malformed entries are dropped instead of failing the
        // whole heartbeat.
        var pendingActions = (body.PendingActions ?? new List<PendingActionDto>())
            .Where(a => a.ActionId is not null && a.Type is not null)
            .Select(a => new PendingAction(a.ActionId!, a.Type!))
            .ToArray();

        _logger.LogInformation("Heartbeat OK — lastSeenAt={LastSeenAt}, pending={Count}", body.LastSeenAt, pendingActions.Length);
        return new HeartbeatOutcome { Result = HeartbeatResult.Ok, PendingActions = pendingActions };
    }

    /// <summary>
    /// Non-2xx responses are only logged and never throw, while exceptions from SendAsync itself,
    /// such as network errors, still reach the caller.
    /// </summary>
    public async Task AckActionAsync(DeviceCredentials credentials, string actionId, bool success, string message, CancellationToken ct)
    {
        var options = _options.Value;
        using var request = new HttpRequestMessage(HttpMethod.Post, Combine(options.BackendBaseUrl, $"/api/v1/devices/{credentials.DeviceId}/actions/{actionId}/ack"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.DeviceToken);
        request.Content = JsonContent.Create(new { success, message });

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Ack falló ({Status}) para {ActionId}", (int)response.StatusCode, actionId);
            return;
        }

        _logger.LogInformation("Ack OK para {ActionId}: {Message}", actionId, message);
    }

    private static string Combine(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;

    /// <summary>
    /// Fields common to both response kinds; LastSeenAt is only written to the log.
    /// </summary>
    private class ApiResponse
    {
        public bool Success { get; set; }

        public string? Message { get; set; }

        public string? LastSeenAt { get; set; }
    }

    private sealed class HeartbeatResponse : ApiResponse
    {
        public List<PendingActionDto>? PendingActions { get; set; }
    }

    private sealed class PendingActionDto
    {
        public string? ActionId { get; set; }

        public string? Type { get; set; }
    }

    private sealed class ClaimResponse : ApiResponse
    {
        [JsonPropertyName("deviceId")]
        public string? DeviceId { get; set; }

        [JsonPropertyName("deviceToken")]
        public string? DeviceToken { get; set; }
    }
}
