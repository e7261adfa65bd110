/*
 * Checks a downloaded asset stream against an expected SHA-256 hex digest, yielding true only when
 * the bytes match.
 */
using System.Security.Cryptography;

namespace TorraZo.Core.Updater;

/// <summary>
/// Verifies the integrity of a downloaded release asset against an expected SHA-256 hash.
/// </summary>
public sealed class ReleaseAssetVerifier
{
    private const int Sha256HexLength = 64;

    public async Task<bool> VerifyAsync(
        Stream assetStream,
        string expectedSha256Hex,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assetStream);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSha256Hex);

        // Sixty-four hex characters decode to the 32-byte digest; other lengths throw instead of
        // returning false.
        if (expectedSha256Hex.Length != Sha256HexLength)
        {
            throw new ArgumentException(
                $"Expected a {Sha256HexLength}-character SHA-256 hex string, got length {expectedSha256Hex.Length}.",
                nameof(expectedSha256Hex));
        }

        // Rewinds seekable streams so the whole asset is hashed; others hash from their current
        // position.
        if (assetStream.CanSeek && assetStream.Position != 0)
        {
            assetStream.Position = 0;
        }

        var actual = await SHA256.HashDataAsync(assetStream, cancellationToken).ConfigureAwait(false);
        // Non-hex characters throw FormatException here.
        var expected = Convert.FromHexString(expectedSha256Hex);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
