using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxnoLia.PrintService;

/// <summary>Pairing handshake result for the helper setup flow.</summary>
public sealed record PairingStartResult(
    string PairingId,
    string PairingCode,
    string VerificationUri,
    string ExpiresAt,
    int PollIntervalSeconds,
    string PollToken);

/// <summary>One pairing poll step.</summary>
public sealed record PairingPollResult(
    string Status,
    string? DeviceToken,
    string? DeviceId,
    string? AccountId);

/// <summary>Last known cloud validation result for the active authorization.</summary>
public sealed record CachedLiveAuthorization(
    string AccountId,
    string EntitlementState,
    string AuthorizationId,
    DateTimeOffset ValidatedAt,
    DateTimeOffset ValidUntil,
    int RecommendedRefreshSeconds = 0);

/// <summary>
/// One show remains authorized only until the granted authorization boundary.
/// Authority is pinned to the account that created the session.
/// </summary>
public sealed record ProtectedShowAuthorization(
    string ShowSessionId,
    string ShowId,
    DateTimeOffset StartedAt,
    CachedLiveAuthorization Authorization,
    DateTimeOffset? EndedAt = null,
    FrozenTemplateSet? TemplateSet = null);

/// <summary>Account, current show, local recovery history, and availability diagnostics.</summary>
public sealed record HelperAccountState(
    CachedLiveAuthorization? Authorization = null,
    ProtectedShowAuthorization? ActiveShow = null,
    IReadOnlyList<ProtectedShowAuthorization>? RecentShows = null,
    bool PendingUnpair = false,
    string? LastError = null,
    string? LastEntitlementState = null,
    DateTimeOffset? NextValidationAttemptAt = null);
