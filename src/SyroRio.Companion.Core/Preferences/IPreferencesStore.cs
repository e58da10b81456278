namespace SyroRio.Companion.Core.Preferences;

/// <summary>
/// Persisted, locally-owned user settings.
/// </summary>
public interface IPreferencesStore
{
    /// <summary>
    /// When true, a game launch skips the confirmation modal.
    /// </summary>
    bool SkipLaunchConfirmation { get; set; }
}
