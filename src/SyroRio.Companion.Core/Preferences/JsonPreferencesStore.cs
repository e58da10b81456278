using System.Text.Json;

namespace SyroRio.Companion.Core.Preferences;

/// <summary>
/// Keeps the preferences in a small JSON file, written on every change.
/// </summary>
public sealed class JsonPreferencesStore : IPreferencesStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private Preferences _preferences;

    public JsonPreferencesStore(string directory)
    {
        _path = Path.Combine(directory, "preferences.json");
        try
        {
            _preferences = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing or unreadable file starts from the defaults.
            _preferences = new();
        }
    }

    public bool SkipLaunchConfirmation
    {
        get => _preferences.SkipLaunchConfirmation;
        set
        {
            lock (_gate)
            {
                _preferences = _preferences with { SkipLaunchConfirmation = value };
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_preferences));
            }
        }
    }

    private sealed record Preferences
    {
        public bool SkipLaunchConfirmation { get; init; }
    }
}
