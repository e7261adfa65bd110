/*
 * Keeps files as strings in an in-memory dictionary that starts empty and matches paths ordinally,
 * ignoring case; reading a missing path throws from the dictionary indexer.
 */
using TorraZo.Core.IO;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestFileSystem : IFileSystem
{
    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

    public bool Exists(string path) => _files.ContainsKey(path);

    public string ReadAllText(string path) => _files[path];

    public void WriteAllTextAndFlush(string path, string contents)
    {
        _files[path] = contents;
    }

    public void Move(string sourcePath, string destPath, bool overwrite)
    {
        if (!_files.TryGetValue(sourcePath, out var contents))
        {
            throw new IOException($"Missing source path {sourcePath}.");
        }

        // With overwrite false, moving onto an existing path, including the source itself, throws
        // and leaves both entries unchanged.
        if (!overwrite && _files.ContainsKey(destPath))
        {
            throw new IOException($"Destination exists: {destPath}.");
        }

        _files.Remove(sourcePath);
        _files[destPath] = contents;
    }

    public void DeleteIfExists(string path)
    {
        _files.Remove(path);
    }
}
