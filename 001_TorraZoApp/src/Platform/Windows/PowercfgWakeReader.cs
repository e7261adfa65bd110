namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Reads the devices that can be set to wake the PC from <c>powercfg /devicequery wake_programmable</c>. The
/// keys are device names, one a line, as Device Manager shows them.
/// </summary>
internal sealed class PowercfgWakeReader : INetworkAdapterWakeReader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    private readonly IProcessRunner _processRunner;

    public PowercfgWakeReader()
        : this(new ProcessRunner())
    {
    }

    internal PowercfgWakeReader(IProcessRunner processRunner) => _processRunner = processRunner;

    public WakeReaderResult QueryWakeCapableKeys(CancellationToken cancellationToken = default)
    {
        var result = _processRunner.Run(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe"),
            "/devicequery wake_programmable",
            Timeout,
            cancellationToken);

        if (result.TimedOut)
        {
            return WakeReaderResult.Failure("timeout");
        }

        if (result.ExitCode != 0)
        {
            return WakeReaderResult.Failure("exit_code_" + result.ExitCode);
        }

        // powercfg prints "NONE" when no device qualifies.
        return WakeReaderResult.Success(
            result.StdOut
                .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(line => !string.Equals(line, "NONE", StringComparison.OrdinalIgnoreCase)));
    }
}
