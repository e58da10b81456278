/*
 * Checks CompanionUri.Parse for the app's scheme. Scheme and kind match regardless of case, and a
 * trailing slash is dropped. An empty pair code still parses as Pair. Other schemes, unknown kinds
 * and non-links give Unknown with a null value.
 */
using SyroRio.Companion.Core.Platform;

namespace SyroRio.Companion.Tests;

public class CompanionUriTests
{
    [Theory]
    [InlineData("syrorio://open", CompanionUriKind.Open, null)]
    [InlineData("syrorio://pair/AB12CD", CompanionUriKind.Pair, "AB12CD")]
    [InlineData("SYRORIO://Join/spring-cup/", CompanionUriKind.Join, "spring-cup")]
    [InlineData("syrorio://pair/", CompanionUriKind.Pair, "")]
    [InlineData("syrorio://delete/AB12CD", CompanionUriKind.Unknown, null)]
    [InlineData("https://pair/AB12CD", CompanionUriKind.Unknown, null)]
    [InlineData("not a link", CompanionUriKind.Unknown, null)]
    public void Parses_each_kind(string raw, CompanionUriKind kind, string? value)
    {
        var parsed = CompanionUri.Parse("syrorio", raw);
        Assert.Equal(kind, parsed.Kind);
        Assert.Equal(value, parsed.Value);
    }
}
