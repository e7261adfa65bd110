/*
 * Tests ShutdownExecutorWindows with a fake Windows API that records into the same list as the
 * acknowledgement callback. The recorded order shows the ack runs before the privilege is enabled
 * and Windows is exited. An ack that throws does not stop the shutdown.
 */
using TorraZo.App.Platform.Windows;

namespace TorraZo.Tests.Platform;

public sealed class ShutdownExecutorWindowsTests
{
    [Fact]
    public async Task The_acknowledgement_runs_first_and_a_failed_one_does_not_stop_the_shutdown()
    {
        var calls = new List<string>();
        var executor = new ShutdownExecutorWindows(new RecordingShutdownApi(calls));

        await executor.ExecuteShutdown("remote", _ =>
        {
            calls.Add("ack");
            return Task.CompletedTask;
        });
        // The IOException must not escape ExecuteShutdown; the test would fail here if it did.
        await executor.ExecuteShutdown("again", _ => throw new IOException("socket closed"));

        // The second call has no "ack" entry, yet its privilege and exit steps still run in order.
        Assert.Equal(["ack", "privilege", "exit:remote", "privilege", "exit:again"], calls);
    }

    private sealed class RecordingShutdownApi(List<string> calls) : IWindowsShutdownApi
    {
        public void EnableShutdownPrivilege() => calls.Add("privilege");

        public void ExitWindowsForShutdown(string reason) => calls.Add("exit:" + reason);
    }
}
