/*
 * Declares read, write and delete of generic Windows credentials as raw byte blobs by target name.
 */
namespace TorraZo.App.Platform.Windows;

internal interface IWindowsCredentialManager
{
    /// <summary>
    /// Only the read returns a nullable blob.
    /// </summary>
    byte[]? ReadGenericCredential(string targetName);
    void       WriteGenericCredential  (string targetName, byte[] credentialBlob);
    void       DeleteGenericCredential (string targetName);
}
