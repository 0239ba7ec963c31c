using Dormerio.Oidc.Common;


namespace Dormerio.Oidc.DirectAccessGrant;

/// <summary>
/// Direct Access Grant specific OpenID Connect settings
/// </summary>
public sealed class DirectAccessGrantOidcSettings : OidcSettingsClient
{
    /// <summary>
    /// Indicates if the requested user have to have the offline_access scope granted in order to request refresh token.
    /// When there is not enough permission, the request for authentication fails.
    /// </summary>
    public bool OfflineAccess { get; }

    /// <summary>
    /// Create a new instance of DirectAccessGrantOidcSettings class
    /// </summary>
    /// <param name="authorityUrl">The OpenID Connect authority url</param>
    /// <param name="scope">The scope to request in addition to openid</param>
    /// <param name="clientId">The client_id to enter the OpenID Connect blockade</param>
    /// <param name="clientSecret">The client_secret to enter the OpenID Connect blockade</param>
    public DirectAccessGrantOidcSettings(string authorityUrl, string scope, string clientId, string clientSecret)
        : this(authorityUrl, scope, clientId, clientSecret, false)
    {

    }

    /// <summary>
    /// Create a new instance of DirectAccessGrantOidcSettings class
    /// </summary>
    /// <param name="authorityUrl">The OpenID Connect authority url</param>
    /// <param name="scope">The scope to request in addition to openid</param>
    /// <param name="clientId">The client_id to enter the OpenID Connect blockade</param>
    /// <param name="clientSecret">The client_secret to enter the OpenID Connect blockade</param>
    /// <param name="offlineAccess">Indicates if the requested user have to have the offline_access scope granted in order to request refresh token</param>
    public DirectAccessGrantOidcSettings(string authorityUrl, string scope, string clientId, string clientSecret, bool offlineAccess)
        : base(authorityUrl, scope, clientId, clientSecret)
    {
        // When true, offline_access is appended to the requested scope.
        OfflineAccess = offlineAccess;
    }
}
