namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// For systems without DPAPI: the text is kept as it is, in the per-user data folder.
/// </summary>
public sealed class PlainSecretProtector : ISecretProtector
{
    public bool IsOsBacked => false;

    public string Protect(string plaintext) => plaintext;

    public string Unprotect(string protectedBlob) => protectedBlob;
}
