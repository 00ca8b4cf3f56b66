/*
 * Builds a generic host that runs as the Windows service NexusPcAgent or as a console app. It
 * binds the Agent section to AgentOptions and registers the API client, the credential store, the
 * executor and the AgentWorker hosted service.
 */
using Microsoft.Extensions.Hosting.WindowsServices;
using NexusPc.Agent;

if (OperatingSystem.IsWindows())
{
    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
}

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = WindowsServiceHelpers.IsWindowsService()
        ? AppContext.BaseDirectory
        : Directory.GetCurrentDirectory(),
});

// Maps "--claim CODE" or "-claim CODE" to Agent:ClaimCode.
builder.Configuration.AddCommandLine(args, new Dictionary<string, string>
{
    ["--claim"] = "Agent:ClaimCode",
    ["-claim"] = "Agent:ClaimCode",
});

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "NexusPcAgent";
});

builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
builder.Services.AddHttpClient<BackendApiClient>();
builder.Services.AddSingleton<DeviceCredentialStore>();
builder.Services.AddSingleton<PowerActionExecutor>();
builder.Services.AddHostedService<AgentWorker>();

var host = builder.Build();
host.Run();
