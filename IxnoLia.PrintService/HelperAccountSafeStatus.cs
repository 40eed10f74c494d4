/*
 * Defines the helper account's result and status records, plus a check that decides from a status
 * whether live events can be accepted.
 */
namespace IxnoLia.PrintService;

public sealed record HelperAccountResult(bool Ok, string Code, CachedLiveAuthorization? Authorization = null);

public sealed record HelperAccountSafeStatus(
    bool Paired,
    string State,
    string? AccountId,
    string? EntitlementState,
    DateTimeOffset? LastValidatedAt,
    DateTimeOffset? ValidUntil,
    bool ActiveProtectedShow,
    string? ActiveShowSessionId,
    bool BackendUnavailable,
    bool RefreshRequired,
    bool PendingUnpair,
    DateTimeOffset? NextValidationAttemptAt,
    FrozenTemplateSetSafeStatus? ActiveShowTemplateSet = null
);

public static class HelperAccountAuthorizationStates
{
    /// <summary>
    /// Gives true only for a non-null, paired status in one of the three listed states; null,
    /// unpaired or any other state gives false.
    /// </summary>
    public static bool CanAcceptLiveEvents(HelperAccountSafeStatus? status)
        => status is { Paired: true, State: "authorized" or "show_protected" or "authorized_offline" };
}
