/*
 * Saves the device credentials as indented JSON at a single path fixed in the constructor. The
 * path is the configured CredentialsPath, made absolute against the content root when it is
 * relative, or otherwise the default file in the shared data directory. Load returns null when the
 * file is absent, and Clear deletes it if present.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using NexusPc.Agent;

public sealed class DeviceCredentialStore
{
    private readonly string _path;

    public DeviceCredentialStore(IHostEnvironment env, IOptions<AgentOptions> options)
    {
        _path = ResolvePath(options.Value.CredentialsPath, env.ContentRootPath);
    }

    public string Path => _path;

    public DeviceCredentials? Load()
    {
        if (!File.Exists(_path)) return null;

        var json = File.ReadAllText(_path);
        return JsonSerializer.Deserialize<DeviceCredentials>(json);
    }

    public void Save(DeviceCredentials credentials)
    {
        // Creates the parent folder first, since the data directory may not exist yet when
        // credentials are first saved.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(credentials, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_path, json);
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    private static string ResolvePath(string configured, string contentRoot)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return System.IO.Path.IsPathRooted(configured) ? configured : System.IO.Path.Combine(contentRoot, configured);
        }

        return ClaimCodeSource.DefaultCredentialsPath;
    }
}
