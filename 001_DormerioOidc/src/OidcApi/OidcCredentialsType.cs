/*
 * Lists credential types; Password is the only member, tagged with JSON name "password".
 */
using System.Text.Json.Serialization;

namespace Dormerio.Oidc.OidcApi
{
    public enum OidcCredentialsType
    {
        [JsonPropertyName("password")]
        Password,
    }
}
