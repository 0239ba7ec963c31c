namespace Dormerio.Oidc.Common;

/// <summary>
/// OpenID Connect settings
/// </summary>
public abstract class OidcSettings
{
    /// <summary>
    /// The OpenID Connect authority url
    /// </summary>
    public string? AuthorityUrl { get; }

    /// <summary>
    /// The client_id to enter the OpenID Connect blockade
    /// </summary>
    public string ClientId { get; }

    /// <summary>
    /// The client_secret to enter the OpenID Connect blockade
    /// </summary>
    public string? ClientSecret { get; }

    /// <summary>
    /// The OIDC provider configurationm, when configured using manual configuration
    /// </summary>
    public OidcProviderInformation? OidcProviderInformation { get; }

    /// <summary>
    /// Creates an instance of OidcSettings class
    /// </summary>
    /// <param name="authorityUrl">The OpenID Connect authority url</param>
    /// <param name="clientId">The client_id to enter the OpenID Connect blockade</param>
    /// <param name="clientSecret">The client_secret to enter the OpenID Connect blockade</param>
    protected OidcSettings(string authorityUrl, string clientId, string? clientSecret)
    {
        // Settings built from an authority URL use discovery, and the provider information stays
        // null.
        AuthorityUrl = authorityUrl;
        ClientId = clientId;
        OidcProviderInformation = null;
        ClientSecret = clientSecret;
    }
    /// <summary>
    /// Creates an instance of OidcSettings class
    /// </summary>
    /// <param name="oidcProviderInformation">The OIDC provider information provided by user</param>
    /// <param name="clientId">The client_id to enter the OpenID Connect blockade</param>
    /// <param name="clientSecret">The client_secret to enter the OpenID Connect blockade</param>
    protected OidcSettings(OidcProviderInformation oidcProviderInformation, string clientId, string? clientSecret)
    {
        // Settings built from provider information have no authority URL, so lookups must use the
        // supplied endpoints.
        AuthorityUrl = null;
        ClientId = clientId;
        OidcProviderInformation = oidcProviderInformation;
        ClientSecret = clientSecret;
    }
}

/// <summary>
/// OpenID Connect settings
/// </summary>
public abstract class OidcSettingsClient : OidcSettings
{
    /// <summary>
    /// The requested scope, usually openid
    /// </summary>
    public string Scope { get; }

    /// <summary>
    /// Creates an instance of OidcSettings class
    /// </summary>
    /// <param name="authorityUrl">The OpenID Connect authority url</param>
    /// <param name="scope">The scope to request in addition to openid</param>
    /// <param name="clientId">The client_id to enter the OpenID Connect blockade</param>
    /// <param name="clientSecret">The client_secret to enter the OpenID Connect blockade</param>
    protected OidcSettingsClient(string authorityUrl, string scope, string clientId, string? clientSecret)
        : base(authorityUrl, clientId, clientSecret)
    {
        Scope = scope;
    }
    /// <summary>
    /// Creates an instance of OidcSettings class
    /// </summary>
    /// <param name="oidcProviderInformation">The OIDC provider information provided by user</param>
    /// <param name="scope">The scope to request in addition to openid</param>
    /// <param name="clientId">The client_id to enter the OpenID Connect blockade</param>
    /// <param name="clientSecret">The client_secret to enter the OpenID Connect blockade</param>
    protected OidcSettingsClient(OidcProviderInformation oidcProviderInformation, string scope, string clientId, string? clientSecret)
        : base(oidcProviderInformation, clientId, clientSecret)
    {
        Scope = scope;
    }
}
