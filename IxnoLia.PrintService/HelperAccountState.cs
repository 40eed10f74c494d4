/*
 * Keeps two files on disk: WindowsUserCredentialStore holds the device credential encrypted with
 * DPAPI for the current Windows user, and HelperAccountStateStore holds the account state as JSON.
 * Both save by writing a ".tmp" sibling and moving it over the target, so the target is replaced
 * in one move rather than written in place. A missing file loads as null for the credential and as
 * an empty default state for the account.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxnoLia.PrintService;

public sealed class WindowsUserCredentialStore(string path) : IHelperCredentialStore
{
    // Stable non-secret application scope for DPAPI CurrentUser.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IxnoLia.Helper.DeviceCredential.v1");

    /// <summary>
    /// This only checks that the file exists, not that it can be decrypted.
    /// </summary>
    public bool Exists => File.Exists(path);

    public async Task SaveAsync(string credential, CancellationToken cancellationToken)
    {
        // A blank credential is rejected before any encryption or file I/O.
        if (string.IsNullOrWhiteSpace(credential))
        {
            throw new ArgumentException("credential_required", nameof(credential));
        }
        var clear = Encoding.UTF8.GetBytes(credential);
        byte[]? protectedBytes = null;
        try
        {
            // With CurrentUser scope, only the same Windows user can unprotect the bytes, and
            // LoadAsync must pass the same Entropy.
            protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Both buffers are zeroed even when protecting or writing fails; the credential string
            // itself is not cleared.
            CryptographicOperations.ZeroMemory(clear);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public async Task<string?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        byte[]? clear = null;
        try
        {
            // A different user or different entropy makes Unprotect throw, and the finally block
            // still zeroes both buffers.
            clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (clear is not null) CryptographicOperations.ZeroMemory(clear);
        }
    }

    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        // Deleting a missing file does nothing.
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}

public sealed class HelperAccountStateStore(string path)
{
    public async Task<HelperAccountState> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            // With no file, the state has null values, an empty show list and a false flag.
            return new HelperAccountState(null, null, Array.Empty<ProtectedShowAuthorization>(), false, null, null, null);
        }
        using var stream = File.OpenRead(path);
        var state = await JsonSerializer.DeserializeAsync<HelperAccountState>(stream, JsonDefaults.Options, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("helper_account_state_invalid");
        // A missing or null RecentShows becomes an empty array, so callers can enumerate it
        // without a null check.
        return state with { RecentShows = state.RecentShows ?? Array.Empty<ProtectedShowAuthorization>() };
    }

    public async Task SaveAsync(HelperAccountState state, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(
            temporary,
            JsonSerializer.Serialize(state, JsonDefaults.Options),
            cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }
}
