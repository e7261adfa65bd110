using TorraZo.Core.Api;

namespace TorraZo.App.Diagnostic;

/// <summary>A finished diagnostics zip on disk and the metadata headers that go with its upload.</summary>
internal sealed record DiagnosticsBundle(string ZipPath, DiagnosticsUploadMetadata Metadata);
