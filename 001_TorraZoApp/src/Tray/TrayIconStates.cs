/*
 * Draws the tray status icons at runtime as 16x16 circles in four colours. CreateFrames returns
 * one filled frame for steady states. Pulse states get two frames, filled then outlined, which
 * TrayIcon alternates. Any other state falls back to a clone of the system application icon. Each
 * returned Icon is a new object the caller must dispose.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace TorraZo.App.Tray;

internal static class TrayIconStates
{
    private static readonly Color Grey = ColorTranslator.FromHtml("#61776F");
    private static readonly Color Amber = ColorTranslator.FromHtml("#FFB454");
    private static readonly Color Green = ColorTranslator.FromHtml("#2CE08C");
    private static readonly Color Red = ColorTranslator.FromHtml("#FF6B5E");

    /// <summary>
    /// Bitmap.GetHicon creates a native icon handle that must be released with DestroyIcon once it
    /// is no longer needed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr handle);

    public static Icon[] CreateFrames(TrayVisualState state)
    {
        return state switch
        {
            TrayVisualState.Grey => new[] { CreateCircleIcon(Grey, filled: true) },
            TrayVisualState.GreyPulse => new[]
            {
                CreateCircleIcon(Grey, filled: true),
                CreateCircleIcon(Grey, filled: false)
            },
            TrayVisualState.Amber => new[] { CreateCircleIcon(Amber, filled: true) },
            TrayVisualState.AmberPulse => new[]
            {
                CreateCircleIcon(Amber, filled: true),
                CreateCircleIcon(Amber, filled: false)
            },
            TrayVisualState.Green => new[] { CreateCircleIcon(Green, filled: true) },
            TrayVisualState.Red => new[] { CreateCircleIcon(Red, filled: true) },
            _ => new[] { (Icon)SystemIcons.Application.Clone() }
        };
    }

    private static Icon CreateCircleIcon(Color color, bool filled)
    {
        using var bitmap = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // A 12x12 circle at offset 2 leaves a 2-pixel margin, so the 2-pixel outline pen, centred
        // on the edge, still fits inside 16x16.
        var rect = new Rectangle(2, 2, 12, 12);
        if (filled)
        {
            using var brush = new SolidBrush(color);
            graphics.FillEllipse(brush, rect);
        }
        else
        {
            using var pen = new Pen(color, 2);
            graphics.DrawEllipse(pen, rect);
        }

        var hIcon = bitmap.GetHicon();
        try
        {
            using var temp = Icon.FromHandle(hIcon);
            // The clone is returned rather than temp so the result does not depend on hIcon, which
            // finally destroys.
            return (Icon)temp.Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }
}
