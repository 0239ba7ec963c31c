using Dormerio.Oidc.Common;
using System.Threading.Tasks;


namespace Dormerio.Oidc.HttpHandler;

/// <summary>
/// The in memory implementation of authenticaton token repository. 
/// The authentication token is held in memory for the single instance of authenticator in the process.
/// </summary>
public sealed class InMemoryTokenRepository : IAuthTokenRepository
{
    /// <summary>
    /// Starts as the default token with all fields null and is not synchronized.
    /// </summary>
    AuthToken _authToken;

    /// <inheritdoc/>
    public Task<AuthToken> FetchAsync()
    {
        return Task.FromResult(_authToken);
    }

    /// <inheritdoc/>
    public Task SaveAsync(AuthToken authToken)
    {
        _authToken = authToken;
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task ResetAsync()
    {
        // Works synchronously, so the returned task can be ignored.
        SaveAsync(default);
        return Task.CompletedTask;
    }
}
