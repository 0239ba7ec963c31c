/*
 * Drives the OIDC client library against a local provider started by ProviderFixture, which xUnit
 * creates once and shares with every test in the class. Tests cover password logins and
 * impersonation through DirectAccessGrantAuthenticationAdapter, and refresh-token rotation. They
 * also cover the Authenticator choosing between a stored token, a refresh and a new login, the
 * HTTP handler that attaches the token and retries, the token repositories, and TokenValidator's
 * signature, issuer, audience, lifetime, introspection and claim checks. The fixture supplies the
 * authority URL, client ID and secret, and two users, one of whom may not ask for offline access.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dormerio.Oidc.Common;
using Dormerio.Oidc.DirectAccessGrant;
using Dormerio.Oidc.HttpHandler;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Dormerio.Oidc.Tests;

public sealed class OidcTests : IClassFixture<ProviderFixture>
{
    /// <summary>
    /// The shared provider; each test builds endpoints and settings from its Authority.
    /// </summary>
    private readonly ProviderFixture _provider;

    public OidcTests(ProviderFixture provider) => _provider = provider;

    /// <summary>
    /// Scope "openid" plus the offline flag; when the flag is true, the issued token's scope reads
    /// "openid offline_access".
    /// </summary>
    private DirectAccessGrantOidcSettings Settings(bool offlineAccess = true) =>
        new(_provider.Authority, "openid", ProviderFixture.ClientId, ProviderFixture.ClientSecret, offlineAccess);

    /// <summary>
    /// SetCredentials returns the adapter, so a ready adapter comes back in one expression; the
    /// defaults name the user allowed offline access.
    /// </summary>
    private DirectAccessGrantAuthenticationAdapter Adapter(string user = "alice", string password = "alice-password", bool offlineAccess = true) =>
        new DirectAccessGrantAuthenticationAdapter(Settings(offlineAccess)).SetCredentials(user, password);

    /// <summary>
    /// Only parses the JWT; nothing is validated here.
    /// </summary>
    private static JwtSecurityToken Read(string? token) => new JwtSecurityTokenHandler().ReadJwtToken(token);

    /// <summary>
    /// First throws InvalidOperationException when the claim is absent, failing the test.
    /// </summary>
    private static string Claim(string? token, string type) => Read(token).Claims.First(c => c.Type == type).Value;

    [Fact]
    public async Task PasswordLogin_SendsScopeOfflineAccessAndCustomClaims()
    {
        // Dictionary entries are sent with the login and come back as claims of the access token.
        var token = await Adapter().LoginAsync(new Dictionary<string, string> { ["tenant"] = "north" });

        Assert.Equal("alice", Read(token.AccessToken).Subject);
        Assert.Equal("north", Claim(token.AccessToken, "tenant"));
        Assert.Equal("openid offline_access", Claim(token.AccessToken, "scope"));
        Assert.NotNull(token.IdentityToken);
        // The refresh token carries the separator "___"; the refresh test below shows that claim
        // values containing it still survive.
        Assert.Contains("___", token.RefreshToken);
    }

    [Fact]
    public async Task PasswordLogin_ErrorsOfTheProviderThrow()
    {
        // A wrong password is refused by the provider and reported as AuthenticationException.
        await Assert.ThrowsAsync<AuthenticationException>(() => Adapter(password: "wrong").LoginAsync());
        // bob has no offline access: asking for it fails, a login without it gives no refresh token.
        await Assert.ThrowsAsync<AuthenticationException>(() => Adapter("bob", "bob-password").LoginAsync());
        // The same user without the offline flag logs in, but gets no refresh token.
        var token = await Adapter("bob", "bob-password", offlineAccess: false).LoginAsync();
        Assert.Null(token.RefreshToken);
        // This constructor form is given no offline flag; the wrong client secret fails the login
        // the same way.
        var wrongSecret = new DirectAccessGrantOidcSettings(_provider.Authority, "openid", ProviderFixture.ClientId, "wrong");
        await Assert.ThrowsAsync<AuthenticationException>(() => new DirectAccessGrantAuthenticationAdapter(wrongSecret).SetCredentials("alice", "alice-password").LoginAsync());
    }

    [Fact]
    public async Task Impersonation_WithCustomExpiry()
    {
        // Two days ahead, beyond the provider's normal lifetime, as the second check shows.
        var expiry = DateTime.UtcNow.AddDays(2);
        var token = await new DirectAccessGrantAuthenticationAdapter(Settings()).ImpersonateAsync("bob", expiry);

        Assert.Equal("bob", Read(token.AccessToken).Subject);
        var validator = new TokenValidator(Settings());
        // With true, GetExpirationDateTime reads the custom expiry, matched to within a second.
        Assert.Equal(expiry, validator.GetExpirationDateTime(token.AccessToken!, true), TimeSpan.FromSeconds(1));
        // Without it, the standard expiry comes back more than a day before the custom one.
        Assert.True(validator.GetExpirationDateTime(token.AccessToken!) < expiry.AddDays(-1));
        // Impersonating an unknown user fails.
        await Assert.ThrowsAsync<AuthenticationException>(() => new DirectAccessGrantAuthenticationAdapter(Settings()).ImpersonateAsync("nobody"));
    }

    [Fact]
    public async Task Refresh_ResendsThePackedClaims()
    {
        var adapter = Adapter();
        // The site value contains both "|" and "___" to show that such characters survive the
        // packing.
        var login = await adapter.LoginAsync(new Dictionary<string, string> { ["tenant"] = "north", ["site"] = "a|b___c" });

        var refreshed = await adapter.RefreshTokenAsync(login);
        // Each refresh uses the token just received, because a used refresh token is no longer
        // accepted.
        var again = await adapter.RefreshTokenAsync(refreshed);

        Assert.Equal("north", Claim(again.AccessToken, "tenant"));
        Assert.Equal("a|b___c", Claim(again.AccessToken, "site"));
        // A refresh token is used once; the provider no longer knows the first one.
        await Assert.ThrowsAsync<AuthenticationException>(() => adapter.RefreshTokenAsync(login));
    }

    [Fact]
    public async Task Authenticator_UsesStoredToken_RefreshesOrLogsInAndLogsOut()
    {
        var repository = new InMemoryTokenRepository();
        var authenticator = new Authenticator(Adapter(), repository);
        // Only an access token stored, no refresh token.
        await repository.SaveAsync(new AuthToken(null, "stored", null));
        // A stored access token is returned as it is.
        Assert.Equal("stored", await authenticator.GetAccessTokenAsync());

        // No refresh token stored: refresh falls back to a login.
        var loggedIn = await authenticator.RefreshTokenAsync();
        Assert.Equal("alice", Read(loggedIn).Subject);
        // Kept to compare with the refresh token stored after the next refresh.
        var refreshToken = (await repository.FetchAsync()).RefreshToken;
        // This time a refresh token is stored, so it is used, and both tokens are replaced.
        var refreshed = await authenticator.RefreshTokenAsync();
        Assert.NotEqual(loggedIn, refreshed);
        Assert.NotEqual(refreshToken, (await repository.FetchAsync()).RefreshToken);

        await authenticator.LogoutAsync();
        Assert.Null((await repository.FetchAsync()).AccessToken);
    }

    [Fact]
    public async Task Authenticator_LoginDisabled_ResetsTheStore()
    {
        var repository = new InMemoryTokenRepository();
        // Only an identity token stored, no access token.
        await repository.SaveAsync(new AuthToken("id", null, null));
        // LoginEnabled false forbids falling back to a password login.
        var authenticator = new Authenticator(Adapter(), repository) { LoginEnabled = false };

        // With no access token and no login allowed, null comes back and the store is reset,
        // removing the identity token too.
        Assert.Null(await authenticator.GetAccessTokenAsync());
        Assert.Null((await repository.FetchAsync()).IdentityToken);
    }

    [Fact]
    public async Task Handler_AddsBearer_RefreshesOnceOn401()
    {
        var repository = new InMemoryTokenRepository();
        // A real login supplies a refresh token the provider knows.
        var login = await Adapter().LoginAsync();
        // A stored access token that the provider refuses, with a refresh token it knows.
        await repository.SaveAsync(new AuthToken(login.IdentityToken, "not-a-token", login.RefreshToken));
        var handler = new AuthenticatingHttpClientHandler(new Authenticator(Adapter(), repository));
        var loggedOut = 0;
        handler.LoggedOut += (_, _) => loggedOut++;

        using var client = new HttpClient(handler);
        // The first request carries the bad token and gets 401; the handler refreshes with the
        // stored refresh token and sends the request once more.
        var response = await client.GetAsync(_provider.Authority + "/userinfo");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"sub\":\"alice\"", await response.Content.ReadAsStringAsync());
        // The refresh rotated the stored refresh token.
        Assert.NotEqual(login.RefreshToken, (await repository.FetchAsync()).RefreshToken);
        // A successful retry does not raise LoggedOut.
        Assert.Equal(0, loggedOut);
    }

    [Fact]
    public async Task Handler_SecondUnauthorizedRaisesLoggedOut()
    {
        var repository = new InMemoryTokenRepository();
        // No refresh token, and login is disabled below, so the retry gets no new token.
        await repository.SaveAsync(new AuthToken(null, "not-a-token", null));
        var handler = new AuthenticatingHttpClientHandler(new Authenticator(Adapter(), repository) { LoginEnabled = false });
        var loggedOut = 0;
        handler.LoggedOut += (_, _) => loggedOut++;

        using var client = new HttpClient(handler);
        var response = await client.GetAsync(_provider.Authority + "/userinfo");

        // The second 401 is passed back to the caller, and LoggedOut is raised once for it.
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal(1, loggedOut);
    }

    [Fact]
    public async Task FileRepository_SavesFetchesAndResets()
    {
        // A unique product name keeps this test's files apart from others.
        var product = "dormerio-tests-" + Guid.NewGuid().ToString("N");
        var repository = new AuthTokenRepository(product, "acme");
        try
        {
            // Before anything is saved, fetching gives a token with null parts rather than
            // throwing.
            Assert.Null((await repository.FetchAsync()).AccessToken);
            await repository.SaveAsync(new AuthToken("id", "access", "refresh"));
            // A second repository with the same names reads what the first saved, while a
            // different second name sees nothing.
            var fetched = await new AuthTokenRepository(product, "acme").FetchAsync();
            Assert.Equal(("id", "access", "refresh"), (fetched.IdentityToken, fetched.AccessToken, fetched.RefreshToken));
            Assert.Null((await new AuthTokenRepository(product, "other").FetchAsync()).AccessToken);
            await repository.ResetAsync();
            Assert.Null((await repository.FetchAsync()).RefreshToken);
        }
        finally
        {
            // The repository keeps its files in a folder named after the product under application
            // data; the whole folder is removed.
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product), true);
        }
    }

    [Fact]
    public async Task Validation_ThroughDiscovery_ChecksSignatureIssuerAudienceAndLifetime()
    {
        var token = (await Adapter().LoginAsync()).AccessToken!;
        var validator = new TokenValidator(Settings());

        // The settings lead to discovery of issuer and keys; the client ID is passed as the
        // expected audience.
        var jwt = await validator.ValidateTokenAsync(token, ExpirationValidationType.Standard, ProviderFixture.ClientId);
        Assert.Equal("alice", jwt.Subject);
        await Assert.ThrowsAnyAsync<SecurityTokenException>(() => validator.ValidateTokenAsync(token, ExpirationValidationType.Standard, "other-audience"));
        // Keeps header and payload and replaces the signature segment after the last dot.
        var forged = token[..token.LastIndexOf('.')] + ".AAAA";
        // Lifetime is not checked here, so only the bad signature fails.
        await Assert.ThrowsAnyAsync<SecurityTokenException>(() => validator.ValidateTokenAsync(forged, ExpirationValidationType.No));
        // Without the signing key check, the forged token passes.
        Assert.Equal("alice", (await validator.ValidateTokenAsync(forged, ExpirationValidationType.No, false, true)).Subject);
        // Manual provider information with a different issuer name but the real key set.
        var otherIssuer = new TokenValidator(new TokenValidatorOidcSettings(
            new OidcProviderInformation { IssuerName = "http://elsewhere", JwksUri = _provider.Authority + "/jwks" }, ProviderFixture.ClientId, null, null));
        // The real token fails on the issuer alone.
        await Assert.ThrowsAnyAsync<SecurityTokenException>(() => otherIssuer.ValidateTokenAsync(token, ExpirationValidationType.Standard));
        // (true, false) keeps the key check and skips the issuer check, so the token passes.
        Assert.Equal("alice", (await otherIssuer.ValidateTokenAsync(token, ExpirationValidationType.Standard, true, false)).Subject);
    }

    [Fact]
    public async Task Validation_CustomExpiryThroughExpC()
    {
        var adapter = new DirectAccessGrantAuthenticationAdapter(Settings());
        var validator = new TokenValidator(Settings());
        // Impersonated tokens with a custom expiry an hour ahead and an hour ago.
        var future = (await adapter.ImpersonateAsync("bob", DateTime.UtcNow.AddHours(1))).AccessToken!;
        var past = (await adapter.ImpersonateAsync("bob", DateTime.UtcNow.AddHours(-1))).AccessToken!;

        // Custom checks the impersonation expiry, which is still ahead here.
        Assert.Equal("bob", (await validator.ValidateTokenAsync(future, ExpirationValidationType.Custom)).Subject);
        await Assert.ThrowsAnyAsync<SecurityTokenException>(() => validator.ValidateTokenAsync(past, ExpirationValidationType.Custom));
        // Standard validation looks at exp alone, which the provider set as usual.
        Assert.Equal("bob", (await validator.ValidateTokenAsync(past, ExpirationValidationType.Standard)).Subject);
    }

    [Fact]
    public async Task Validation_WithManualJwksOrGivenKeys()
    {
        var token = (await Adapter().LoginAsync()).AccessToken!;
        // Issuer and JWKS address given by hand, without discovery.
        var manual = new OidcProviderInformation { IssuerName = _provider.Authority, JwksUri = _provider.Authority + "/jwks" };
        var viaJwks = new TokenValidator(new TokenValidatorOidcSettings(manual, ProviderFixture.ClientId, null, null));
        Assert.Equal("alice", (await viaJwks.ValidateTokenAsync(token, ExpirationValidationType.Standard)).Subject);

        var jwks = await manual.GetJsonWebKeySetAsync();
        // Each JWKS entry becomes an RSA public key from its base64url modulus n and exponent e,
        // keeping kid so that the token's key ID finds it.
        var keys = jwks!.Keys.Select(k => new RsaSecurityKey(new RSAParameters
        {
            Modulus = Base64UrlEncoder.DecodeBytes(k.N), Exponent = Base64UrlEncoder.DecodeBytes(k.E)
        }) { KeyId = k.Kid }).ToArray();
        // Keys given directly, with no provider information and no issuer list.
        var givenKeys = new TokenValidator(new TokenValidatorOidcSettings((string[]?)null, ProviderFixture.ClientId, null, keys));
        Assert.Equal("alice", (await givenKeys.ValidateTokenAsync(token, ExpirationValidationType.Standard)).Subject);
        var noKeys = new TokenValidator(new TokenValidatorOidcSettings((string[]?)null, ProviderFixture.ClientId, null, null));
        // With neither keys nor a JWKS address, no signature can be checked and validation fails.
        await Assert.ThrowsAnyAsync<SecurityTokenException>(() => noKeys.ValidateTokenAsync(token, ExpirationValidationType.Standard));
    }

    [Fact]
    public async Task Introspection_ThroughDiscoveryOrManualEndpoint()
    {
        var token = (await Adapter().LoginAsync()).AccessToken!;
        var validator = new TokenValidator(Settings());
        // The introspection endpoint comes from discovery.
        Assert.True(await validator.IsTokenActiveAsync(token));
        // An unknown token is reported inactive rather than raising an error.
        Assert.False(await validator.IsTokenActiveAsync("not-a-token"));

        var manual = new OidcProviderInformation { IntrospectionEndpoint = _provider.Authority + "/introspect" };
        // Introspection authenticates with the client ID and secret; a wrong secret yields false,
        // not an exception.
        Assert.True(await new TokenValidator(new TokenValidatorOidcSettings(manual, ProviderFixture.ClientId, ProviderFixture.ClientSecret, null)).IsTokenActiveAsync(token));
        Assert.False(await new TokenValidator(new TokenValidatorOidcSettings(manual, ProviderFixture.ClientId, "wrong", null)).IsTokenActiveAsync(token));
    }

    [Fact]
    public async Task OidcChecks_AzpAndAmr()
    {
        var token = await Adapter().LoginAsync();
        var validator = new TokenValidator(Settings());

        // The token came from a password login; a list allowing "pwd" passes.
        validator.ValidateTokenBasedOnOidcSpecification(token, true, new[] { "otp", "pwd" });
        // A list with only "otp" does not match the token's method and throws.
        Assert.Throws<AuthenticationException>(() => validator.ValidateTokenBasedOnOidcSpecification(token, true, new[] { "otp" }));
        var otherClient = new TokenValidator(new TokenValidatorOidcSettings((string[]?)null, "viewer-client", null, null));
        // The token was issued to the fixture client, so the check against another client ID
        // throws.
        Assert.ThrowsAny<Exception>(() => otherClient.ValidateTokenBasedOnOidcSpecification(token, true, Array.Empty<string>()));
    }

    [Fact]
    public async Task ManualProviderInformation_ConvertsWithTheKeySet()
    {
        var manual = new OidcProviderInformation
        {
            IssuerName = _provider.Authority, TokenEndpoint = _provider.Authority + "/token", JwksUri = _provider.Authority + "/jwks"
        };
        // Conversion fetches the key set from JwksUri and carries the endpoints over.
        var information = await manual.ConvertToProviderInformationAsync();

        Assert.Equal(manual.TokenEndpoint, information.TokenEndpoint);
        Assert.Single(information.KeySet.Keys);
        // Without a JWKS address there is no key set: null, not an exception.
        Assert.Null(await new OidcProviderInformation().GetJsonWebKeySetAsync());
        // An address the provider does not serve throws AuthenticationException.
        await Assert.ThrowsAsync<AuthenticationException>(() => new OidcProviderInformation { JwksUri = _provider.Authority + "/missing" }.GetJsonWebKeySetAsync());
    }

    [Fact]
    public async Task Discovery_ErrorIsNotCached()
    {
        // A free port with nothing listening yet.
        var port = ProviderFixture.FreePort();
        var settings = new DirectAccessGrantOidcSettings($"http://127.0.0.1:{port}", "openid", ProviderFixture.ClientId, ProviderFixture.ClientSecret);
        var adapter = new DirectAccessGrantAuthenticationAdapter(settings).SetCredentials("alice", "alice-password");
        // Discovery cannot connect, so the login fails.
        await Assert.ThrowsAsync<AuthenticationException>(() => adapter.LoginAsync());

        // A provider now listens on that port; using disposes it at the end of the test.
        using var late = new ProviderFixture(port);
        // The same adapter runs discovery again and succeeds, so the earlier failure was not kept.
        Assert.NotNull((await adapter.LoginAsync()).AccessToken);
    }
}
