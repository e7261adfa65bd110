/*
 * Tests both render fallbacks. RenderModeDecider turns the render tier and display adapter IDs
 * into a software-rendering decision with the signals behind it. RenderFallback's dispatcher
 * handler reacts only to render faults: it logs render_fault and passes the fault to the
 * error-window callback.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using TorraZo.App.Host;
using TorraZo.Core.Diagnostics;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.UiTesting;

public sealed class RenderFallbackTests
{
    /// <summary>
    /// Tier 2 on a PCI adapter leaves hardware rendering on. A ROOT\DISPLAY adapter ID raises
    /// NonWddmTopology, and tier 0 raises Tier0; each of these forces software rendering.
    /// </summary>
    [Theory]
    [InlineData(2, @"PCI\VEN_10DE&DEV_2484", false, RenderBadSignal.None)]
    [InlineData(2, @"ROOT\DISPLAY\0000", true, RenderBadSignal.NonWddmTopology)]
    [InlineData(0, @"PCI\VEN_10DE&DEV_2484", true, RenderBadSignal.Tier0)]
    public void Software_rendering_is_forced_by_a_bad_signal(int tier, string pnpId, bool forced, RenderBadSignal signals)
    {
        var environment = new RenderEnvironment(tier, [new DisplayAdapter("Display", pnpId)]);

        var decision = RenderModeDecider.Decide(environment);

        Assert.Equal(forced, decision.ForceSoftware);
        Assert.Equal(signals, decision.Signals);
    }

    /// <summary>
    /// The same HRESULT counts as a render fault whether thrown directly or wrapped in
    /// TargetInvocationException; a COMException with another HRESULT does not.
    /// </summary>
    public static TheoryData<Exception, bool> Faults => new()
    {
        { new COMException("UCEERR_RENDERTHREADFAILURE", unchecked((int)0x88980406)), true },
        { new TargetInvocationException(new COMException("render", unchecked((int)0x88980406))), true },
        { new COMException("E_FAIL", unchecked((int)0x80004005)), false },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void Only_a_render_fault_is_handled_and_shows_the_error_window(Exception exception, bool isRenderFault)
    {
        var logger = new RecordingLogger();
        Exception? shown = null;

        var handled = RenderFallback.HandleDispatcherUnhandledException(exception, logger, (fault, _) => shown = fault);

        Assert.Equal(isRenderFault, handled);
        // The callback receives a COMException even for the wrapped case, so the handler unwraps
        // TargetInvocationException before showing the fault.
        Assert.Equal(isRenderFault, shown is COMException);
        Assert.Equal(isRenderFault, logger.Has("render_fault"));
    }
}
