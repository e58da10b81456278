/*
 * Persists one DeviceCredential as JSON, passed through ISecretProtector and written as text to
 * credential.dat in the given directory. A SemaphoreSlim serializes load, save and clear within an
 * instance so they never overlap on the file. Loading returns null for a missing, undecryptable or
 * unreadable file, while save failures reach the caller.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// Persists the device credential at <c>{AppData}/credential.dat</c>, encrypted by the
/// platform <see cref="ISecretProtector"/> (DPAPI on Windows).
/// </summary>
public sealed class FileTokenStore : ITokenStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly ILogger<FileTokenStore> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FileTokenStore(string appDataDirectory, ISecretProtector protector, ILogger<FileTokenStore> logger)
    {
        _path = Path.Combine(appDataDirectory, "credential.dat");
        _protector = protector;
        _logger = logger;
    }

    public async Task<DeviceCredential?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var blob = await File.ReadAllTextAsync(_path, cancellationToken);
            var json = _protector.Unprotect(blob);
            if (json is null)
            {
                _logger.LogWarning("Stored credential could not be decrypted; treating as unpaired.");
                return null;
            }

            // A file whose JSON is the literal null also deserializes to null.
            return JsonSerializer.Deserialize<DeviceCredential>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            // Every failure here, cancellation included, is logged and reported as unpaired
            // instead of being thrown.
            _logger.LogError(ex, "Failed to load device credential.");
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(DeviceCredential credential, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Creates the directory on first save. The directory name is never null because _path
            // was built by combining a directory with a file name.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var json = JsonSerializer.Serialize(credential, JsonOptions);
            var blob = _protector.Protect(json);
            // Replaces any earlier file in full.
            await File.WriteAllTextAsync(_path, blob, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Clearing when nothing is stored does nothing.
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        finally
        {
            _lock.Release();
        }
    }
}
