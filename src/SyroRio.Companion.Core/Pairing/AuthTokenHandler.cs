/*
 * Adds the credential provider's access token as a bearer Authorization header to each request
 * going through this HttpClient handler, then passes the request to the inner handler.
 */
using System.Net.Http.Headers;

namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// DelegatingHandler that stamps the stored device token as the request's bearer credential.
/// </summary>
public sealed class AuthTokenHandler : DelegatingHandler
{
    private readonly ICredentialProvider _credentials;

    public AuthTokenHandler(ICredentialProvider credentials)
    {
        _credentials = credentials;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // This call may refresh or clear the credential first, so a request near expiry waits for
        // that. The request's cancellation token is not passed to it.
        var token = await _credentials.GetAccessTokenAsync();
        // With no token, no header is added and the request goes out as it came in.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return await base.SendAsync(request, cancellationToken);
    }
}
