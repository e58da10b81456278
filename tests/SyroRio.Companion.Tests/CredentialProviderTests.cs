/*
 * Tests CredentialProvider over a real FileTokenStore in a temp folder, with FakePairing answering
 * for the server. Tokens come from Jwt.Expiring, so their exp claim sets how close they are to
 * expiry, and that decides whether the provider refreshes. Tests build a new provider or store
 * over the same folder to see what a restarted process would load. They also read the store
 * directly after pairing, refresh and sign-out.
 */
using SyroRio.Companion.Core.Pairing;

namespace SyroRio.Companion.Tests;

public class CredentialProviderTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakePairing _pairing = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// A new store over the same folder reads whatever any provider saved there.
    /// </summary>
    private FileTokenStore Store() => _dir.Store();

    private CredentialProvider Provider() => _dir.Credentials(_pairing);

    /// <summary>
    /// The default refresh token "r1" lets a refresh be tried. Passing null makes the credential
    /// impossible to refresh.
    /// </summary>
    private static DeviceCredential Credential(TimeSpan expiresIn, string? refresh = "r1") =>
        new() { Token = Jwt.Expiring(DateTimeOffset.UtcNow + expiresIn), RefreshToken = refresh };

    [Fact]
    public async Task Pairing_stores_the_credential_and_a_new_process_loads_it()
    {
        _pairing.Redeemed = Credential(TimeSpan.FromHours(1));
        var provider = Provider();
        var changes = new List<bool>();
        provider.PairingChanged += changes.Add;

        Assert.True(await provider.PairWithCodeAsync("CODE"));

        var restarted = Provider();
        await restarted.InitializeAsync();
        // Only the first provider is subscribed, so the single true comes from pairing, not from
        // the restart.
        Assert.Equal([true], changes);
        Assert.True(restarted.IsPaired);
        Assert.Equal(_pairing.Redeemed.Token, await restarted.GetAccessTokenAsync());
    }

    [Fact]
    public async Task A_refused_code_leaves_the_device_unpaired()
    {
        var provider = Provider();
        Assert.False(await provider.PairWithCodeAsync("WRONG"));
        Assert.False(provider.IsPaired);
        Assert.Null(await Store().LoadAsync());
    }

    [Fact]
    public async Task A_token_near_expiry_is_refreshed_and_saved()
    {
        // Thirty seconds from expiry is close enough that the provider refreshes exactly once
        // before handing out a token. The new credential, with refresh token "r2", replaces the
        // stored one.
        await Store().SaveAsync(Credential(TimeSpan.FromSeconds(30)));
        var fresh = Credential(TimeSpan.FromHours(1), "r2");
        _pairing.Refresh = new TokenRefreshResult(TokenRefreshStatus.Success, fresh);
        var provider = Provider();
        await provider.InitializeAsync();

        Assert.Equal(fresh.Token, await provider.GetAccessTokenAsync());
        Assert.Equal(1, _pairing.RefreshCalls);
        Assert.Equal("r2", (await Store().LoadAsync())!.RefreshToken);
    }

    [Fact]
    public async Task A_refused_refresh_signs_out()
    {
        var provider = Provider();
        _pairing.Redeemed = Credential(TimeSpan.FromSeconds(30));
        await provider.PairWithCodeAsync("CODE");
        var changes = new List<bool>();
        provider.PairingChanged += changes.Add;
        // Expired clears the stored credential and raises PairingChanged with false. Compare the
        // Failed case in the next test, which keeps the old token.
        _pairing.Refresh = new TokenRefreshResult(TokenRefreshStatus.Expired);

        Assert.Null(await provider.GetAccessTokenAsync());
        Assert.False(provider.IsPaired);
        Assert.Equal([false], changes);
        Assert.Null(await Store().LoadAsync());
    }

    [Fact]
    public async Task A_failed_refresh_keeps_the_old_token()
    {
        // FakePairing defaults to Failed, so the refresh is tried and fails. The provider stays
        // paired and keeps returning the stale token.
        var stale = Credential(TimeSpan.FromSeconds(30));
        await Store().SaveAsync(stale);
        var provider = Provider();
        await provider.InitializeAsync();

        Assert.True(provider.IsPaired);
        Assert.Equal(stale.Token, await provider.GetAccessTokenAsync());
    }

    [Fact]
    public async Task An_expired_token_without_refresh_token_signs_out_at_start()
    {
        // The token expired a minute ago and has no refresh token, so InitializeAsync signs out
        // without calling refresh.
        await Store().SaveAsync(Credential(TimeSpan.FromMinutes(-1), refresh: null));
        var provider = Provider();
        bool? reported = null;
        provider.PairingChanged += paired => reported = paired;
        await provider.InitializeAsync();

        Assert.False(provider.IsPaired);
        Assert.False(reported);
        Assert.Equal(0, _pairing.RefreshCalls);
    }

    /// <summary>
    /// One value has no segments, and the other two have unusable middle segments. None of them
    /// yields an expiry.
    /// </summary>
    [Theory]
    [InlineData("not-a-jwt")]
    [InlineData("a.!!!.c")]
    [InlineData("a.W10.c")]
    public void Unreadable_tokens_have_no_expiry(string token) =>
        Assert.False(JwtExpiry.TryGetExpiry(token, out _));
}
