using IdentityModel.Jwk;
using IdentityModel.OidcClient;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dormerio.Oidc.Common;

/// <summary>
/// Provides OIDC provider information loadable from its metadatas
/// </summary>
public class OidcProviderInformation
{
    /// <summary>
    /// Gets or sets the issuer name
    /// </summary>
    public string? IssuerName { get; set; }
    /// <summary>
    /// Gets or sets the JWKS URI
    /// </summary>
    public string? JwksUri { get; set; }
    /// <summary>
    /// Gets or sets the token endpoint
    /// </summary>
    public string? TokenEndpoint { get; set; }
    /// <summary>
    /// Gets or sets the authorize endpoint
    /// </summary>
    public string? AuthorizeEndpoint { get; set; }
    /// <summary>
    /// Gets or sets the end session endpoint
    /// </summary>
    public string? EndSessionEndpoint { get; set; }
    /// <summary>
    /// Gets or sets the user info endpoint
    /// </summary>
    public string? UserInfoEndpoint { get; set; }
    /// <summary>
    /// Gets or sets the token endpoint authentication methods
    /// </summary>
    public IEnumerable<string> TokenEndPointAuthenticationMethods { get; set; } = new string[0];

    /// <summary>
    /// Gets or sets the introspection endpoint
    /// </summary>
    public string? IntrospectionEndpoint { get; set; }

    /// <summary>
    /// Converts this instance to <see cref="ProviderInformation"/>
    /// </summary>
    public async Task<ProviderInformation> ConvertToProviderInformationAsync()
    {
        var providerInformation = new ProviderInformation
        {
            IssuerName = IssuerName,
            TokenEndpoint = TokenEndpoint,
            AuthorizeEndpoint = AuthorizeEndpoint,
            EndSessionEndpoint = EndSessionEndpoint,
            UserInfoEndpoint = UserInfoEndpoint,
            TokenEndPointAuthenticationMethods = TokenEndPointAuthenticationMethods,
            KeySet = await GetJsonWebKeySetAsync()
        };
        return providerInformation;
    }

    /// <summary>
    /// Gets the Json web key set
    /// </summary>
    public async Task<JsonWebKeySet?> GetJsonWebKeySetAsync()
    {
        // Without a JWKS URI the key set is null and no request is made.
        if (JwksUri == null)
        {
            return null;
        }

        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(JwksUri);
        if (!response.IsSuccessStatusCode)
        {
            throw new AuthenticationException("Failed to retrieve JWKS from the specified URL");
        }

        var jwksContent = await response.Content.ReadAsStringAsync();
        // The JSON is parsed and written back to text, so invalid JSON throws before the key set
        // is built.
        using var jsonDocument = JsonDocument.Parse(jwksContent);
        var jsonElement = jsonDocument.RootElement;
        return new JsonWebKeySet(jsonElement.ToString());
    }
}
