using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using TorraZo.App.Updater;
using TorraZo.Core.Configuration;
using TorraZo.Core.Time;
using TorraZo.Core.Updater;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Updater;

public sealed class AutoUpdateServiceTests : IDisposable
{
    private const string AssetName = "TorraZo-1.2.0.msi";
    private const string TrustedUrl = "https://release-bucket.example/v1.2.0/TorraZo-1.2.0.msi";
    private static readonly byte[] Installer = "installer bytes"u8.ToArray();
    /// <summary>
    /// Lower-case hex, in the same "name: hash" form the release notes use.
    /// </summary>
    private static readonly string InstallerHash = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant();

    /// <summary>
    /// The service creates this directory, so Dispose deletes it only if it exists.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "torrazo-upd-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingLauncher _launcher = new();
    private readonly RecordingLogger _logger = new();
    private readonly List<Uri> _downloads = new();
    /// <summary>
    /// Mutable so a test can replace the feed before Build; the handler reads the field each time a
    /// request arrives.
    /// </summary>
    private string _feed = Feed("v1.2.0", $"Checksums:\n{AssetName}: {InstallerHash}\n", TrustedUrl, halt: false);
    private HttpStatusCode _feedStatus = HttpStatusCode.OK;

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Newer_release_is_offered_then_downloaded_verified_and_launched()
    {
        await using var service = Build();
        var phases = new List<UpdatePhase>();
        // Records each phase once, in the order it first appears.
        service.StatusChanged += (_, s) => { if (s.Progress is { } p && !phases.Contains(p.Phase)) phases.Add(p.Phase); };

        await service.CheckOnceAsync(CancellationToken.None);

        Assert.Equal(UpdateAvailability.UpdateAvailable, service.Current.Status);
        // The offered update carries the version without its v prefix, the msi asset rather than
        // the zip, and the checksum from the notes.
        Assert.Equal(new UpdateInfo("1.2.0", AssetName, new Uri(TrustedUrl), InstallerHash), service.Current.Update);

        await service.InstallAvailableUpdateAsync(CancellationToken.None);

        Assert.Equal(UpdateAvailability.InstallLaunched, service.Current.Status);
        Assert.Equal([UpdatePhase.Downloading, UpdatePhase.Verifying, UpdatePhase.Launching], phases);
        var launched = Assert.Single(_launcher.Paths);
        // The launched file holds exactly the bytes that were served.
        Assert.Equal(Installer, File.ReadAllBytes(launched));
    }

    /// <summary>
    /// A release at the running version, or a halted one, gives NoUpdate. A URL on another host, a
    /// plain-http URL, or notes without a checksum give ManualUpdateRequired. Install is called in
    /// every row and still downloads nothing.
    /// </summary>
    [Theory]
    [InlineData("v1.0.0", false, TrustedUrl, true, "NoUpdate")] // the running version
    [InlineData("v1.2.0", true, TrustedUrl, true, "NoUpdate")] // halted
    [InlineData("v1.2.0", false, "https://elsewhere.example/v1.2.0/TorraZo-1.2.0.msi", true, "ManualUpdateRequired")]
    [InlineData("v1.2.0", false, "http://release-bucket.example/v1.2.0/TorraZo-1.2.0.msi", true, "ManualUpdateRequired")]
    [InlineData("v1.2.0", false, TrustedUrl, false, "ManualUpdateRequired")] // no checksum in the notes
    public async Task Release_that_cannot_be_installed_is_never_downloaded_or_launched(
        string tag, bool halt, string url, bool withChecksum, string expected)
    {
        _feed = Feed(tag, withChecksum ? $"{AssetName}: {InstallerHash}" : "Bug fixes.", url, halt);
        await using var service = Build();

        await service.CheckOnceAsync(CancellationToken.None);
        await service.InstallAvailableUpdateAsync(CancellationToken.None);

        Assert.Equal(expected, service.Current.Status.ToString());
        Assert.Empty(_downloads);
        Assert.Empty(_launcher.Paths);
    }

    [Fact]
    public async Task Wrong_hash_fails_the_install_and_launches_nothing()
    {
        // A well-formed hash that does not match the bytes, so the download happens but
        // verification fails.
        _feed = Feed("v1.2.0", $"{AssetName}: {new string('0', 64)}", TrustedUrl, halt: false);
        await using var service = Build();

        await service.CheckOnceAsync(CancellationToken.None);
        await service.InstallAvailableUpdateAsync(CancellationToken.None);

        Assert.Equal(UpdateAvailability.InstallFailed, service.Current.Status);
        Assert.Single(_downloads);
        Assert.Empty(_launcher.Paths);
        // The rejected download is not left in the directory.
        Assert.False(File.Exists(Path.Combine(_dir, AssetName)));
    }

    [Fact]
    public async Task Failed_check_is_logged_and_keeps_the_last_state()
    {
        // The feed answers 500, so the status stays Idle and the failure is only logged.
        _feedStatus = HttpStatusCode.InternalServerError;
        await using var service = Build();

        await service.CheckOnceAsync(CancellationToken.None);

        Assert.Equal(UpdateAvailability.Idle, service.Current.Status);
        Assert.True(_logger.Has("update_check_failed"));
    }

