/*
 * Runs requested power actions on Windows. A type must be in the case-insensitive allowlist first,
 * and while DryRun is on an allowed type is reported as successful without running. Otherwise
 * suspend and hibernate call SetSuspendState, and shutdown enables the shutdown privilege and then
 * calls ExitWindowsEx. Rejections and Win32 failures come back as an unsuccessful
 * ActionExecutionResult with a message instead of an exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;

namespace NexusPc.Agent;

public sealed class PowerActionExecutor
{
    private static readonly HashSet<string> Allowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        "suspend",
        "hibernate",
        "shutdown",
    };

    private IOptions<AgentOptions> options;
    private ILogger<PowerActionExecutor> logger;

    public PowerActionExecutor(IOptions<AgentOptions> options, ILogger<PowerActionExecutor> logger)
    {
        this.options = options;
        this.logger = logger;
    }

    public ActionExecutionResult Execute(string type)
    {
        if (!Allowlist.Contains(type))
        {
            logger.LogError("Acción rechazada (fuera de allowlist): {Type}", type);
            return new ActionExecutionResult(false, "Action not allowlisted: " + type);
        }

        // Checked after the allowlist, so unknown types are still rejected in dry-run mode.
        if (options.Value.DryRun)
        {
            logger.LogWarning("DryRun=true — no se ejecuta {Type} de verdad", type);
            return new ActionExecutionResult(true, "dry-run: " + type + " skipped");
        }

        // Lowercasing lets "SHUTDOWN", which the case-insensitive allowlist accepted, match these
        // lowercase arms; the default arm is reached only if the allowlist and this switch
        // disagree.
        return type.ToLowerInvariant() switch
        {
            "suspend" => Suspend(hibernate: false),
            "hibernate" => Suspend(hibernate: true),
            "shutdown" => Shutdown(),
            _ => new ActionExecutionResult(false, "Action not allowlisted: " + type),
        };
    }

    private ActionExecutionResult Suspend(bool hibernate)
    {
        var state = hibernate ? "hibernate" : "suspend";
        logger.LogWarning("Ejecutando {Type} via SetSuspendState", state);

        // Only the hibernate flag varies; forceCritical and disableWakeEvent stay false, so wake
        // events remain enabled.
        var ok = Native.SetSuspendState(hibernate, false, false);
        // SetLastError = true on the import is what makes GetLastWin32Error return this call's
        // error code.
        if (!ok) return new ActionExecutionResult(false, $"SetSuspendState failed: {Marshal.GetLastWin32Error()}");
        return new ActionExecutionResult(true, state + " requested");
    }

    private ActionExecutionResult Shutdown()
    {
        logger.LogWarning("Ejecutando shutdown via ExitWindowsEx");
        // ExitWindowsEx needs SeShutdownPrivilege enabled in the process token, so the call is
        // skipped when enabling it fails.
        if (!TokenPrivilege.EnableShutdownPrivilege(logger))
        {
            return new ActionExecutionResult(false, "Could not enable SeShutdownPrivilege");
        }

        const uint EWX_SHUTDOWN = 0x00000001;
        const uint EWX_FORCEIFHUNG = 0x00000010;

        // Requests a shutdown and lets Windows force-close applications that stop responding, with
        // reason code 0.
        var ok = Native.ExitWindowsEx(EWX_SHUTDOWN | EWX_FORCEIFHUNG, 0);
        if (!ok) return new ActionExecutionResult(false, $"ExitWindowsEx failed: {Marshal.GetLastWin32Error()}");
        return new ActionExecutionResult(true, "shutdown requested");
    }

    private static class Native
    {
        [DllImport("PowrProf.dll", SetLastError = true)]
        public static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ExitWindowsEx(uint uFlags, uint dwReason);
    }
}

public readonly record struct ActionExecutionResult(bool Success, string Message);
