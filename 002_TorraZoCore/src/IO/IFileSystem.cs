namespace TorraZo.Core.IO;

/// <summary>Narrow filesystem abstraction used by stores that snapshot/restore per-user state in tests.</summary>
public interface IFileSystem
{
    bool Exists(string path);

    string ReadAllText(string path);

    void WriteAllTextAndFlush(string path, string contents);

    void Move(string sourcePath, string destPath, bool overwrite);

    /// <summary>
    /// DeleteIfExists is expected to succeed when the path is already absent.
    /// </summary>
    void DeleteIfExists(string path);
}
