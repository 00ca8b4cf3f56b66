/*
 * Locates the one-time claim code and the agent's shared data paths. TryRead checks, in this
 * order, the NEXUS_CLAIM_CODE environment variable, the configured ClaimCode, then each
 * claim-code.txt candidate, and returns the first non-blank value trimmed, or null. After
 * ConsumeFiles deletes the candidate files, only the variable or configuration can still supply a
 * code.
 */
namespace NexusPc.Agent;

public static class ClaimCodeSource
{
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NexusPc");

    public static string DefaultCredentialsPath => Path.Combine(DataDirectory, "device-credentials.json");

    public static string ClaimFilePath => Path.Combine(DataDirectory, "claim-code.txt");

    public static string? TryRead(AgentOptions options, string contentRoot)
    {
        var env = Environment.GetEnvironmentVariable("NEXUS_CLAIM_CODE");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

        if (!string.IsNullOrWhiteSpace(options.ClaimCode)) return options.ClaimCode.Trim();

        foreach (var path in CandidateFiles(contentRoot))
        {
            if (!File.Exists(path)) continue;
            var text = File.ReadAllText(path).Trim();
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }

        return null;
    }

    public static void ConsumeFiles(string contentRoot)
    {
        foreach (var path in CandidateFiles(contentRoot))
        {
            // Each deletion has its own guard, so a file that cannot be removed does not stop the
            // others.
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Order sets precedence in TryRead; when the content root equals the base directory the same
    /// file appears twice, which only repeats an existence check.
    /// </summary>
    private static IEnumerable<string> CandidateFiles(string contentRoot)
    {
        yield return ClaimFilePath;
        yield return Path.Combine(contentRoot, "claim-code.txt");
        yield return Path.Combine(AppContext.BaseDirectory, "claim-code.txt");
    }
}
