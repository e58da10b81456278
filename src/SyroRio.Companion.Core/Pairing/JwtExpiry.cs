using System.Buffers.Text;
using System.Text.Json;

namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// Reads the <c>exp</c> claim of a JWT's payload without validating the token.
/// </summary>
public static class JwtExpiry
{
    /// <summary>False for anything that is not a three-part token with a numeric <c>exp</c>.</summary>
    public static bool TryGetExpiry(string? token, out DateTimeOffset expiry)
    {
        expiry = default;
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return false;
        }

        try
        {
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (payload.RootElement.ValueKind == JsonValueKind.Object &&
                payload.RootElement.TryGetProperty("exp", out var exp) &&
                exp.TryGetInt64(out var seconds))
            {
                expiry = DateTimeOffset.FromUnixTimeSeconds(seconds);
                return true;
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            // Not a readable token.
        }
        return false;
    }
}
