/*
 * Checks that SingleInstanceGuard names a per-user global mutex from the current user's SID. When
 * the mutex already existed, the guard must show exactly one notice and exit with code 0; a newly
 * created mutex must leave the process running. One Machine fake plays all four dependencies, so
 * every effect lands in one place.
 */
using TorraZo.App;

namespace TorraZo.Tests.Host;

public sealed class SingleInstanceGuardTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Another_running_copy_shows_the_already_running_notice_and_exits(bool anotherCopyRuns)
    {
        var machine = new Machine(anotherCopyRuns);

        using var lease = SingleInstanceGuard.Acquire(machine, machine, machine, machine);

        Assert.Equal(anotherCopyRuns, machine.Shown.Count == 1);
        Assert.Equal(anotherCopyRuns ? [0] : [], machine.ExitCodes);
        // The name is "Global\" plus the program name plus the SID. Each Windows user therefore
        // gets its own instance, shared across that user's sessions.
        Assert.Equal(@"Global\TorraZo.App.S-1-5-21-1", machine.MutexName);
    }

    /// <summary>One user's machine where a copy of the program may hold the mutex already.</summary>
    private sealed class Machine(bool mutexExists) : IMutexFactory, IMutexLease, IUserSidProvider, IToastNotifier, IProcessExitHandler
    {
        public string? MutexName { get; private set; }
        public List<string> Shown { get; } = [];
        public List<int> ExitCodes { get; } = [];
        /// <summary>
        /// False means another copy already held the mutex when Create was called.
        /// </summary>
        public bool WasCreated => !mutexExists;

        public IMutexLease Create(string name)
        {
            MutexName = name;
            return this;
        }

        public string GetCurrentUserSid() => "S-1-5-21-1";

        /// <summary>
        /// Only the title is kept, because the test just counts notices.
        /// </summary>
        public void Show(string title, string message) => Shown.Add(title);

        public void Exit(int exitCode) => ExitCodes.Add(exitCode);

        public void Dispose()
        {
        }
    }
}
