namespace IxnoLia.PrintService;

/// <summary>The IxnoLia backend the Helper pairs with and the entitlement states that allow live printing.</summary>
public static class HelperAccountContract
{
    /// <summary>Production by default; IXNOLIA_HELPER_API points a run at another backend.</summary>
    public static Uri ProductionApi { get; } = new(WithSlash(
        Environment.GetEnvironmentVariable("IXNOLIA_HELPER_API") is { Length: > 0 } configured
            ? configured
            : "https://api.labels.example/"));

    public static IReadOnlyCollection<string> AllowedStates { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "active", "trialing", "grace_period" };

    private static string WithSlash(string value) => value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
}

/// <summary>The Helper build that asks for a live authorization.</summary>
public sealed record HelperClientIdentity(int Major, int Minor, int Patch, int Build, string Runtime);

public interface IHelperAccountApi
{
    Task<PairingStartResult> StartPairingAsync(string machineFingerprint, CancellationToken cancellationToken);
    Task<PairingPollResult> PollPairingAsync(string pairingId, string pollToken, CancellationToken cancellationToken);
    Task<CachedLiveAuthorization> ValidateAsync(string credential, HelperClientIdentity client, CancellationToken cancellationToken);
    Task RevokeAsync(string credential, CancellationToken cancellationToken);
}

public interface IHelperCredentialStore
{
    bool Exists { get; }
    Task SaveAsync(string credential, CancellationToken cancellationToken);
    Task<string?> LoadAsync(CancellationToken cancellationToken);
    Task DeleteAsync(CancellationToken cancellationToken);
}

public interface IHelperUrlLauncher
{
    void Open(string uri);
}
