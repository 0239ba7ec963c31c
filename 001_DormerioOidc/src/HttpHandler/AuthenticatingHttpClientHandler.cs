using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;


namespace Dormerio.Oidc.HttpHandler;

/// <summary>
/// Creates an HTTP handler to be used for adding Authenticatin header in every outbound client request.
/// Refresh methods is invoked in case the request fails with HTTP 401 unauthorized status code
/// </summary>
public sealed class AuthenticatingHttpClientHandler : HttpClientHandler
{
    /// <summary>
    /// The default Authentication Scheme value
    /// </summary>
    public const string DefaultAuthenticationScheme = "Bearer";
    private readonly IAuthenticator _authenticator;
    private readonly string _authenticationScheme;
    private string? _accessToken;
    /// <summary>
    /// Static, so one lock is shared by every handler instance in the process, while each instance
    /// keeps its own token and counter.
    /// </summary>
    private static readonly SemaphoreSlim _asyncLock = new SemaphoreSlim(1, 1);
    private int _refreshTokenCount;
    /// <summary>
    /// Creates a new instance of AuthenticatingHttpClientHandler class
    /// </summary>
    /// <param name="authenticator">The object used for retrival of access token</param>
    /// <param name="authenticationScheme">The authentication scheme, Bearer by default</param>
    public AuthenticatingHttpClientHandler(IAuthenticator authenticator, string authenticationScheme = DefaultAuthenticationScheme)
        : base()
    {
        _authenticator = authenticator;
        _authenticationScheme = authenticationScheme;
    }

    /// <summary>
    /// The event that is raised when user cannot be authenticated
    /// </summary>
    public event EventHandler<LogoutEventArgs>? LoggedOut;

    /// <summary>
    /// Invoke the retrival of token and perform the request
    /// </summary>
    /// <param name="request">The http request used for performing the request</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Don't interfere in case the Authorization header is already set
        if (request.Headers.Authorization != null)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        // The counter is read before any token work so that, after a 401, a change in it shows
        // another request already refreshed the token and this one only needs to resend.
        var refreshTokenCount = _refreshTokenCount;

        // The first request, or any request after a failed refresh cleared the token, fetches a
        // token under the lock. The check sits outside the lock, so two requests may both fetch.
        if (string.IsNullOrEmpty(_accessToken))
        {
            await _asyncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _accessToken = await _authenticator.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            }
            finally { _asyncLock.Release(); }
        }

        // No logout event is raised here, because a 401 on the first attempt still gets one
        // refresh try.
        var response = await SendAuthenticatedRequestWithCheckAsync(request, cancellationToken, false);

        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        await _asyncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another thread has already refreshed the token
            if (refreshTokenCount != _refreshTokenCount)
            {
                // The resend reuses the same request message with the header replaced by the token
                // the other request obtained.
                response.Dispose();
                return await SendAuthenticatedRequestWithCheckAsync(request, cancellationToken).ConfigureAwait(false);
            }

            try
            {
                // Either a refreshed token or a fresh login result. It may be null when login is
                // disabled, and the resend then goes out with an empty credential.
                _accessToken = await _authenticator.RefreshTokenAsync(cancellationToken).ConfigureAwait(false);
                _refreshTokenCount++;
                var resentResponse = await SendAuthenticatedRequestWithCheckAsync(request, cancellationToken).ConfigureAwait(false);  // try again
                response.Dispose();
                return resentResponse;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The user cannot be authenticated: the first unauthorized response is returned.
                _accessToken = null;
                LoggedOut?.Invoke(this, new LogoutEventArgs());
                return response;
            }
        }
        finally
        {
            _asyncLock.Release();
        }
    }

    private async Task<HttpResponseMessage> SendAuthenticatedRequestWithCheckAsync(HttpRequestMessage request, CancellationToken cancellationToken, bool raiseLoggedOutEvent = true)
    {
        // This overwrites any header set by an earlier attempt, so the same request can be sent
        // twice.
        request.Headers.Authorization = new AuthenticationHeaderValue(_authenticationScheme, _accessToken);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (raiseLoggedOutEvent && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            LoggedOut?.Invoke(this, new LogoutEventArgs());
        }
        return response;
    }
}
