using Microsoft.Extensions.Options;
using NexusPc.Agent;

/// <summary>
/// Runs one round every HeartbeatSeconds until the host stops: claims the device while it has no
/// credentials, then sends a heartbeat and runs and acknowledges the pending actions it returns.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    private readonly BackendApiClient _api;
    private readonly DeviceCredentialStore _store;
    private readonly PowerActionExecutor _executor;
    private readonly IOptions<AgentOptions> _options;
    private readonly IHostEnvironment _env;
    private readonly ILogger<AgentWorker> _logger;
    private DeviceCredentials? _credentials;

    public AgentWorker(
        BackendApiClient api,
        DeviceCredentialStore store,
        PowerActionExecutor executor,
        IOptions<AgentOptions> options,
        IHostEnvironment env,
        ILogger<AgentWorker> logger)
    {
        _api = api;
        _store = store;
        _executor = executor;
        _options = options;
        _env = env;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _credentials = _store.Load();
        while (true)
        {
            try
            {
                await RunRoundAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error en la ronda; se reintenta en la siguiente");
            }

            // Cancelled when the host stops, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(_options.Value.HeartbeatSeconds), stoppingToken);
        }
    }

    private async Task RunRoundAsync(CancellationToken ct)
    {
        if (_credentials is null)
        {
            var claimCode = ClaimCodeSource.TryRead(_options.Value, _env.ContentRootPath);
            if (claimCode is null)
            {
                _logger.LogWarning("Sin código de vinculación; se reintenta en la siguiente ronda");
                return;
            }

            _credentials = await _api.ClaimAsync(claimCode, ct);
            _store.Save(_credentials);
            ClaimCodeSource.ConsumeFiles(_env.ContentRootPath);
            _logger.LogInformation("Dispositivo vinculado: {DeviceId}, credenciales en {Path}", _credentials.DeviceId, _store.Path);
        }

        var outcome = await _api.HeartbeatAsync(_credentials, ct);
        if (outcome.Result == HeartbeatResult.UnknownDevice)
        {
            _store.Clear();
            _credentials = null;
            return;
        }

        // Only an Ok outcome carries pending actions.
        foreach (var action in outcome.PendingActions)
        {
            var result = _executor.Execute(action.Type);
            await _api.AckActionAsync(_credentials, action.ActionId, result.Success, result.Message, ct);
        }
    }
}
