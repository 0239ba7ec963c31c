/*
 * Holds what TokenValidator needs to reach a provider: authority URLs or ready provider
 * information, client credentials for introspection, and extra signing keys. Values come either
 * from an OidcSettings or are given one by one.
 */
using Microsoft.IdentityModel.Tokens;

namespace Dormerio.Oidc.Common;

public class TokenValidatorOidcSettings
{
    public string[]? AuthorityUrls { get; }
    public string ClientId { get; }
    public string? ClientSecret { get; }
    public RsaSecurityKey[]? PublicKeys { get; }
    public OidcProviderInformation? OidcProviderInformation { get; }

    public TokenValidatorOidcSettings(OidcSettings oidcSettings)
        : this(oidcSettings, null)
    { }

    /// <summary>
    /// A single AuthorityUrl becomes a one-element array, or null when absent; the provider
    /// information that the chained constructor set to null is then copied in.
    /// </summary>
    public TokenValidatorOidcSettings(OidcSettings oidcSettings, RsaSecurityKey[]? publicKeys)
        : this(oidcSettings.AuthorityUrl != null ? new[] { oidcSettings.AuthorityUrl } : null, oidcSettings.ClientId, oidcSettings.ClientSecret, publicKeys)
    {
        OidcProviderInformation = oidcSettings.OidcProviderInformation;
    }

    /// <summary>
    /// Leaves OidcProviderInformation null; only the authority URLs are kept.
    /// </summary>
    public TokenValidatorOidcSettings(string[]? authorityUrls, string clientId, string? clientSecret, RsaSecurityKey[]? publicKeys)
    {
        AuthorityUrls = authorityUrls;
        ClientId = clientId;
        ClientSecret = clientSecret;
        PublicKeys = publicKeys;
        OidcProviderInformation = null;
    }

    /// <summary>
    /// Takes provider information in place of authority URLs, which stay null.
    /// </summary>
    public TokenValidatorOidcSettings(OidcProviderInformation oidcProviderInformation, string clientId, string? clientSecret, RsaSecurityKey[]? publicKeys)
    {
        AuthorityUrls = null;
        ClientId = clientId;
        ClientSecret = clientSecret;
        PublicKeys = publicKeys;
        OidcProviderInformation = oidcProviderInformation;
    }
}
