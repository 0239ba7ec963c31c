/*
 * Runs OidcProvider.dll in a child dotnet process on a loopback port and blocks until its /jwks
 * endpoint returns 200, so tests get a live Authority URL. The DLL path comes from the test output
 * folder and reuses its build configuration name. Dispose kills the process tree and waits for
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Dormerio.Oidc.Tests;

/// <summary>Starts the OIDC stand-in (stubs/OidcProvider) on a free loopback port.</summary>
public sealed class ProviderFixture : IDisposable
{
    public const string ClientId = "dormerio-client";
    public const string ClientSecret = "dormerio-secret";
    private readonly Process _process;

    public string Authority { get; }

    public ProviderFixture() : this(FreePort()) { }

    internal ProviderFixture(int port)
    {
        Authority = $"http://127.0.0.1:{port}";
        // The tests run from tests/Dormerio.Oidc.Tests/bin/<configuration>/net10.0.
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // Five Parent steps climb from the net10.0 output folder to the repository root, which
        // holds stubs.
        var dir = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "OidcProvider");
        var dll = Path.Combine(dir, "bin", output.Parent.Name, "net10.0", "OidcProvider.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Authority} --contentRoot \"{dir}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        _process.OutputDataReceived += (_, _) => { };
        // Both redirected streams are read asynchronously so the child never stalls on a full
        // pipe.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls at most 100 times, 100 ms apart, so about ten seconds.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                // Refused connections during startup surface from .Result as AggregateException
                // and are retried.
                if (http.GetAsync(Authority + "/jwks").Result.StatusCode == HttpStatusCode.OK) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("The OIDC stand-in did not start: " + dll);
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Passing true also kills child processes of the dotnet host.
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
