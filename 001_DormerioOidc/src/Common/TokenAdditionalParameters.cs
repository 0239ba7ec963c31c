/*
 * Lets custom claims sent at login travel inside the stored refresh token, so that a refresh can
 * send them again. It also adds offline_access to a scope and copies claims into token request
 * parameters. The format is the token, then "___", then for each claim base64(key)|base64(value)|.
 * For example, token "abc" with claim a=b becomes "abc___YQ==|Yg==|". Standard base64 output never
 * contains "|" or "_", so the packed claims hold no separator.
 */
using IdentityModel.Client;
using System;
using System.Collections.Generic;
using System.Text;


namespace Dormerio.Oidc.Common;

internal static class TokenAdditionalParameters
{
    private const string RefreshTokenSeparator = "___";
    private const string ClaimsSeparator = "|";
    private const string OfflineScope = "offline_access";

    private static string PackClaims(Dictionary<string, string>? customClaims)
    {
        if (customClaims == null)
        {
            return string.Empty;
        }
        var builder = new StringBuilder();
        foreach (var customClaim in customClaims)
        {
            builder.Append(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(customClaim.Key)));
            builder.Append(ClaimsSeparator);
            builder.Append(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(customClaim.Value)));
            builder.Append(ClaimsSeparator);
        }
        return builder.ToString();
    }

    private static Dictionary<string, string> UnpackClaims(string packedClaims)
    {
        var result = new Dictionary<string, string>();
        var claims = packedClaims.Split(new[] { ClaimsSeparator }, StringSplitOptions.None);
        // The trailing separator leaves an empty last element. "YQ==|Yg==|" splits into three
        // parts and only the pair (0, 1) is read. An empty string gives one part and no pairs.
        for (int i = 0; i < claims.Length - 1; i += 2)
        {
            var key = Encoding.UTF8.GetString(System.Convert.FromBase64String(claims[i]));
            var value = Encoding.UTF8.GetString(System.Convert.FromBase64String(claims[i + 1]));
            // Dictionary.Add throws ArgumentException if a key appears twice.
            result.Add(key, value);
        }
        return result;
    }

    internal static string CombineToken(string token, Dictionary<string, string>? customClaims)
    {
        var packedCustomClaims = PackClaims(customClaims);
        // A null or empty dictionary packs to an empty string, so the token is returned unchanged
        // and ParseToken later yields null claims.
        if(!string.IsNullOrEmpty(packedCustomClaims))
        {
            return token + RefreshTokenSeparator + packedCustomClaims;
        }
        return token;
    }

    internal static (string token, Dictionary<string, string>? customClaims) ParseToken(string tokenEx)
    {
        var split = tokenEx.Split(new[] { RefreshTokenSeparator }, StringSplitOptions.None);
        Dictionary<string, string>? customClaims = null;
        // Without the separator the split has one element and customClaims stays null.
        if(split.Length > 1)
        {
            customClaims = UnpackClaims(split[1]);
        }
        return (split[0], customClaims);
    }

    internal static string AdaptScope(string scope, bool offlineAccess)
    {
        if(!offlineAccess)
        {
            return scope;
        }
        // For example, "openid profile" becomes "openid profile offline_access".
        return scope + " " + OfflineScope;
    }


    internal static void AddParameters(this Parameters parameters, Dictionary<string, string>? customClaims)
    {
        if (customClaims != null)
        {
            foreach (var customClaim in customClaims)
            {
                parameters.Add(customClaim.Key, customClaim.Value);
            }
        }
    }
}
