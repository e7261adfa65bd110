using System.Text.Json.Serialization;

namespace TorraZo.Core.Api;

/// <summary>Response from the diagnostics relay endpoint.</summary>
/// <param name="UploadId">Opaque server-assigned identifier for the uploaded archive.</param>
/// <param name="ReceivedBytes">Byte count the relay accepted.</param>
public sealed record DiagnosticsUploadResponse(
    [property: JsonPropertyName("upload_id")] string UploadId,
    [property: JsonPropertyName("received_bytes")] int ReceivedBytes);
