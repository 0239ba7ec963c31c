/*
 * Turns token results from the OIDC client library and from the direct access grant LoginResponse
 * into AuthToken values. The three client-library overloads fold any custom claims into the stored
 * refresh token through TokenAdditionalParameters.CombineToken. The LoginResponse overload copies
 * its refresh token unchanged.
 */
using System.Collections.Generic;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Dormerio.Oidc.DirectAccessGrant;

namespace Dormerio.Oidc.Common
{
    public static class TokenResultExtensions
    {
        public static AuthToken ToAuthToken(this RefreshTokenResult token, Dictionary<string, string>? customClaims = null)
        {
            // An error result yields default(AuthToken) rather than an exception, so callers see
            // no token fields at all.
            if (token.IsError)
            {
                return default;
            }

            return new AuthToken(token.IdentityToken, token.AccessToken, TokenAdditionalParameters.CombineToken(token.RefreshToken, customClaims));
        }

        public static AuthToken ToAuthToken(this LoginResult loginResult, Dictionary<string, string>? customClaims = null)
        {
            // Unlike the other overloads, no IsError check is made here; the fields are copied
            // whatever the login result.
            return new AuthToken(loginResult.IdentityToken, loginResult.AccessToken, TokenAdditionalParameters.CombineToken(loginResult.RefreshToken, customClaims));
        }

        public static AuthToken ToAuthToken(this TokenResponse tokenResponse, Dictionary<string, string>? customClaims = null)
        {
            if (tokenResponse.IsError)
            {
                return default;
            }

            return new AuthToken(tokenResponse.IdentityToken, tokenResponse.AccessToken, TokenAdditionalParameters.CombineToken(tokenResponse.RefreshToken, customClaims));
        }

        /// <summary>
        /// No custom claims parameter: the refresh token is stored exactly as returned.
        /// </summary>
        public static AuthToken ToAuthToken(this LoginResponse loginResponse)
        {
            if (loginResponse.IsError)
            {
                return default;
            }

            return new AuthToken(loginResponse.IdentityToken, loginResponse.AccessToken, loginResponse.RefreshToken);
        }
    }
}
