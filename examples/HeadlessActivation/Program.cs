// Example: activates this machine as a device through HeadlessActivationClient, printing the user code to approve.
// Usage: dotnet run --project examples/HeadlessActivation -- [backend-url] [device-name] [mac-address]
using TorraZo.Core.Activation;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;
using TorraZo.Core.Time;

// Positional arguments: ElementAtOrDefault gives null past the end of args, so each one left out
// takes its default, while an empty string passed as an argument is kept as given.
var backendUrl = args.ElementAtOrDefault(0) ?? "http://127.0.0.1:5080";
var identity = new DeviceIdentity(args.ElementAtOrDefault(1) ?? Environment.MachineName, args.ElementAtOrDefault(2) ?? "02:00:00:00:00:01", "255.255.255.255");
// Each run gets a fresh, uniquely named temp directory, so the config it writes never mixes with
// one from an earlier run. The directory is not deleted afterwards, and its path is printed at the
// end.
var configPath = Path.Combine(Directory.CreateTempSubdirectory("torrazo-example-").FullName, "agent-config.json");

var logger = new RedactingLogger(Console.Out);
using var http = new HttpClient { BaseAddress = new Uri(backendUrl) };
// The same backendUrl feeds both the HttpClient base address and the activation client itself, and
// both SystemClock instances read the real time.
var client = new HeadlessActivationClient(
    new ApiClient(http, logger), new InMemoryCredentialStore(), new ConfigStore(configPath, new SystemClock(), logger: logger),
    new SystemClock(), new ConsoleActivationDisplay(), logger, backendUrl);

var deviceId = await client.ActivateAsync(identity);
Console.WriteLine($"device id: {deviceId}");
Console.WriteLine($"config: {configPath}");

/// <summary>Prints the activation prompt and result.</summary>
sealed class ConsoleActivationDisplay : IActivationDisplay
{
    public void ShowActivationPrompt(string userCode, string verificationUri) =>
        Console.WriteLine($"Approve user code {userCode} at {verificationUri}");

    public void ShowActivated(string deviceId) => Console.WriteLine($"Activated as {deviceId}");
}

/// <summary>Keeps the tokens for this run only.</summary>
sealed class InMemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Keys compare ordinally. Get gives null for an unknown key, Remove of a missing key does
    /// nothing, and the stored values are lost when the process exits.
    /// </summary>
    private readonly Dictionary<string, string> _values = new();

    public string? Get(string key) => _values.GetValueOrDefault(key);

    public void Set(string key, string value) => _values[key] = value;

    public void Remove(string key) => _values.Remove(key);
}
