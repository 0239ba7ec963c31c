using System.Text.Json.Serialization;


namespace Dormerio.Oidc.Common;

/// <summary>
/// Container for auth tokens
/// </summary>
public struct AuthToken
{
    /// <summary>
    /// Returns the received ID token
    /// </summary>
    public string? IdentityToken { get; }
    /// <summary>
    /// Returns the received access token
    /// </summary>
    public string? AccessToken { get; }

    /// <summary>
    /// Returns the received refresh token
    /// </summary>
    public string? RefreshToken { get; }

    /// <summary>
    /// Instantiates a new instance of AuthToken
    /// </summary>
    /// <param name="identityToken">The identity token</param>
    /// <param name="accessToken">The access token</param>
    /// <param name="refreshToken">The refresh token</param>
    [JsonConstructor]
    public AuthToken(string? identityToken, string? accessToken, string? refreshToken)
    {
        // The JsonConstructor attribute lets System.Text.Json fill these get-only properties
        // through the matching parameter names.
        IdentityToken = identityToken;
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }
}
