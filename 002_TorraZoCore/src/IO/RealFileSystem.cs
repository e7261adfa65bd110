using System.Diagnostics.CodeAnalysis;

namespace TorraZo.Core.IO;

/// <summary>
/// Production <see cref="IFileSystem"/> backed by <see cref="System.IO.File"/>.
/// Excluded from line-coverage measurement because every method is a thin
/// pass-through to the BCL.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class RealFileSystem : IFileSystem
{
    public bool Exists(string path)
        => File.Exists(path);

    public string ReadAllText(string path)
        => File.ReadAllText(path);

    public void WriteAllTextAndFlush(string path, string contents)
    {
        // FileMode.Create truncates an existing file, and FileShare.None keeps other handles from
        // opening it while the write is in progress.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // leaveOpen keeps the stream open after the writer is disposed, so the flush to disk below
        // still has a live handle.
        using (var writer = new StreamWriter(stream, leaveOpen: true))
        {
            writer.Write(contents);
            writer.Flush();
        }
        // The writer's Flush only reaches the stream; this pushes the bytes past the OS cache to
        // the device.
        stream.Flush(flushToDisk: true);
    }

    public void Move(string sourcePath, string destPath, bool overwrite)
        => File.Move(sourcePath, destPath, overwrite);

    public void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
