using Dormerio.Oidc.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace Dormerio.Oidc.HttpHandler;

/// <summary>
/// The integration point between HTTPHandler and AuthenticationAdaptor
/// </summary>
public sealed class Authenticator : IAuthenticator
{
    private readonly IAuthenticationAdapter _authenticationAdapter;
    private readonly IAuthTokenRepository _authTokenRepository;

    /// <summary>
    /// Indicates if login can be performed in case of access/refresh token failure
    /// </summary>
    public bool LoginEnabled { get; set; } = true;
    /// <summary>
    /// Creates a new instance of the authenticator
    /// </summary>
    /// <param name="authenticationAdapter">The object providing for communication to identity provider OIDC server</param>
    /// <param name="authTokenRepository">The object providing access to the persisting storage for saving and retrieving AuthToken in case of the logout to not request again user credential</param>
    public Authenticator(IAuthenticationAdapter authenticationAdapter, IAuthTokenRepository authTokenRepository)
    {
        _authTokenRepository = authTokenRepository;
        _authenticationAdapter = authenticationAdapter;
    }

    /// <summary>
    /// Additional custom claims to be used in http requests to the server.
    /// Supported only for claims auth implemenatation.
    /// </summary>
    public Dictionary<string, string>? CustomClaims { get; set; }
    /// <inheritdoc/>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The repository returns a default token when nothing is stored, so an empty access token
        // leads to a login.
        var authToken = await _authTokenRepository.FetchAsync().ConfigureAwait(false);
        var accessToken = authToken.AccessToken;
        if (!string.IsNullOrEmpty(accessToken))
        {
            return accessToken;
        }

        return await LoginAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<string?> RefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        var authToken = await _authTokenRepository.FetchAsync().ConfigureAwait(false);
        // Without a stored refresh token, or when the refresh returns no access token, this falls
        // back to a login. Exceptions from the adapter are not caught here.
        if (!string.IsNullOrEmpty(authToken.RefreshToken))
        {
            var refreshResult = await _authenticationAdapter.RefreshTokenAsync(authToken, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(refreshResult.AccessToken))
            {
                await _authTokenRepository.SaveAsync(refreshResult);
                return refreshResult.AccessToken;
            }
        }
        return await LoginAsync(cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<string?> LoginAsync(CancellationToken cancellationToken)
    {
        // With login disabled, stored tokens are cleared and null is returned, so callers send
        // requests without a usable token.
        if (LoginEnabled)
        {
            var loginResult = await _authenticationAdapter.LoginAsync(CustomClaims, cancellationToken).ConfigureAwait(false);
            await _authTokenRepository.SaveAsync(loginResult);
            return loginResult.AccessToken;
        }
        await _authTokenRepository.ResetAsync();
        return null;
    }

    /// <inheritdoc/>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        var authResult = await _authTokenRepository.FetchAsync().ConfigureAwait(false);

        // The stored tokens are cleared only after the adapter's logout completes. If it throws,
        // they stay stored.
        await _authenticationAdapter.LogoutAsync(authResult, cancellationToken);

        await _authTokenRepository.ResetAsync();
    }
}
