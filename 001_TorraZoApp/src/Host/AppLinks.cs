/*
 * Holds the constant dashboard, account and support-email strings for the app.
 */
namespace TorraZo.App.Host;

internal static class AppLinks
{
    public const string Dashboard = "https://vendor.example/dashboard/";
    public const string Account = "https://vendor.example/account";
    public const string SupportEmail = "support@vendor.example";
}
