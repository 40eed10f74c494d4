namespace IxnoLia.PrintService;

/// <summary>
/// Offline is what status calls report when the Helper cannot be reached. RequestStop refuses to
/// stop on it.
/// </summary>
public enum HelperTrayState
{
    Offline,
    Ready,
    NeedsAttention,
    SetupRequired
}

/// <summary>Sign-in and sign-out as the tray and control window start them.</summary>
public interface IHelperTrayAccountPairer
{
    Task<HelperAccountResult> PairAsync(CancellationToken cancellationToken = default);
    Task<HelperAccountResult> UnpairAsync(CancellationToken cancellationToken = default);
}

/// <summary>The tray's pairer: the resident account coordinator itself.</summary>
public sealed class ExistingHelperAccountPairer(HelperAccountCoordinator coordinator) : IHelperTrayAccountPairer
{
    /// <summary>
    /// Both calls pass straight to the coordinator, cancellation included.
    /// </summary>
    public Task<HelperAccountResult> PairAsync(CancellationToken cancellationToken = default) => coordinator.PairAsync(cancellationToken);
    public Task<HelperAccountResult> UnpairAsync(CancellationToken cancellationToken = default) => coordinator.UnpairAsync(cancellationToken);
}
