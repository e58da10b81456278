/*
 * Encrypts and decrypts strings with Windows DPAPI in the current user's scope, returning Base64
 * text so the result can be stored as a string.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// Protects secrets with DPAPI, bound to the logged-in Windows user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Extra entropy mixed into every protect and unprotect call. Blobs made with different bytes
    /// fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyroRio.Companion.v1");

    public bool IsOsBacked => true;

    public string Protect(string plaintext)
    {
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public string? Unprotect(string protectedBlob)
    {
        try
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(protectedBlob), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
        {
            // Bad Base64, or a blob DPAPI rejects (for example one protected by another user),
            // gives null instead of an exception.
            return null;
        }
    }
}
