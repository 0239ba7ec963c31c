using System;


namespace Dormerio.Oidc.HttpHandler;

/// <summary>
/// The arguments of logout event
/// </summary>
public sealed class LogoutEventArgs : EventArgs
{
    
}
