/*
 * Resolves the token endpoint, introspection endpoints, signing keys and issuers for a settings
 * object. Each method first uses a non-empty value set manually in OidcProviderInformation and
 * otherwise reads discovery documents through DiscoveryProcessor. The token endpoint comes from
 * the single AuthorityUrl. The list methods walk AuthorityUrls in order and add one entry per URL.
 * If the manual value is empty and AuthorityUrls is null, they return an empty list. A failed
 * discovery surfaces as an AuthenticationException from DiscoveryProcessor.
 */
using IdentityModel.Client;
using IdentityModel.Jwk;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dormerio.Oidc.Common;

internal static class OidcSettingsExtensions
{
    public async static Task<string> GetTokenEndpointAsync(this OidcSettings oidcSettings)
    {
        if (!string.IsNullOrEmpty(oidcSettings.OidcProviderInformation?.TokenEndpoint))
        {
            return oidcSettings.OidcProviderInformation.TokenEndpoint;
        }
        // Discovery is used only when no manual token endpoint is set.
        var discoveryResponse = await DiscoveryProcessor.GetDiscoveryAsync(oidcSettings.AuthorityUrl!);
        return discoveryResponse.TokenEndpoint;
    }

    public static async Task<List<string>> GetIntrospectionEndpointAsync(this TokenValidatorOidcSettings oidcSettings)
    {
        List<string> introspectionEndpoints = new();
        if (!string.IsNullOrEmpty(oidcSettings.OidcProviderInformation?.IntrospectionEndpoint))
        {
            introspectionEndpoints.Add(oidcSettings.OidcProviderInformation.IntrospectionEndpoint);
        }
        else if (oidcSettings.AuthorityUrls != null)
        {
            // For example, two authority URLs give two endpoints, in the same order as the URLs.
            foreach (var authorityUrl in oidcSettings.AuthorityUrls)
            {
                var discoveryResponse = await DiscoveryProcessor.GetDiscoveryAsync(authorityUrl);
                introspectionEndpoints.Add(discoveryResponse.IntrospectionEndpoint);
            }
        }
        return introspectionEndpoints;
    }

    public static async Task<List<JsonWebKey>> GetPublicKeysAsync(this TokenValidatorOidcSettings oidcSettings)
    {
        var keys = new List<JsonWebKey>();
        if (!string.IsNullOrEmpty(oidcSettings.OidcProviderInformation?.JwksUri))
        {
            // GetJsonWebKeySetAsync downloads the key set over HTTP and throws
            // AuthenticationException on a non-success status.
            var jwkSet = await oidcSettings.OidcProviderInformation.GetJsonWebKeySetAsync();
            keys.AddRange(jwkSet.Keys);
        }
        else if (oidcSettings.AuthorityUrls != null)
        {
            foreach (var authorityUrl in oidcSettings.AuthorityUrls)
            {
                var jwkSet = (await DiscoveryProcessor.GetDiscoveryAsync(authorityUrl)).KeySet;
                // Keys from all authorities are merged into one flat list; two authorities
                // publishing 2 and 3 keys give 5 keys.
                keys.AddRange(jwkSet.Keys);
            }
        }
        return keys;
    }

    public static async Task<List<string>> GetIssuersAsync(this TokenValidatorOidcSettings oidcSettings)
    {
        var issuers = new List<string>();
        if (!string.IsNullOrEmpty(oidcSettings.OidcProviderInformation?.IssuerName))
        {
            issuers.Add(oidcSettings.OidcProviderInformation.IssuerName);
        }
        else if(oidcSettings.AuthorityUrls != null)
        {
            foreach (var authorityUrl in oidcSettings.AuthorityUrls)
            {
                var discoveryResponse = await DiscoveryProcessor.GetDiscoveryAsync(authorityUrl);
                issuers.Add(discoveryResponse.Issuer);
            }
        }
        return issuers;
    }
}
