using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Whether this process runs with a package identity, as the packaged (Store/MSIX) build does.
/// </summary>
internal static class PackageIdentity
{
    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// Asks Windows on each read (the call is cheap). Any answer other than "no package" or a package name
    /// throws <see cref="Win32Exception"/>.
    /// </summary>
    public static bool IsPackaged
    {
        get
        {
            var length = 0u;
            var result = GetCurrentPackageFullName(ref length, IntPtr.Zero);
            return result switch
            {
                AppModelErrorNoPackage => false,
                ErrorInsufficientBuffer or ErrorSuccess => true,
                _ => throw new Win32Exception(result)
            };
        }
    }

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);
}
