using Dormerio.Oidc.Common;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


namespace Dormerio.Oidc.HttpHandler;

/// <summary>
/// The file implementation of authenticaton token repository. 
/// The user profile directory is used for saving authentication token. 
/// Windows Data Protection is used for encrypting authentication token on Windows platform.
/// </summary>
public sealed class AuthTokenRepository : IAuthTokenRepository
{
    private const string AuthTokenFileName = ".auth";
    private readonly string _filePath;
    private readonly byte[] _additionalEntropy;
    /// <summary>
    /// Evaluated once per process. Off Windows the token file is written as plain JSON.
    /// </summary>
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Creates a new instance of authentication token repository
    /// </summary>
    /// <param name="productName">The product name is used for registering suitable directory for keeping authentication token in user profile</param>
    /// <param name="productClient">The product client is used to distinguish between multi tenant token files</param>
    public AuthTokenRepository(string productName = "dormerio", string productClient = "")
    {
        // The product name serves both as the directory name and as the extra entropy, so a
        // different product name cannot decrypt the file.
        _additionalEntropy = Encoding.UTF8.GetBytes(productName);
        var dirName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), productName);
        if (!Directory.Exists(dirName))
        {
            Directory.CreateDirectory(dirName);
        }
        // Example: productClient "acme" gives the file name "acme.auth". The default empty client
        // gives ".auth".
        _filePath = Path.Combine(dirName, productClient + AuthTokenFileName);
    }

    /// <inheritdoc/>
    public Task<AuthToken> FetchAsync()
    {
        // A missing file, a failed decryption or bad JSON all yield a default token, which callers
        // treat as not logged in.
        if (!File.Exists(_filePath))
        {
            return Task.FromResult<AuthToken>(default);
        }
        try
        {
            var fileContent = File.ReadAllBytes(_filePath);
            var jsonContent = IsWindows
                ? ProtectedData.Unprotect(fileContent, _additionalEntropy, DataProtectionScope.CurrentUser)
                : fileContent;
            return Task.FromResult(JsonSerializer.Deserialize<AuthToken>(jsonContent));
        }
        catch
        {
            return Task.FromResult<AuthToken>(default);
        }
    }

    /// <inheritdoc/>
    public Task SaveAsync(AuthToken authToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(authToken);
        byte[] protectedBytes = IsWindows
            ? ProtectedData.Protect(bytes, _additionalEntropy, DataProtectionScope.CurrentUser)
            : bytes;
        File.WriteAllBytes(_filePath, protectedBytes);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task ResetAsync()
    {
        // Writes a serialized default token instead of deleting the file, so the file stays
        // present with null fields.
        return SaveAsync(default);
    }
}
