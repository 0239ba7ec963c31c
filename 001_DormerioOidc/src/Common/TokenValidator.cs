/*
 * Validates JWTs against an OIDC provider's issuers and signing keys, asks introspection endpoints
 * whether a token is active, reads expiry times and runs OpenID Connect response checks. Issuers,
 * signing keys and introspection endpoints are fetched through the settings on first use and then
 * cached in fields for the life of the instance, so provider changes after that are not seen.
 * GetTokenParametersAsync builds the TokenValidationParameters that ValidateTokenAsync passes to
 * JwtSecurityTokenHandler, plugging in the private lifetime and signature callbacks when asked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using IdentityModel;
using IdentityModel.Client;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Dormerio.Oidc.Common;

public sealed class TokenValidator
{
    private readonly TokenValidatorOidcSettings _settings;
    /// <summary>
    /// Cached on first use: keys from the provider first, then any keys given in the settings.
    /// </summary>
    private RsaSecurityKey[]? _publicKeys;
    private string[]? _issuers;
    private string[]? _introspectionEndpoints;

    public const string ScopeClaimName = IdentityModel.JwtClaimTypes.Scope;

    public TokenValidator(OidcSettings settings)
    {
        _settings = new TokenValidatorOidcSettings(settings);
    }

    public TokenValidator(TokenValidatorOidcSettings settings)
    {
        _settings = settings;
    }

    [Obsolete("Use GetTokenParametersAsync(ExpirationValidationType expirationValidation, bool validateSigningKey, params string[] validAudiences) instead.")]
    public Task<TokenValidationParameters> GetTokenParametersAsync(ExpirationValidationType expirationValidation, params string[] validAudiences)
    {
        return GetTokenParametersAsync(
            expirationValidation,
            validateSigningKey: true,
            validateIssuer: true,
            validAudiences);
    }

    /// <summary>
    /// With validateSigningKey false no keys are fetched and the pass-through SignatureValidator is
    /// installed; with validateIssuer false no issuers are fetched.
    /// </summary>
    public async Task<TokenValidationParameters> GetTokenParametersAsync(ExpirationValidationType expirationValidation, bool validateSigningKey, bool validateIssuer, params string[] validAudiences)
    {
        var issuerSigningKeys = validateSigningKey
            ? await GetPublicKeysAsync()
            : Array.Empty<RsaSecurityKey>();

        var issuers = validateIssuer
            ? await GetIssuersAsync()
            : Array.Empty<string>();

        // ValidateIssuer follows whether any issuers were found, so an empty issuer list turns
        // issuer checking off even when validateIssuer is true. ValidateLifetime stays on for
        // every mode; No only drops the need for an exp claim, so an exp that is present is still
        // checked.
        var result = new TokenValidationParameters
        {
            ValidateIssuer = issuers.Any(),
            ValidateAudience = validAudiences != null && validAudiences.Any(),
            ValidateLifetime = true,
            ValidateIssuerSigningKey = validateSigningKey,
            TryAllIssuerSigningKeys = validateSigningKey,
            ValidIssuers = issuers,
            ValidAudiences = validAudiences,
            IssuerSigningKeys = issuerSigningKeys,
            RequireExpirationTime = expirationValidation != ExpirationValidationType.No
        };

        if (expirationValidation == ExpirationValidationType.Custom)
        {
            // Custom hands lifetime decisions to the exp_c check in LifetimeValidator.
            result.LifetimeValidator = LifetimeValidator;
        }

        if (!validateSigningKey)
        {
            // The handler then takes the token returned by SignatureValidator as already verified,
            // so no signature is checked.
            result.SignatureValidator = SignatureValidator;
        }

        return result;
    }

    /// <summary>
    /// An exp_c claim of Unix seconds wins over exp: the token passes while exp_c is at or after
    /// now, e.g. exp_c 100 passes at current epoch 100 and fails at 101, and a non-numeric exp_c
    /// fails. Without exp_c the standard check runs on a clone whose LifetimeValidator is cleared,
    /// which keeps it from calling back into this method; that check throws on failure, so reaching
    /// the return means it passed. The cast throws for tokens that are not JwtSecurityToken.
    /// </summary>
    private bool LifetimeValidator(DateTime? notBefore, DateTime? expires, SecurityToken securityToken, TokenValidationParameters validationParameters)
    {
        var absoluteExpirationClaim = ((JwtSecurityToken)securityToken).Claims.FirstOrDefault(c => c.Type == "exp_c");
        if (absoluteExpirationClaim == null)
        {
            var cloned = validationParameters.Clone();
            cloned.LifetimeValidator = null;

            Validators.ValidateLifetime(notBefore, expires, securityToken, cloned);

            return true;
        }

        if (!long.TryParse(absoluteExpirationClaim.Value, out var epoch))
        {
            return false;
        }

        if (epoch >= DateTime.UtcNow.ToEpochTime())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only parses the token; the signature is never verified.
    /// </summary>
    private SecurityToken SignatureValidator(string token, TokenValidationParameters validationparameters)
    {
        var handler = new JwtSecurityTokenHandler();
        var jwt = handler.ReadJwtToken(token);

        return jwt;
    }

    public Task<JwtSecurityToken> ValidateTokenAsync(string token, ExpirationValidationType expirationValidation, params string[] validAudiences)
    {
        return ValidateTokenAsync(token, expirationValidation, true, true, validAudiences);
    }

    /// <summary>
    /// Rethrows the handler's exception instead of returning a failed result, so any validation
    /// failure surfaces as an exception from this call.
    /// </summary>
    public async Task<JwtSecurityToken> ValidateTokenAsync(string token, ExpirationValidationType expirationValidation, bool validateSigningKey, bool validateIssuer, params string[] validAudiences)
    {
        var validationParameters = await GetTokenParametersAsync(expirationValidation, validateSigningKey, validateIssuer, validAudiences);

        var validationResult = await new JwtSecurityTokenHandler().ValidateTokenAsync(token, validationParameters);

        if (validationResult.Exception != null)
        {
            throw validationResult.Exception;
        }

        return (JwtSecurityToken)validationResult.SecurityToken;
    }

    /// <summary>
    /// Tries each introspection endpoint in order with client credentials in the Authorization
    /// header and returns true at the first one that reports the token active. Errors and inactive
    /// answers move on to the next endpoint; an empty endpoint list yields false.
    /// </summary>
    public async Task<bool> IsTokenActiveAsync(string token)
    {
        var introspectionEndpoints = await GetIntrospectionEndpointAsync();

        using var client = new HttpClient();

        var introspectionRequest = new TokenIntrospectionRequest
        {
            Token = token,
            ClientId = _settings.ClientId,
            ClientSecret = _settings.ClientSecret,
            ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader
        };

        foreach (var introspectionEndpoint in introspectionEndpoints)
        {
            // One request object is reused; only its address changes per endpoint.
            introspectionRequest.Address = introspectionEndpoint;

            var response = await client.IntrospectTokenAsync(introspectionRequest);

            if (!response.IsError && response.IsActive)
            {
                return true;
            }
        }

        return false;
    }

    public DateTime GetExpirationDateTime(string token)
    {
        return GetExpirationDateTime(token, false);
    }

    /// <summary>
    /// Strips any parameters TokenAdditionalParameters appended before parsing. When allowed and
    /// numeric, exp_c is read as seconds after the Unix epoch, e.g. 3600 gives one hour past it,
    /// with DateTimeKind Unspecified; otherwise the token's UTC ValidTo is returned.
    /// </summary>
    public DateTime GetExpirationDateTime(string token, bool allowCustomExpiration)
    {
        var handler = new JwtSecurityTokenHandler();

        var (actualToken, _) = TokenAdditionalParameters.ParseToken(token);

        var jwt = handler.ReadToken(actualToken);

        if (allowCustomExpiration && jwt is JwtSecurityToken jwToken)
        {
            var absoluteExpirationClaim = jwToken.Claims.FirstOrDefault(c => c.Type == "exp_c");

            if (absoluteExpirationClaim != null && long.TryParse(absoluteExpirationClaim.Value, out var epoch))
            {
                return new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(epoch);
            }
        }

        return jwt.ValidTo;
    }

    private async Task<string[]> GetIssuersAsync()
    {       
        if(_issuers == null)
        {           
            _issuers = (await _settings.GetIssuersAsync()).ToArray();
        }

        return _issuers;
    }

    /// <summary>
    /// Provider JWKs are converted to RSA keys and the configured PublicKeys appended, so both sets
    /// are tried during validation.
    /// </summary>
    private async Task<RsaSecurityKey[]> GetPublicKeysAsync()
    {
        if (_publicKeys == null)
        {
            var keys = (await _settings.GetPublicKeysAsync()).Select(ToSecurityKey).ToList();

            if (_settings.PublicKeys != null)
            {
                keys.AddRange(_settings.PublicKeys);
            }

            _publicKeys = keys.ToArray();
        }

        return _publicKeys;
    }

    private async Task<string[]> GetIntrospectionEndpointAsync()
    {
        if (_introspectionEndpoints == null)
        {
            _introspectionEndpoints = (await _settings.GetIntrospectionEndpointAsync()).ToArray();
        }

        return _introspectionEndpoints;
    }

    /// <summary>
    /// Builds a public RSA key from the JWK's base64url exponent (e) and modulus (n), keeping its
    /// kid for key matching.
    /// </summary>
    private static RsaSecurityKey ToSecurityKey(IdentityModel.Jwk.JsonWebKey webKey)
    {
        var exponent = Base64Url.Decode(webKey.E);
        var modulus = Base64Url.Decode(webKey.N);

        var key = new RsaSecurityKey(new RSAParameters { Exponent = exponent, Modulus = modulus })
        {
            KeyId = webKey.Kid
        };

        return key;
    }

    /// <summary>
    /// Runs the OpenID Connect protocol checks on the identity token with nonce not required, azp
    /// required only on request and amr required only when validAmr is non-empty;
    /// ValidateTokenResponse throws on any failure.
    /// </summary>
    public void ValidateTokenBasedOnOidcSpecification(AuthToken authToken, bool requireAzp, string[] validAmr)
    {
        var validator = new OpenIdConnectProtocolValidator
        {
            RequireNonce = false,
            RequireAzp = requireAzp,
            RequireAmr = validAmr?.Length > 0
        };

        var token = new JwtSecurityToken(authToken.IdentityToken);

        var validationcontext = new OpenIdConnectProtocolValidationContext
        {
            ClientId = _settings.ClientId,
            ProtocolMessage = new OpenIdConnectMessage
            {
                IdToken = authToken.IdentityToken,
                AccessToken = authToken.AccessToken,
            },
            ValidatedIdToken = token,
        };

        validator.ValidateTokenResponse(validationcontext);

        // Only the first amr claim is compared, ordinally, against the allowed values, e.g.
        // validAmr {"pwd"} accepts amr "pwd" but rejects "PWD".
        if (validator.RequireAmr)
        {
            var identity = new ClaimsIdentity(token.Claims);

            var amr = identity.FindFirst("amr");
            if (!validAmr.Contains(amr.Value, StringComparer.Ordinal))
            {
                throw new System.Security.Authentication.AuthenticationException("Invalid amr values!");
            }
        }
    }
}
