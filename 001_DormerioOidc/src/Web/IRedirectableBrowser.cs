/*
 * Extends the OIDC client browser abstraction with a read-only redirect URI.
 */
using IdentityModel.OidcClient.Browser;

namespace Dormerio.Oidc.Web
{
    public interface IRedirectableBrowser : IBrowser
    {
        string RedirectUri { get; }
    }
}
