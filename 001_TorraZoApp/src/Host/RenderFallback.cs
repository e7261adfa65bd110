using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using TorraZo.Core.Diagnostics;
using TorraZo.Core.Logging;

namespace TorraZo.App.Host;

/// <summary>
/// Keeps the windows drawable where the graphics stack cannot run the hardware pipeline: probes the render environment
/// before the first window, forces software rendering when <see cref="RenderModeDecider"/> says so,
/// logs the first frame of the first window, and turns a render fault on the dispatcher into the render-error window.
/// </summary>
internal static class RenderFallback
{
    /// <summary>
    /// Facility of the WPF composition engine's HRESULTs (0x8898xxxx), e.g. UCEERR_RENDERTHREADFAILURE 0x88980406.
    /// </summary>
    private const int RenderFacility = 0x898;

    /// <summary>
    /// Must run before any window is created: the process render mode set here applies to every window shown after it.
    /// </summary>
    public static RenderProbeResult DetectAndForceSoftwareIfNeeded(ILogger logger)
    {
        // The high word of RenderCapability.Tier is the tier number (0, 1 or 2).
        var environment = new RenderEnvironment(RenderCapability.Tier >> 16, ReadDisplayAdapters(logger));
        var decision = RenderModeDecider.Decide(environment);
        if (decision.ForceSoftware)
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        EmitDecisionTelemetry(logger, decision, environment);
        return new RenderProbeResult(decision, environment);
    }

    public static void EmitDecisionTelemetry(ILogger logger, RenderModeDecision decision, RenderEnvironment environment)
    {
        logger.Log(
            LogLevel.Info,
            "render_mode_decision",
            new
            {
                force_software = decision.ForceSoftware,
                signals = decision.Signals.ToString(),
                render_tier = decision.RenderTier,
                adapters = environment.Adapters.Select(a => new { name = a.Name, pnp_device_id = a.PnpDeviceId }).ToArray(),
            });
    }

    /// <summary>Logs once, when <paramref name="window"/> has drawn its first frame.</summary>
    public static void WireFirstFrameSignal(Window window, ILogger logger)
    {
        EventHandler? onRendered = null;
        onRendered = (_, _) =>
        {
            window.ContentRendered -= onRendered;
            logger.Log(
                LogLevel.Info,
                "render_first_frame",
                new { window = window.GetType().Name, render_mode = RenderOptions.ProcessRenderMode.ToString() });
        };
        window.ContentRendered += onRendered;
    }

    /// <summary>
    /// True when <paramref name="exception"/> or one of its inner exceptions carries a composition-engine HRESULT: that
    /// fault is logged and handed with its HRESULT to <paramref name="showErrorWindow"/>. Any other exception is left
    /// alone (false), so it keeps the dispatcher's default handling.
    /// </summary>
    public static bool HandleDispatcherUnhandledException(
        Exception exception,
        ILogger logger,
        Action<Exception, int> showErrorWindow)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (((current.HResult >> 16) & 0x1FFF) != RenderFacility)
            {
                continue;
            }

            logger.Log(
                LogLevel.Error,
                "render_fault",
                new
                {
                    exception_type = current.GetType().Name,
                    hresult = $"0x{current.HResult:X8}",
                    message = current.Message,
                });
            showErrorWindow(current, current.HResult);
            return true;
        }

        return false;
    }

    private static IReadOnlyList<DisplayAdapter> ReadDisplayAdapters(ILogger logger)
    {
        var adapters = new List<DisplayAdapter>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_VideoController");
            using var results = searcher.Get();
            foreach (ManagementObject result in results)
            {
                adapters.Add(new DisplayAdapter(
                    result["Name"] as string ?? string.Empty,
                    result["PNPDeviceID"] as string ?? string.Empty));
            }
        }
        catch (Exception exception) when (exception is ManagementException or COMException or UnauthorizedAccessException)
        {
            // With no adapter list the decision rests on the render tier alone.
            logger.Log(
                LogLevel.Warn,
                "render_probe_adapters_failed",
                new { exception_type = exception.GetType().Name, message = exception.Message });
        }

        return adapters;
    }
}
