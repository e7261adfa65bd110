/*
 * Suggests an email address for the current Windows user by trying three sources in order. The
 * first is the logon name itself if it looks like an address, then string values under the
 * signed-in account's IdentityCRL registry key, then the FullName and Description fields of the
 * matching WMI user account. The first hit wins and null means nothing was found. The registry and
 * WMI paths return only the matched substring.
 */
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorraZo.App.Setup;

internal sealed partial class WindowsEmailPrefillProvider : IEmailPrefillProvider
{
    /// <summary>
    /// Unanchored and case-insensitive, so it finds an address inside longer text. The last label
    /// must have at least two letters.
    /// </summary>
    [GeneratedRegex(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();

    public string? GetSuggestedEmail()
    {
        var username = TryGetWindowsUsername();
        // IsMatch is unanchored, so the whole username is returned when any part of it matches.
        if (!string.IsNullOrWhiteSpace(username) && EmailRegex().IsMatch(username))
            return username;

        // The WMI lookup reuses the stripped username and is reached only when the registry gives
        // nothing.
        return TryReadMicrosoftAccountEmailFromRegistry() ??
               TryReadEmailFromWmi(username);
    }

    private static string? TryGetWindowsUsername()
    {
        try
        {
            var name = WindowsIdentity.GetCurrent().Name;
            if (string.IsNullOrWhiteSpace(name))
                return null;

            var separatorIndex = name.LastIndexOf('\\');
            return separatorIndex >= 0 ? name[(separatorIndex + 1)..] : name;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? TryReadMicrosoftAccountEmailFromRegistry()
    {
        // The key is opened read-only under the current user's hive, and a missing key simply
        // means no suggestion from this source.
        using var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\IdentityCRL\UserExtendedProperties");
        if (root is null)
            return null;

        // Subkeys and values are scanned in enumeration order, and the first string value
        // containing an address ends the whole search. Non-string values are skipped.
        foreach (var subKeyName in root.GetSubKeyNames())
        {
            using var subKey = root.OpenSubKey(subKeyName);
            if (subKey is null)
                continue;

            foreach (var valueName in subKey.GetValueNames())
            {
                if (subKey.GetValue(valueName) is not string value)
                    continue;

                // Only the matched address is returned, not the whole value.
                var match = EmailRegex().Match(value);
                if (match.Success)
                    return match.Value;
            }
        }

        return null;
    }

    private static string? TryReadEmailFromWmi(string? username)
    {
        // The WMI query filters on the account name, so it cannot run without one.
        if (string.IsNullOrWhiteSpace(username))
            return null;

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT FullName, Description " +
                "FROM Win32_UserAccount " +
                "WHERE Name = '" + username.Replace("'", "''", StringComparison.Ordinal) + "'");
            using var results = searcher.Get();
            foreach (ManagementObject result in results)
            {
                // FullName is checked before Description for each returned account.
                foreach (var propertyName in new[] { "FullName", "Description" })
                {
                    if (result[propertyName] is not string value)
                        continue;

                    // As on the registry path, only the matched address is returned, not the
                    // whole field.
                    var match = EmailRegex().Match(value);
                    if (match.Success)
                        return match.Value;
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            return null;
        }

        return null;
    }
}
