/*
 * Declares three contracts: storage for a single AuthToken, an adapter that logs in, refreshes and
 * logs out against a provider, and an authenticator that hands out access tokens. The adapter
 * works on AuthToken values, which the repository saves, fetches and resets.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dormerio.Oidc.Common;

namespace Dormerio.Oidc.HttpHandler;

public interface IAuthTokenRepository
{
    Task<AuthToken> FetchAsync();
    Task SaveAsync(AuthToken authToken);
    Task ResetAsync();
}

public interface IAuthenticationAdapter
{
    Task<AuthToken> LoginAsync(Dictionary<string, string>? customClaims = null, CancellationToken cancellationToken = default);
    Task<AuthToken> RefreshTokenAsync(AuthToken authToken, CancellationToken cancellationToken = default);
    Task LogoutAsync(AuthToken authToken, CancellationToken cancellationToken = default);
}

public interface IAuthenticator
{
    bool LoginEnabled { get; set; }
    Dictionary<string, string>? CustomClaims { get; set; }
    /// <summary>
    /// The result is nullable, so callers must handle getting no access token.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    Task<string?> RefreshTokenAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
}
