/*
 * One entry of the recent-jobs list returned by the helper's recent_jobs query.
 */
namespace IxnoLia.PrintService;

public sealed record HelperTrayRecentJob(
    string JobId,
    string EventId,
    long? EventNumber,
    string? BuyerUsername,
    string? ItemTitle,
    string State,
    string ReceivedAt,
    string? LastError,
    string Purpose);
