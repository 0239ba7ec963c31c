// The library's short example: logs in through the Authenticator and the authenticating HTTP
// handler, calls the provider's userinfo endpoint and validates the access token.
// Usage: Dormerio.Oidc.Example <authority-url> <client-id> <client-secret> <user> <password>
using System;
using System.Net.Http;
using Dormerio.Oidc.Common;
using Dormerio.Oidc.DirectAccessGrant;
using Dormerio.Oidc.HttpHandler;

if (args.Length != 5)
{
    Console.Error.WriteLine("Usage: Dormerio.Oidc.Example <authority-url> <client-id> <client-secret> <user> <password>");
    return 2;
}

// Trailing slashes are removed so that appending "/userinfo" gives a single slash; an authority
// ending in "/" would otherwise produce "//userinfo".
var (authority, clientId, clientSecret) = (args[0].TrimEnd('/'), args[1], args[2]);
var settings = new DirectAccessGrantOidcSettings(authority, "openid", clientId, clientSecret, true);
var adapter = new DirectAccessGrantAuthenticationAdapter(settings).SetCredentials(args[3], args[4]);
var repository = new InMemoryTokenRepository();
var authenticator = new Authenticator(adapter, repository);
var handler = new AuthenticatingHttpClientHandler(authenticator);
handler.LoggedOut += (_, _) => Console.WriteLine("Logged out: the provider refused the token.");

using var client = new HttpClient(handler);
HttpResponseMessage response;
try
{
    // The request goes through the authenticating handler, and the catch below handles a login
    // that fails with AuthenticationException.
    response = await client.GetAsync(authority + "/userinfo");
}
catch (System.Security.Authentication.AuthenticationException e)
{
    Console.WriteLine($"login refused: {e.Message}");
    return 1;
}
Console.WriteLine($"userinfo: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
// A failed userinfo call ends the run before any token checks.
if (!response.IsSuccessStatusCode)
{
    return 1;
}

// Reads from the same repository instance that was handed to the Authenticator.
var token = await repository.FetchAsync();
var validator = new TokenValidator(settings);
// The null-forgiving operator assumes that the repository holds a token with an access token once
// the request has succeeded.
var jwt = await validator.ValidateTokenAsync(token.AccessToken!, ExpirationValidationType.Standard, clientId);
Console.WriteLine($"access token valid: subject {jwt.Subject}, issuer {jwt.Issuer}, expires {validator.GetExpirationDateTime(token.AccessToken!):u}");
Console.WriteLine($"active at the provider: {await validator.IsTokenActiveAsync(token.AccessToken!)}");
return 0;
