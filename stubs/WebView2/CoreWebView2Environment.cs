// Stand-in for the two WebView2 members that the add-in calls (Microsoft.Web.WebView2.Core). There
// is no WebView2 runtime on these machines, so asking for its version throws, as WebView2 does when
// the runtime is not installed.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public static class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            throw new WebView2RuntimeNotFoundException("Couldn't find a compatible WebView2 Runtime installation to host WebViews.");
        }
    }
}