    /// <summary>
    /// Pending then Completed marks a launched silent install. A pin equal to the tag, even with
    /// its v prefix, allows it. A pin below the release, auto-update off, or a shutdown in progress
    /// blocks it, writing no breadcrumb and running no installer. Exit code 1603 leaves only
    /// Pending and ends as InstallFailed.
    /// </summary>
    [Theory]
    [InlineData(true, null, false, 0, "Pending,Completed", "InstallLaunched")]
    [InlineData(true, "v1.2.0", false, 0, "Pending,Completed", "InstallLaunched")]
    [InlineData(true, "1.1.9", false, 0, "", "UpdateAvailable")] // pinned below the release
    [InlineData(false, null, false, 0, "", "UpdateAvailable")] // auto-update off
    [InlineData(true, null, true, 0, "", "UpdateAvailable")] // shutdown in flight throughout
    [InlineData(true, null, false, 1603, "Pending", "InstallFailed")]
    public async Task Periodic_check_installs_silently_only_where_the_gate_allows(
        bool autoUpdate, string? pin, bool shuttingDown, int exitCode, string breadcrumbs, string expected)
    {
        // ParkFrom is one day. The test waits up to ten seconds on clock.Parked before reading the
        // status, by which time the loop started by StartAsync has made its first check.
        var clock = new TestClock { ParkFrom = TimeSpan.FromDays(1) };
        var runner = new RecordingMsiExecRunner(exitCode);
        var store = new RecordingBreadcrumbStore();
        var config = AgentConfig.Default with { AutoUpdateEnabled = autoUpdate, MaxAutoUpdateVersion = pin };
        // The silent installer gets its own TestClock, separate from the parking clock that drives
        // the loop.
        await using (var service = Build(clock, () => config, new SilentUpdateInstaller(runner, new TestClock()), store, () => shuttingDown))
        {
            await service.StartAsync(CancellationToken.None);
            await clock.Parked.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(expected, service.Current.Status.ToString());
        }

        // Breadcrumbs are read after the service has been disposed.
        Assert.Equal(breadcrumbs, string.Join(",", store.Written.Select(b => b.Status)));
        Assert.All(store.Written, b => Assert.Equal("1.2.0", b.TargetVersion));
        // The msiexec runner runs once whenever a breadcrumb was written and never otherwise. The
        // interactive launcher is never used on this path.
        Assert.Equal(breadcrumbs.Length > 0 ? 1 : 0, runner.Paths.Count);
        Assert.Empty(_launcher.Paths);
    }

    private AutoUpdateService Build(
        IClock? clock = null,
        Func<AgentConfig>? configProvider = null,
        SilentUpdateInstaller? silentInstaller = null,
        IUpdateBreadcrumbStore? store = null,
        Func<bool>? shutdownInFlight = null)
    {
        var handler = new FakeHttpHandler((request, _) =>
        {
            if (request.RequestUri == GitHubReleaseCatalog.LatestReleaseApiUri)
            {
                return FakeHttpHandler.Json(_feedStatus, _feed);
            }

            // The handler may run on the service's background work, so downloads are recorded
            // under a lock.
            lock (_downloads) _downloads.Add(request.RequestUri!);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) };
        });
        var http = new HttpClient(handler);
        return new AutoUpdateService(
            new GitHubReleaseClient(http),
            new HttpUpdateAssetDownloader(http),
            _launcher,
            clock ?? new TestClock(),
            _logger,
            new AutoUpdateOptions(new Version(1, 0, 0, 0), _dir, TimeSpan.FromDays(7)),
            configProvider,
            silentInstaller,
            store,
            shutdownInFlight);
    }

    /// <summary>
    /// The zip asset comes first and shares the URL apart from its extension, so the service has to
    /// pick the installer by its name.
    /// </summary>
    private static string Feed(string tag, string body, string url, bool halt) => JsonSerializer.Serialize(new
    {
        tag_name = tag,
        body,
        assets = new[] { new { name = "TorraZo-1.2.0.zip", browser_download_url = url.Replace(".msi", ".zip") }, new { name = AssetName, browser_download_url = url } },
        halt,
    });

    private sealed class RecordingLauncher : IUpdateInstallerLauncher
    {
        public List<string> Paths { get; } = new();

        public void Launch(string installerPath) => Paths.Add(installerPath);
    }

    private sealed class RecordingMsiExecRunner(int exitCode) : IMsiExecRunner
    {
        public List<string> Paths { get; } = new();

        public int Run(string installerPath, CancellationToken cancellationToken)
        {
            Paths.Add(installerPath);
            return exitCode;
        }
    }

    private sealed class RecordingBreadcrumbStore : IUpdateBreadcrumbStore
    {
        public List<UpdateBreadcrumb> Written { get; } = new();

        public void Write(UpdateBreadcrumb breadcrumb) => Written.Add(breadcrumb);

        /// <summary>
        /// Returns the most recent breadcrumb written, or null when none has been written.
        /// </summary>
        public UpdateBreadcrumb? Read() => Written.LastOrDefault();

        public void Clear() => Written.Clear();
    }
}
