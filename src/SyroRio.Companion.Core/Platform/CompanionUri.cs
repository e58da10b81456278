namespace SyroRio.Companion.Core.Platform;

/// <summary>
/// A parsed companion link: <c>{scheme}://open</c>, <c>{scheme}://pair/CODE</c> or
/// <c>{scheme}://join/CONTEST</c>. Anything else is <see cref="CompanionUriKind.Unknown"/>.
/// </summary>
public sealed record CompanionUri(CompanionUriKind Kind, string? Value)
{
    public static CompanionUri Parse(string scheme, string? raw)
    {
        if (!Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, scheme, StringComparison.OrdinalIgnoreCase))
        {
            return new CompanionUri(CompanionUriKind.Unknown, null);
        }

        var value = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        return uri.Host.ToLowerInvariant() switch
        {
            "open" => new CompanionUri(CompanionUriKind.Open, null),
            "pair" => new CompanionUri(CompanionUriKind.Pair, value),
            "join" => new CompanionUri(CompanionUriKind.Join, value),
            _ => new CompanionUri(CompanionUriKind.Unknown, null),
        };
    }
}
