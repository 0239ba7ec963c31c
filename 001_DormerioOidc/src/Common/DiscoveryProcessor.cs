/*
 * Caches OIDC discovery documents per authority URL for the life of the process, fetching each one
 * with IdentityModel's GetDiscoveryDocumentAsync the first time it is requested. Cached entries
 * are returned without locking. On a miss the caller takes one global semaphore, checks the cache
 * again and then fetches, so concurrent first calls for a URL cause one fetch. Fetches for
 * different URLs also wait on each other.
 */
using IdentityModel.Client;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;


namespace Dormerio.Oidc.Common;

internal static class DiscoveryProcessor
{
    private static ConcurrentDictionary<string, DiscoveryDocumentResponse> _discoveryResponses = new();
    private static SemaphoreSlim _semaphore = new(1, 1);
    internal static Task<DiscoveryDocumentResponse> GetDiscoveryAsync(OidcSettings settings)
    {
        return GetDiscoveryAsync(settings.AuthorityUrl!);
    }

    internal static async Task<DiscoveryDocumentResponse> GetDiscoveryAsync(string authorityUrl)
    {
        if (_discoveryResponses.TryGetValue(authorityUrl, out var cachedResponse))
        {
            return cachedResponse;
        }
        await _semaphore.WaitAsync();

        try
        {
            // Another caller may have stored this URL while this one waited on the semaphore;
            // without this check the document would be fetched again.
            if (_discoveryResponses.TryGetValue(authorityUrl, out var response))
            {
                return response;
            }

            var discoveryResponse = await ReadDiscoveryAsync(authorityUrl);
            if (discoveryResponse.IsError)
            {
                // Error responses are thrown before being cached, so a later call tries the fetch
                // again.
                throw new AuthenticationException(discoveryResponse.Error);
            }
            _discoveryResponses[authorityUrl] = discoveryResponse;
            return discoveryResponse;
        }
        finally { _semaphore.Release(); }
    }

    private static async Task<DiscoveryDocumentResponse> ReadDiscoveryAsync(string url)
    {
        using var httpClient = new HttpClient();
        var discoveryDocumentRequest = new DiscoveryDocumentRequest
        {
            Address = url
        };
        return await httpClient.GetDiscoveryDocumentAsync(discoveryDocumentRequest);
    }

}
