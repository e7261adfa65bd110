using System.Text.Json;
using TorraZo.Core.Runtime.Events;

namespace TorraZo.Core.Runtime;

/// <summary>
/// The agent's WebSocket wire format, in one place. Every message is one JSON text frame with a
/// <c>type</c> field and snake_case field names. From the service: <c>control:wake</c>
/// (command_id, target_device_id, target_mac, target_broadcast_ip), <c>control:shutdown</c>
/// (command_id, reason), <c>billing</c> (kind: suspended | refresh, state) and <c>revoke</c>
/// (reason: session_expired | device_removed | account_deleted). To the service: <c>ack</c> (command_id).
/// </summary>
internal static class AgentWireProtocol
{
    /// <summary>
    /// Returns the message as its event record, or null for a type the agent does not handle. A missing
    /// or unknown billing kind or revoke reason reads as the enum's default value.
    /// </summary>
    public static object? Parse(string message)
    {
        using var document = JsonDocument.Parse(message);
        var root = document.RootElement;

        string Required(string name) => root.GetProperty(name).GetString()
            ?? throw new JsonException($"'{name}' is null");

        string? Optional(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        return Optional("type") switch
        {
            "control:wake" => new RelayWakeRequestedEvent(
                Required("command_id"),
                Optional("target_device_id") ?? string.Empty,
                Required("target_mac"),
                Required("target_broadcast_ip")),
            "control:shutdown" => new ShutdownRequestedEvent(Required("command_id"), Optional("reason") ?? string.Empty),
            "billing" => new BillingPushReceivedEvent(
                Optional("kind") == "refresh" ? BillingPushKind.Refresh : BillingPushKind.Suspended,
                Optional("state") ?? string.Empty),
            "revoke" => new AuthRevokedEvent(Optional("reason") switch
            {
                "device_removed" => RevokeReason.DeviceRemoved,
                "account_deleted" => RevokeReason.AccountDeleted,
                _ => RevokeReason.SessionExpired,
            }),
            _ => null,
        };
    }

    public static string Ack(string commandId) =>
        JsonSerializer.Serialize(new { type = "ack", command_id = commandId });
}
