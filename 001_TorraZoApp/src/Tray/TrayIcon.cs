/*
 * Wraps a WinForms NotifyIcon that shows status in the notification area. SetVisualState swaps in
 * new icon frames, and when there are several, a 500 ms timer cycles them to pulse. The context
 * menu is rebuilt from the stored actions whenever the culture changes. Left clicks run the
 * configured click action.
 */
using System.Drawing;
using System.Windows.Forms;
using TorraZo.Core.Logging;

namespace TorraZo.App.Tray;

internal sealed class TrayIcon : ITrayIcon, IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _pulseTimer;
    private readonly ILogger _logger;

    private Func<Task>? _clickAction;
    private TrayMenuActions? _menuActions;
    /// <summary>
    /// Starts with one cloned application icon, so _frames is never empty and is disposed like any
    /// other frame set.
    /// </summary>
    private Icon[] _frames = new[] { (Icon)SystemIcons.Application.Clone() };
    private int _frameIndex;

    public TrayIcon(ILogger logger)
    {
        _logger = logger;

        _notifyIcon = new NotifyIcon
        {
            Text = "TorraZo",
            Visible = false
        };

        _notifyIcon.MouseClick += OnMouseClick;

        _pulseTimer = new System.Windows.Forms.Timer
        {
            Interval = 500
        };
        _pulseTimer.Tick += (_, _) => AdvanceFrame();

        // The event source is a process-wide singleton, so Dispose must unsubscribe or the
        // singleton keeps this instance reachable.
        Localization.LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    public void Show() => _notifyIcon.Visible = true;

    public void Hide() => _notifyIcon.Visible = false;

    public void SetClickAction(Func<Task> onClick) => _clickAction = onClick;

    public void SetMenuActions(TrayMenuActions actions)
    {
        _menuActions = actions;
        // The previous menu is disposed before replacement so repeated calls do not pile up live
        // menus.
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.ContextMenuStrip = TrayMenuBuilder.Build(actions);
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        if (_menuActions is null)
            return;

        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.ContextMenuStrip = TrayMenuBuilder.Build(_menuActions);
    }

    public void SetVisualState(TrayVisualState state, string tooltip)
    {
        // Old frames are disposed only after the new icon is assigned, so the NotifyIcon never
        // points at a disposed Icon.
        var oldFrames = _frames;

        _frames = TrayIconStates.CreateFrames(state);
        _frameIndex = 0;
        _notifyIcon.Icon = _frames[_frameIndex];
        // Tooltips are capped at 63 characters; a 70-character text keeps only its first 63.
        _notifyIcon.Text = tooltip.Length <= 63
            ? tooltip
            : tooltip[..63];

        foreach (var frame in oldFrames)
            frame.Dispose();

        if (_frames.Length > 1)
            _pulseTimer.Start();
        else
            _pulseTimer.Stop();
    }

    public void ShowBalloon(string title, string message, TrayBalloonKind kind)
    {
        _notifyIcon.BalloonTipTitle = title;
        _notifyIcon.BalloonTipText = message;
        _notifyIcon.BalloonTipIcon = kind switch
        {
            TrayBalloonKind.Warning => ToolTipIcon.Warning,
            TrayBalloonKind.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info
        };

        _notifyIcon.ShowBalloonTip(5_000);
    }

    public void Dispose()
    {
        Localization.LocalizationManager.Instance.CultureChanged -= OnCultureChanged;

        _pulseTimer.Stop();
        _pulseTimer.Dispose();

        foreach (var frame in _frames)
            frame.Dispose();

        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }

    private void AdvanceFrame()
    {
        if (_frames.Length <= 1)
            return;

        // Wraps around, so with two frames the index runs 0, 1, 0, 1 on successive ticks.
        _frameIndex = (_frameIndex + 1) % _frames.Length;
        _notifyIcon.Icon = _frames[_frameIndex];
    }

    internal string? ContextMenuItemTextAt(int index) =>
        _notifyIcon.ContextMenuStrip?.Items[index].Text;

    /// <summary>
    /// The event handler only awaits HandleMouseClickAsync, which holds the logic and can be called
    /// and awaited directly.
    /// </summary>
    private async void OnMouseClick(object? sender, MouseEventArgs e)
    {
        await HandleMouseClickAsync(e.Button);
    }

    internal async Task HandleMouseClickAsync(MouseButtons button)
    {
        // Non-left buttons, such as the right click that opens the context menu, do nothing here.
        if (button != MouseButtons.Left || _clickAction is null)
            return;

        _logger.Log(LogLevel.Info, "tray_left_click_opened_settings");

        await _clickAction();
    }
}
