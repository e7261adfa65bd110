/*
 * Runs one msiexec invocation synchronously and returns its raw exit code. SilentUpdateInstaller
 * classifies that code through MsiExecExitCode.Classify.
 */
namespace TorraZo.App.Updater;

/// <summary>
/// Runs one native msiexec install and reports its raw exit code. The seam exists so
/// <see cref="SilentUpdateInstaller"/>'s retry sequencing can run against a fake runner — the real
/// wrapper launches <c>%SystemRoot%\System32\msiexec.exe /i &lt;installerPath&gt; /qn /norestart WOV_SILENT_RELAUNCH=1</c>
/// and maps a timeout to a <see cref="MsiExecRunner.TimedOutExitCode"/> sentinel rather than blocking
/// forever.
/// </summary>
internal interface IMsiExecRunner
{
    int Run(string installerPath, CancellationToken cancellationToken);
}
