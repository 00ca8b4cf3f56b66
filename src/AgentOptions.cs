/// <summary>
/// Agent settings bound from configuration; ResolvedDisplayName falls back to the machine name when
/// DisplayName is blank.
/// </summary>
public sealed class AgentOptions
{
    public string BackendBaseUrl { get; set; } = "http://localhost:3000";

    public string ClaimCode { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string ResolvedDisplayName =>
        string.IsNullOrWhiteSpace(DisplayName) ? Environment.MachineName : DisplayName;

    public int HeartbeatSeconds { get; set; } = 30;

    public string CredentialsPath { get; set; } = "";

    /// <summary>
    /// Defaults to true, so power actions are only logged until configuration sets this false.
    /// </summary>
    public bool DryRun { get; set; } = true;
}

public sealed record DeviceCredentials(string DeviceId, string DeviceToken);
