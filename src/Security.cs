/*
 * Hashes files and byte spans as uppercase hex SHA-256 and normalizes hash strings. It also
 * verifies ECDSA signatures against a PEM public key embedded in the assembly, which
 * ReadEmbeddedText loads. VerifySignature throws SecurityException for a malformed signature, an
 * unconfigured key or a failed check, so a normal return means the data verified.
 */
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace BetterRTNW;

public static class Security
{
    /// <summary>
    /// Size cap of the signed patcher channel, as downloaded and as read back from the cache.
    /// </summary>
    public const int MaximumPatcherEnvelopeBytes = 128 * 1024;

    public static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Convert.ToHexString yields uppercase, the same form NormalizeSha256 returns, so the two
        // can be compared directly.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static string Sha256Bytes(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public static void VerifySignature(ReadOnlySpan<byte> data, string base64Signature)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(base64Signature.Trim()); }
        catch (FormatException exception) { throw new SecurityException("Release signature is malformed.", exception); }
        using var ecdsa = ECDsa.Create();
        var publicKey = ReadEmbeddedText("BetterRTNW.release-public-key.pem");
        // A key resource containing UNCONFIGURED is refused before any import is tried.
        if (publicKey.Contains("UNCONFIGURED", StringComparison.Ordinal)) { throw new SecurityException("This installer does not contain a configured release key."); }
        ecdsa.ImportFromPem(publicKey);
        // The signature must be a DER-encoded sequence over a SHA-256 digest of data.
        if (!ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        { throw new SecurityException("Release signature verification failed."); }
    }

    public static string NormalizeSha256(string value)
    {
        var normalized = value.Trim().ToUpperInvariant();
        // Trims and upper-cases the value, then requires exactly 64 hex digits.
        if (normalized.Length != 64 || normalized.Any(c => !Uri.IsHexDigit(c))) { throw new InvalidDataException("A release contains an invalid SHA-256 value."); }
        return normalized;
    }

    public static string ReadEmbeddedText(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing embedded resource: " + name);
        // Byte-order-mark detection lets a marked resource override the UTF-8 default.
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        return reader.ReadToEnd();
    }
}
