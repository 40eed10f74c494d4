// STAND-IN (part of the backend stand-in): device-code pairing, live authorization and device revoke.
// Visiting a pairing's verification URL is the user approving it in the browser (?decision=deny denies).
// All approved pairings join one demo account per stub run. That account is unpaid: live authorization answers
// 403 entitlement_denied until a test's own in-process call sets Entitled (no start option, variable or endpoint does).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxnoLia.BackendStub;

public sealed partial class BackendStub
{
    private readonly Dictionary<string, StubPairing> pairings = new(StringComparer.Ordinal);

    public string AccountId { get; } = "acct_" + Token(6);

    /// <summary>Whether the account's plan allows live printing; false (unpaid) unless a test sets it.</summary>
    public bool Entitled { get; set; }

    /// <summary>How long a pairing code can be approved (settable for the expiry case).</summary>
    public TimeSpan PairingLifetime { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How long a live authorization is valid; the Helper refreshes it an hour before it ends.</summary>
    public TimeSpan AuthorizationLifetime { get; set; } = TimeSpan.FromHours(24);

    partial void MapAccount()
    {
        Map("POST", "/ixnolia/helper/v1/pairing/start", StartPairingAsync);
        Map("POST", "/ixnolia/helper/v1/pairing/([^/]+)/poll", PollPairingAsync);
        Map("GET", "/pair", DecidePairingAsync);
        Map("POST", "/ixnolia/helper/v1/live-authorization", AuthorizeAsync);
        Map("DELETE", "/ixnolia/helper/v1/device", RevokeAsync);
    }

    private Task StartPairingAsync(HttpListenerContext context, Match match)
    {
        var pairing = new StubPairing(
            "pair_" + Token(8),
            $"{Token(2).ToUpperInvariant()}-{Token(2).ToUpperInvariant()}",
            Token(24),
            DateTimeOffset.UtcNow + PairingLifetime);
        lock (gate) pairings[pairing.Id] = pairing;
        Write(context, 200, new
        {
            pairing_id = pairing.Id,
            user_code = pairing.UserCode,
            verification_url = $"{BaseAddress}pair?code={pairing.UserCode}",
            expires_at = pairing.ExpiresAt.ToString("O"),
            poll_token = pairing.PollToken,
        });
        return Task.CompletedTask;
    }

    private Task PollPairingAsync(HttpListenerContext context, Match match)
    {
        var pollToken = (string?)ReadJson(context)?["poll_token"];
        StubPairing? pairing;
        lock (gate) pairings.TryGetValue(Uri.UnescapeDataString(match.Groups[1].Value), out pairing);
        if (pairing is null) Write(context, 404, new { code = "pairing_not_found" });
        else if (pollToken != pairing.PollToken) Write(context, 403, new { code = "poll_token_invalid" });
        else if (pairing.Device is { } device)
            Write(context, 200, new { status = "approved", device_token = device.Token, device_id = device.DeviceId, account_id = device.AccountId });
        else if (pairing.Denied) Write(context, 200, new { status = "denied" });
        // Not decided yet: the Helper judges expiry from expires_at; an expired code can no longer be approved.
        else Write(context, 409, new { status = "pending" });
        return Task.CompletedTask;
    }

    private Task DecidePairingAsync(HttpListenerContext context, Match match)
    {
        var code = context.Request.QueryString["code"];
        var deny = context.Request.QueryString["decision"] == "deny";
        string outcome;
        lock (gate)
        {
            var pairing = pairings.Values.FirstOrDefault(candidate => candidate.UserCode == code);
            if (pairing is null) outcome = "unknown code";
            else if (pairing.Device is not null || pairing.Denied) outcome = "already decided";
            else if (pairing.ExpiresAt <= DateTimeOffset.UtcNow) outcome = "code expired";
            else if (deny) { pairing.Denied = true; outcome = "denied"; }
            else
            {
                pairing.Device = new StubDevice { DeviceId = "dev_" + Token(6), AccountId = AccountId, Token = Token(32) };
                devices[pairing.Device.Token] = pairing.Device;
                outcome = "approved";
            }
        }
        Write(context, 200, Encoding.UTF8.GetBytes($"<html><body>IxnoLia Helper sign-in: {outcome}</body></html>\n"), "text/html");
        return Task.CompletedTask;
    }

    private Task AuthorizeAsync(HttpListenerContext context, Match match)
    {
        if (Authenticate(context) is not { } device) return Task.CompletedTask;
        if (!Entitled)
        {
            Write(context, 403, new { code = "entitlement_denied", entitlementState = "inactive" });
            return Task.CompletedTask;
        }
        var now = DateTimeOffset.UtcNow;
        Write(context, 200, new
        {
            accountId = device.AccountId,
            entitlementState = "active",
            authorizationId = Guid.NewGuid().ToString(),
            validatedAt = now,
            validUntil = now + AuthorizationLifetime,
            recommendedRefreshSeconds = 3600,
        });
        return Task.CompletedTask;
    }

    private Task RevokeAsync(HttpListenerContext context, Match match)
    {
        if (Authenticate(context) is not { } device) return Task.CompletedTask;
        lock (gate) device.Revoked = true;
        Write(context, 204, null);
        return Task.CompletedTask;
    }

    private static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private sealed class StubPairing(string id, string userCode, string pollToken, DateTimeOffset expiresAt)
    {
        public string Id { get; } = id;
        public string UserCode { get; } = userCode;
        public string PollToken { get; } = pollToken;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public StubDevice? Device { get; set; }
        public bool Denied { get; set; }
    }
}
