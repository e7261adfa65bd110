namespace TorraZo.App.Updater;

/// <summary>
/// Progress snapshot for an in-flight asset download. <see cref="TotalBytes"/> is null when the
/// server did not advertise a content length.
/// </summary>
internal readonly record struct DownloadProgress(long BytesRead, long? TotalBytes);
