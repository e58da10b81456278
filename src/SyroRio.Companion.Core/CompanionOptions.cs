namespace SyroRio.Companion.Core;

/// <summary>
/// Settings bound from the <c>Companion</c> configuration section.
/// </summary>
public sealed class CompanionOptions
{
    public const string SectionName = "Companion";

    public string UriScheme { get; set; } = "syrorio";

    public string ApiBaseUrl { get; set; } = string.Empty;

    /// <summary>ApiBaseUrl with one trailing slash, so relative paths resolve beneath it.</summary>
    public Uri ApiBaseAddress => new(ApiBaseUrl.TrimEnd('/') + "/");

    public string WebsiteUrl { get; set; } = string.Empty;

    /// <summary>Empty turns auto-update off.</summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    public TimeSpan UpdateCheckInterval { get; set; } = TimeSpan.FromHours(4);

    public TimeSpan UpdateDeferredRecheckInterval { get; set; } = TimeSpan.FromMinutes(1);
}
