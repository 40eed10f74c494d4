/*
 * Finds, downloads, verifies and launches Helper updates, and keeps their progress in a small JSON
 * state file. HelperUpdateCoordinator.RunAsync loops: it retries a pending install first, then
 * runs CheckAsync when a check is due. CheckAsync loads the stored credential and fetches a signed
 * manifest through HelperUpdateHttpSource. It verifies the Ed25519 signature over the exact
 * manifest bytes before parsing them, compares versions, and downloads to a .partial file before
 * checking the SHA-256 and Authenticode publisher. InstallAsync launches a ready installer, or
 * marks the install pending while a protected show is active. A semaphore serializes checks and
 * installs, and every state change goes through Save.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace IxnoLia.PrintService;

/// <summary>
/// The part of the state exposed to status readers. The installer path and hash stay internal.
/// </summary>
public sealed record HelperUpdateSafeStatus(string VerificationState, string? AvailableVersion, string? LastUpdateErrorCode);

/// <summary>
/// Code is the stable error code and is also used as the exception message.
/// </summary>
public sealed class HelperUpdateException(string code, Exception? inner = null) : Exception(code, inner)
{
    public string Code { get; } = code;
}

/// <summary>The manifest bytes exactly as signed, and their Ed25519 signature.</summary>
public sealed record SignedHelperUpdateManifest(byte[] Manifest, byte[] Signature);

public sealed record HelperUpdateManifest(
    string Version,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    string Sha256)
{
    /// <summary>
    /// Rejects malformed JSON and any manifest whose version isn't exactly three dot-separated
    /// numbers, whose hash isn't 64 lowercase hex characters, or whose URL isn't absolute http or
    /// https. Every such case throws update_manifest_invalid. For example, "1.4.0" passes, but
    /// "1.4" and "1.4.0-beta" fail.
    /// </summary>
    public static HelperUpdateManifest Parse(byte[] manifest)
    {
        HelperUpdateManifest? value;
        // A JSON error is folded into the null path, so every bad manifest raises the same code.
        try { value = JsonSerializer.Deserialize<HelperUpdateManifest>(manifest, JsonDefaults.Options); }
        catch (JsonException) { value = null; }
        if (value?.Version is null || value.Sha256 is null
            || !Regex.IsMatch(value.Version, "^[0-9]+\\.[0-9]+\\.[0-9]+$", RegexOptions.CultureInvariant)
            || !Regex.IsMatch(value.Sha256, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant)
            || !Uri.TryCreate(value.DownloadUrl, UriKind.Absolute, out var url)
            || url.Scheme is not ("https" or "http"))
            throw new HelperUpdateException("update_manifest_invalid");
        return value;
    }
}

public sealed class HelperUpdateHttpSource(HttpClient api, HttpClient download)
{
    /// <summary>
    /// Sends the credential as a bearer token. A 401 maps to helper_credential_invalid, a 403 to
    /// entitlement_denied, and any other non-success status to update_manifest_unavailable.
    /// </summary>
    public async Task<SignedHelperUpdateManifest> FetchManifestAsync(string credential, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "ixnolia/helper/v1/helper-update/manifest");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            using var response = await api.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HelperUpdateException(response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => "helper_credential_invalid",
                    System.Net.HttpStatusCode.Forbidden => "entitlement_denied",
                    _ => "update_manifest_unavailable"
                });
            var wire = await response.Content.ReadFromJsonAsync<ManifestWire>(JsonDefaults.Options, cancellationToken)
                .ConfigureAwait(false);
            // Manifest and signature arrive base64-encoded and are decoded to raw bytes, so the
            // signature is checked over exactly the signed bytes. A null body or bad base64 lands
            // in the first catch as update_manifest_invalid.
            return new(Convert.FromBase64String(wire!.Manifest), Convert.FromBase64String(wire.Signature));
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentNullException or NullReferenceException)
        {
            throw new HelperUpdateException("update_manifest_invalid", error);
        }
        catch (Exception error) when ((error is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            // Network errors and timeouts become update_manifest_unavailable. When the caller's
            // token was cancelled, the original exception passes through unchanged.
            throw new HelperUpdateException("update_manifest_unavailable", error);
        }
    }

    /// <summary>
    /// Streams the body to the destination in 81920-byte chunks without holding it all in memory.
    /// The caller passes a .partial path and renames it only after the copy finishes.
    /// </summary>
    public async Task DownloadAsync(Uri url, string destination, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await download.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new HelperUpdateException("update_download_failed");
            using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var output = File.Create(destination);
            await input.CopyToAsync(output, 81920, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when ((error is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            throw new HelperUpdateException("update_download_failed", error);
        }
    }

    private sealed record ManifestWire(string Manifest, string Signature);
}

public sealed class Ed25519ManifestSignatureVerifier
{
    // A placeholder, made for this tree, for the release public key that the product ships with; its private half is not in this tree.
    // Updates signed with any other key, the backend stand-in's included, are refused. Tests give the verifier their own key.
    private const string TrustedPublicKey = "2146376c1f5ac1fb4c0d87a24ac11f8f890d1e30b2869fe1a4737a82bf889f5d";
    private readonly Ed25519PublicKeyParameters publicKey;

    /// <summary>
    /// The parameterless constructor verifies against the embedded release key. The byte-array
    /// overload takes any raw Ed25519 public key.
    /// </summary>
    public Ed25519ManifestSignatureVerifier() : this(Convert.FromHexString(TrustedPublicKey)) { }

    public Ed25519ManifestSignatureVerifier(byte[] publicKey) => this.publicKey = new Ed25519PublicKeyParameters(publicKey);

    /// <summary>
    /// A new signer is created on each call, so calls share no signer state.
    /// </summary>
    public bool Verify(byte[] manifest, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, publicKey);
        verifier.BlockUpdate(manifest, 0, manifest.Length);
        return verifier.VerifySignature(signature);
    }
}

public sealed class HelperUpdateLauncher
{
    /// <summary>
    /// Starts the installer directly rather than through the shell, and disposes the Process handle
    /// without waiting. A start failure can surface as Win32Exception or InvalidOperationException,
    /// which InstallAsync catches.
    /// </summary>
    public void Launch(string installerPath)
        => Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = false })?.Dispose();
}

/// <summary>
/// The coordinator writes VerificationState as checking, current, downloading, ready, installing or
/// failed, and Load uses unknown for a missing or unparseable file.
/// </summary>
public sealed record HelperUpdateState(
    string VerificationState,
    string? AvailableVersion = null,
    string? LastUpdateErrorCode = null,
    string? InstallerPath = null,
    string? InstallerSha256 = null,
    bool InstallPending = false,
    DateTimeOffset? LastCheckedAt = null);

public sealed class HelperUpdateStateStore(string path)
{
    public HelperUpdateState Load()
    {
        // A missing file, a JSON error or a null result all start from "unknown".
        if (!File.Exists(path)) return new("unknown");
        try { return JsonSerializer.Deserialize<HelperUpdateState>(File.ReadAllText(path), JsonDefaults.Options) ?? new("unknown"); }
        catch (JsonException) { return new("unknown"); }
    }

    public void Save(HelperUpdateState state)
    {
        // The parent directory is created first, because the file write needs it to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        NativeBridgeConfigurationStore.WriteAtomically(path, JsonSerializer.Serialize(state, JsonDefaults.Options));
    }
}

public sealed class HelperUpdateCoordinator(
    HelperUpdateHttpSource source,
    Ed25519ManifestSignatureVerifier signatures,
    IAuthenticodeVerifier authenticode,
    HelperUpdateLauncher launcher,
    IHelperCredentialStore credentials,
    HelperUpdateStateStore states,
    string updatesDirectory,
    string currentVersion,
    Func<CancellationToken, Task<bool>> activeProtectedShow,
    Action<string, string?, Exception?> diagnostic,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    /// <summary>
    /// CheckInterval follows a successful check and RetryDelay a failed one. DeferredInstallPoll
    /// caps the sleep while an install waits for a protected show to end.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan DeferredInstallPoll = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Serializes CheckAsync and InstallAsync, so an install can't run in the middle of a check or
    /// download, and the two never save state at the same time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Lets the caller replace the sleep between loop passes.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> wait = delay ?? Task.Delay;
    /// <summary>
    /// Loaded once here. From then on, memory holds the current state and Save writes each change
    /// to the file.
    /// </summary>
    private HelperUpdateState state = states.Load();

    public HelperUpdateSafeStatus Status()
    {
        // Pairs with Volatile.Write in Save, so readers on other threads see a whole, recent
        // record.
        var current = Volatile.Read(ref state);
        return new(current.VerificationState, current.AvailableVersion, current.LastUpdateErrorCode);
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // MinValue makes the first pass check at once.
        var nextCheck = DateTimeOffset.MinValue;
        while (!cancellationToken.IsCancellationRequested)
        {
            // A pending install is retried on every pass before the check. It keeps returning
            // update_deferred while the show lasts.
            if (state.InstallPending) await InstallAsync(cancellationToken);
            if (DateTimeOffset.UtcNow >= nextCheck)
                nextCheck = DateTimeOffset.UtcNow + (await CheckAsync(cancellationToken) ? CheckInterval : RetryDelay);
            var untilCheck = nextCheck - DateTimeOffset.UtcNow;
            // With an install pending and five hours to the next check, the loop sleeps one minute
            // instead. Otherwise it sleeps until the check is due. With the default Task.Delay,
            // cancelling the token throws out of the wait and ends RunAsync.
            await wait(state.InstallPending && untilCheck > DeferredInstallPoll ? DeferredInstallPoll : untilCheck, cancellationToken);
        }
    }

    public async Task<HelperAccountResult> InstallAsync(CancellationToken cancellationToken)
    {
        // A cancelled wait throws before the gate is held, so the finally never releases a gate
        // that wasn't taken.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The pending flag is saved only once. The deferral is reported as ok with
            // update_deferred rather than as a failure.
            if (await activeProtectedShow(cancellationToken))
            {
                if (!state.InstallPending) Save(state with { InstallPending = true });
                return new(true, "update_deferred");
            }
            // Without a verified installer, any stale pending flag is cleared so RunAsync stops
            // retrying.
            if (state.VerificationState != "ready" || state.InstallerPath is null)
            {
                if (state.InstallPending) Save(state with { InstallPending = false });
                return new(false, "update_not_ready");
            }
            try
            {
                // Hash and signature are checked again just before launch, because the file on
                // disk may have changed since the check.
                VerifyInstaller(state.InstallerPath, state.InstallerSha256!);
                launcher.Launch(state.InstallerPath);
            }
            catch (Exception error) when (error is HelperUpdateException or IOException or UnauthorizedAccessException
                or Win32Exception or InvalidOperationException)
            {
                // A HelperUpdateException keeps its own code, and any other caught error is
                // recorded as update_launch_failed. Fail clears the installer fields and the
                // pending flag, so nothing is relaunched until a later check makes an installer
                // ready again.
                return new(false, Fail(error, state.AvailableVersion, error is HelperUpdateException ? null : "update_launch_failed"));
            }
            // The state becomes installing only after Launch returned without throwing.
            Save(state with { VerificationState = "installing", InstallPending = false });
            diagnostic("HELPER_UPDATE_INSTALLING", state.AvailableVersion, null);
            return new(true, "update_started");
        }
        finally { gate.Release(); }
    }

    private async Task<bool> CheckAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        HelperUpdateManifest? manifest = null;
        // Snapshot of a ready state, taken before this check overwrites state, so the catch can
        // put it back.
        var ready = state.VerificationState == "ready" ? state : null;
        try
        {
            var token = await credentials.LoadAsync(cancellationToken);
            // With no stored credential, the check is skipped but counts as success, so the next
            // attempt waits the full interval.
            if (string.IsNullOrWhiteSpace(token)) return true;
            Save(state with { VerificationState = "checking", LastCheckedAt = DateTimeOffset.UtcNow });
            var signed = await source.FetchManifestAsync(token, cancellationToken);
            // The signature is verified over the raw bytes before Parse, so unsigned content never
            // reaches the manifest parser.
            if (!signatures.Verify(signed.Manifest, signed.Signature))
                throw new HelperUpdateException("update_signature_invalid");
            manifest = HelperUpdateManifest.Parse(signed.Manifest);
            // The running version drops everything from the first hyphen. For example, "2.3.1-dev"
            // compares as 2.3.1, so a 2.3.1 manifest counts as current. An unparseable running
            // version is also treated as current.
            if (!Version.TryParse(currentVersion.Split('-')[0], out var running) || Version.Parse(manifest.Version) <= running)
            {
                // A fresh state clears any earlier installer, error and pending flag, and keeps
                // only the check time saved above.
                Save(new HelperUpdateState("current", LastCheckedAt: state.LastCheckedAt));
                return true;
            }
            var installer = Path.Combine(updatesDirectory, HelperPackageMetadata.InstallerFileName(manifest.Version));
            // An installer already present with the expected hash is reused. Otherwise it is
            // downloaded under a .partial name and moved to its final name only after a complete
            // download.
            if (!File.Exists(installer) || HelperPackageMetadata.Sha256(installer) != manifest.Sha256)
            {
                Save(state with { VerificationState = "downloading", AvailableVersion = manifest.Version, LastUpdateErrorCode = null });
                Directory.CreateDirectory(updatesDirectory);
                await source.DownloadAsync(new Uri(manifest.DownloadUrl), installer + ".partial", cancellationToken);
                File.Move(installer + ".partial", installer, overwrite: true);
            }
            // Runs for reused and newly downloaded files alike. A mismatch deletes the file and
            // throws into the catch below.
            VerifyInstaller(installer, manifest.Sha256);
            Save(state with
            {
                VerificationState = "ready", AvailableVersion = manifest.Version, LastUpdateErrorCode = null,
                InstallerPath = installer, InstallerSha256 = manifest.Sha256
            });
            return true;
        }
        catch (Exception error) when (error is HelperUpdateException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            // A failed check leaves a verified installer that is still there ready, and its deferred install pending.
            if (ready is not null && File.Exists(ready.InstallerPath)) Save(ready);
            else Fail(error, manifest?.Version, error is HelperUpdateException ? null : "update_storage_unavailable");
            // IO, access and crypto errors are recorded as update_storage_unavailable. A false
            // return makes RunAsync retry after RetryDelay. Cancellation isn't caught and
            // propagates once the gate is released.
            return false;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Checks the hash first, then that Authenticode is valid and the publisher matches exactly,
    /// case-sensitively. Either failure deletes the file so it can't be launched later, and throws
    /// its own code.
    /// </summary>
    private void VerifyInstaller(string installer, string sha256)
    {
        if (HelperPackageMetadata.Sha256(installer) != sha256)
        {
            File.Delete(installer);
            throw new HelperUpdateException("update_hash_mismatch");
        }
        var verification = authenticode.Verify(installer);
        if (!verification.Valid
            || !string.Equals(verification.Publisher, OwnedHelperRuntimeInspector.ExpectedPublisher, StringComparison.Ordinal))
        {
            File.Delete(installer);
            throw new HelperUpdateException("update_authenticode_invalid");
        }
    }

    /// <summary>
    /// A non-null code overrides the exception's own code. A null code requires a
    /// HelperUpdateException. The diagnostic is logged only when the code changes, so two checks
    /// that both fail with update_manifest_unavailable log one event.
    /// </summary>
    private string Fail(Exception error, string? version, string? code)
    {
        code ??= ((HelperUpdateException)error).Code;
        if (state.LastUpdateErrorCode != code) diagnostic("HELPER_UPDATE_FAILED", code, error);
        Save(state with
        {
            VerificationState = "failed", AvailableVersion = version, LastUpdateErrorCode = code,
            InstallerPath = null, InstallerSha256 = null, InstallPending = false
        });
        return code;
    }

    /// <summary>
    /// Memory is updated before the file, so if the file write throws, the in-memory state has
    /// already moved on.
    /// </summary>
    private void Save(HelperUpdateState next)
    {
        Volatile.Write(ref state, next);
        states.Save(next);
    }
}
