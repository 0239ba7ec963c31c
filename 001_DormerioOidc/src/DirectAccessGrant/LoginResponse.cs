using System;

namespace Dormerio.Oidc.DirectAccessGrant;

/// <summary>
/// Log in response
/// </summary>
public sealed class LoginResponse
{
    /// <summary>
    /// Gets the identity token
    /// </summary>
    public string? IdentityToken { get; }
    /// <summary>
    /// Gets the access token
    /// </summary>
    public string? AccessToken { get; }
    /// <summary>
    /// Gets the refresh token
    /// </summary>
    public string? RefreshToken { get; }
    /// <summary>
    /// Gets the access token expiration
    /// </summary>
    public DateTime ExpiresAt { get; }

    /// <summary>
    /// Gets the error string if any
    /// </summary>
    public string? Error { get; }

    /// <summary>
    /// Gets if log in created errors
    /// </summary>
    public bool IsError => Error != null;

    /// <summary>
    /// Creates an instance of login response
    /// </summary>
    /// <param name="identityToken">The identity token</param>
    /// <param name="accessToken">The access token</param>
    /// <param name="refreshToken">The refresh token</param>
    /// <param name="expiresAt">The access token expiration</param>
    public LoginResponse(string? identityToken, string? accessToken, string? refreshToken, DateTime expiresAt)
    {
        IdentityToken = identityToken;
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        ExpiresAt = expiresAt;
        // Error stays null on success, which keeps IsError false.
        Error = null;
    }

    /// <summary>
    /// Creates an instance of login response
    /// </summary>
    /// <param name="error">Described error</param>
    public LoginResponse(string error)
    {
        // The token fields stay null and ExpiresAt stays at its default value.
        Error = error;
    }
}
