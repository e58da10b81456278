namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// Seam for OS-backed secret protection (eg. DPAPI).
/// </summary>
public interface ISecretProtector
{
    /// <summary>Encrypts <paramref name="plaintext"/> and returns a protected blob.</summary>
    string Protect(string plaintext);

    /// <summary>Decrypts a blob previously produced by <see cref="Protect"/>.</summary>
    string? Unprotect(string protectedBlob);

    /// <summary>False when OS-backed protection is unavailable.</summary>
    bool IsOsBacked { get; }
}
