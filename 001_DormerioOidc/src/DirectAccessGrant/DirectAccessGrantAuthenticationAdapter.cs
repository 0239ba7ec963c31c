using Dormerio.Oidc.Common;
using Dormerio.Oidc.HttpHandler;
using IdentityModel;
using IdentityModel.Client;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;


namespace Dormerio.Oidc.DirectAccessGrant;

/// <summary>
/// The direct access grant implementation of authentication adapter
/// </summary>
public sealed class DirectAccessGrantAuthenticationAdapter : IAuthenticationAdapter
{
    /// <summary>
    /// The custom claim name used for impersonating functionality
    /// </summary>
    public const string ImpersonateClaim = "impersonate";

    /// <summary>
    /// The custom claim name used for changing access and refresh token expiration.
    /// The access token expiration value is provided as epoch time in seconds.
    /// </summary>
    public const string CustomExpirationClaim = "exp_c";

    private readonly DirectAccessGrantOidcSettings _settings;
    private readonly string? _login;
    private readonly string? _password;

    /// <summary>
    /// The credentials can be set only through this constructor, which keeps each instance
    /// immutable.
    /// </summary>
    private DirectAccessGrantAuthenticationAdapter(DirectAccessGrantOidcSettings settings, string? login, string? password)
    {
        _settings = settings;
        _login = login;
        _password = password;
    }

    /// <summary>
    /// Create a new instance of direct access grant authentication adapter class
    /// </summary>
    /// <param name="settings">The settings for connecting to server</param>
    public DirectAccessGrantAuthenticationAdapter(DirectAccessGrantOidcSettings settings)
        : this(settings, null, null)
    {
    }

    /// <summary>
    /// Provides the new instance of the direct access grant authentication adapter providing necessary credentials.
    /// This method have to be called on the result of constructor before using the adapter for
    /// further communication with the server.
    /// </summary>
    /// <param name="login">The username</param>
    /// <param name="password">The password for the given username</param>
    public DirectAccessGrantAuthenticationAdapter SetCredentials(string login, string password)
    {
        // Returns a new instance and leaves this one untouched, so callers must use the returned
        // adapter.
        return new DirectAccessGrantAuthenticationAdapter(_settings, login, password);
    }


    /// <inheritdoc/>
    public async Task<AuthToken> LoginAsync(Dictionary<string, string>? customClaims = null, CancellationToken cancellationToken = default)
    {
        // Use own client for handling the auth
        using var tokenClient = new HttpClient();

        // The password grant sends the stored login and password, which are null on an instance
        // built without SetCredentials.
        var passwordTokenRequest = new PasswordTokenRequest
        {
            Address = await _settings.GetTokenEndpointAsync(),
            ClientId = _settings.ClientId,
            ClientSecret = _settings.ClientSecret,
            Scope = TokenAdditionalParameters.AdaptScope(_settings.Scope, _settings.OfflineAccess),
            UserName = _login,
            Password = _password
        };
        // Custom claims are sent as extra form parameters and are also packed into the returned
        // refresh token.
        TokenAdditionalParameters.AddParameters(passwordTokenRequest.Parameters, customClaims);
        TokenResponse response = await tokenClient.RequestPasswordTokenAsync(passwordTokenRequest, cancellationToken);

        if (response.IsError)
        {
            throw new AuthenticationException(response.Error + " (" + response.ErrorDescription + ")");
        }

        // ToAuthToken receives the claims so that a later refresh can resend them.
        return response.ToAuthToken(customClaims);
    }

    /// <inheritdoc/>
    public async Task<AuthToken> ImpersonateAsync(string login, DateTime? customExpiration = null, Dictionary<string, string>? customClaims = null, CancellationToken cancellationToken = default)
    {
        // Use own client for handling the auth
        using var tokenClient = new HttpClient();
        var clientCredentialsTokenRequest = new ClientCredentialsTokenRequest
        {
            Address = await _settings.GetTokenEndpointAsync(),
            ClientId = _settings.ClientId,
            ClientSecret = _settings.ClientSecret,
            Scope = TokenAdditionalParameters.AdaptScope(_settings.Scope, _settings.OfflineAccess),
        };
        // The impersonated login goes in a custom parameter on a client credentials request, so
        // the client secret is what authorizes it.
        clientCredentialsTokenRequest.Parameters.Add(ImpersonateClaim, login);
        if (customExpiration.HasValue)
        {
            // Example: a UTC time of one hour past the epoch is sent as "3600".
            clientCredentialsTokenRequest.Parameters.Add(CustomExpirationClaim, customExpiration.Value.ToEpochTime().ToString());
        }
        TokenAdditionalParameters.AddParameters(clientCredentialsTokenRequest.Parameters, customClaims);
        var response = await tokenClient.RequestClientCredentialsTokenAsync(clientCredentialsTokenRequest, cancellationToken);

        if (response.IsError)
        {
            throw new AuthenticationException(response.Error ?? "");
        }

        return response.ToAuthToken(customClaims);
    }

    /// <inheritdoc/>
    public async Task<AuthToken> RefreshTokenAsync(AuthToken authToken, CancellationToken cancellationToken = default)
    {
        // Use own client for handling the auth
        using var tokenClient = new HttpClient();
        // Splits the stored refresh token back into the server's token and the custom claims
        // packed into it at login, and sends the claims again.
        var (token, customClaims) = TokenAdditionalParameters.ParseToken(authToken.RefreshToken!);
        var refreshTokenRequest = new RefreshTokenRequest
        {
            Address = await _settings.GetTokenEndpointAsync(),
            ClientId = _settings.ClientId,
            ClientSecret = _settings.ClientSecret,
            RefreshToken = token
        };
        TokenAdditionalParameters.AddParameters(refreshTokenRequest.Parameters, customClaims);
        TokenResponse response = await tokenClient.RequestRefreshTokenAsync(refreshTokenRequest, cancellationToken);
        if (response.IsError)
        {
            throw new AuthenticationException(response.Error ?? "");
        }

        // The claims are packed again into the new refresh token so they survive further
        // refreshes.
        return response.ToAuthToken(customClaims);
    }

    /// <inheritdoc/>
    public Task LogoutAsync(AuthToken authToken, CancellationToken cancellationToken = default)
    {
        // Logout does not contact the server. Only the caller's local token reset has an effect.
        return Task.CompletedTask;
    }
    
}
