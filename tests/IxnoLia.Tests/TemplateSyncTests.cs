/*
 * Integration tests for template sync and printing, run against the backend stub over HTTP, with
 * the template cache, account state and job database kept in a temp directory per test instance.
 * Each test pairs through the stub and runs TemplateSyncCoordinator to fetch, validate and promote
 * templates into the cache. It then checks the result state, the compiled revision, the reported
 * status, or resolution and rendering through ShowTemplateRuntime. Publish posts an edited
 * definition to the stub to force a new revision, and Seed reads back the current definition raw
 * so edits can be made with plain string replacement.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxnoLia.PrintService;
using Xunit;

namespace IxnoLia.Tests;

public sealed class TemplateSyncTests : IDisposable
{
    /// <summary>
    /// 50.8 mm is 2 in and 25.4 mm is 1 in, so at 203 dpi the label is 406 by 203 pixels, the size
    /// the fallback render test asserts.
    /// </summary>
    private static readonly (decimal? Width, decimal? Height, int Dpi) Stock = (50.8m, 25.4m, 203);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets an empty cache, state file and
    /// job database.
    /// </summary>
    private readonly string dataDir = Path.Combine(Path.GetTempPath(), "ixnolia-templates-" + Guid.NewGuid().ToString("N"));
    private readonly IxnoLia.BackendStub.BackendStub stub = TestSupport.StartStub();
    private readonly HttpClient http;
    private readonly TemplateCacheStore cache;
    private readonly HelperAccountStateStore states;
    private readonly JobStore jobs;

    public TemplateSyncTests()
    {
        http = new HttpClient { BaseAddress = stub.BaseAddress };
        cache = new TemplateCacheStore(dataDir);
        states = new HelperAccountStateStore(Path.Combine(dataDir, "helper-account-state.json"));
        jobs = new JobStore(Path.Combine(dataDir, "print-service.db"));
    }

    public void Dispose()
    {
        stub.Dispose();
        http.Dispose();
        // Pooled SQLite connections can keep print-service.db open, and an open file would make
        // the recursive delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public async Task SyncPromotesACompiledRevisionThenAnswersNotModifiedAndKeepsTheLastGoodRoleWhenATemplateIsInvalid()
    {
        var sync = await Coordinator(paired: true);
        var seed = await Seed();
        var first = await sync.SyncAsync(default);
        Assert.Equal((true, "updated"), (first.Ok, first.State));
        // Three roles come back, and only the first has a synced template; the other two fall
        // back.
        Assert.Equal(new[] { false, true, true }, first.Current!.Roles.Select(role => role.Fallback));
        var compiled = await cache.LoadCompiledAsync(first.Current, "auction");
        Assert.Equal(new[] { "logo", "eventTypeNumber", "item", "winner", "price" },
            compiled!.Elements.Select(element => element is CompiledImageElement image ? image.Field : ((CompiledTextElement)element).Field));

        // Nothing was published since the first sync, so the second one promotes nothing.
        Assert.Equal("not_modified", (await sync.SyncAsync(default)).State);

        // An unsupported font makes the new auction revision invalid, so the role keeps its
        // previous content hash and its code gains the "retained_after:" prefix; the giveaway edit
        // drops an xMm coordinate and, with no earlier good version, falls back.
        await Publish("auction", seed.Replace("\"Arial\"", "\"Comic Sans MS\""));
        await Publish("followers_giveaway", seed.Replace("\"auction_sale\"", "\"follower_giveaway\"").Replace("\"xMm\":13,", ""));
        var degraded = await sync.SyncAsync(default);
        var roles = degraded.Current!.Roles;
        Assert.Equal("updated", degraded.State);
        Assert.Equal((true, "retained_after:unsupported_template_font", first.Current.Roles[0].ContentHash), (roles[0].Retained, roles[0].ValidationCode, roles[0].ContentHash));
        Assert.Equal((true, "template_geometry_invalid"), (roles[1].Fallback, roles[1].ValidationCode));
        // Status reports the failing role's raw code, without the retained prefix.
        var status = sync.Status();
        Assert.Equal(("auction", "unsupported_template_font", "unsupported_template_font", true),
            (status.FailedRole, status.ValidationCode, status.LastSyncErrorCode, status.PreviousCacheRetained));
    }

    [Fact]
    public async Task AuctionPrintsWithTheSyncedTemplateAndAGiveawayWithoutOnePrintsIxnoLiaBasic()
    {
        await (await Coordinator(paired: true)).SyncAsync(default);
        var runtime = Runtime();

        var auction = await runtime.ResolveAsync(Event("auction_sale"), new EventRoutingMetadata("show-a", "auction"), default);
        Assert.Equal((false, "Auction 2x1 with logo"), (auction.Fallback, auction.Name));
        using (var label = Bitmap(await runtime.RenderAsync(Event("auction_sale"), auction, default)))
        {
            // Dark counts pixels in a 79 by 79 region (6241 pixels), so more than 500 means ink
            // was drawn where the logo sits.
            Assert.True(Dark(label, 8, 8, 87, 87) > 500, "logo drawn");
            Assert.True(Dark(label, 104, 52, 390, 120) > 100, "item title drawn");
        }

        var giveaway = await runtime.ResolveAsync(Event("giveaway"), new EventRoutingMetadata("show-a", "followers_giveaway"), default);
        // No giveaway template was synced, so the system resolver's 2x1 basic template is used.
        Assert.Equal((true, "IxnoLia Basic", "followers_giveaway"), (giveaway.Fallback, giveaway.Name, giveaway.Role));
        var basic = await runtime.RenderAsync(Event("giveaway"), giveaway, default);
        Assert.Equal((406, 203), (basic.WidthPixels, basic.HeightPixels));
    }

    [Fact]
    public async Task AShowKeepsPrintingItsFrozenSetAfterANewerSyncUntilItEnds()
    {
        var sync = await Coordinator(paired: true);
        var seed = await Seed();
        await sync.SyncAsync(default);
        var runtime = Runtime();
        // The frozen set is stored on the show-1 authorization, which TemplateCachePins reads to
        // keep its revision from being pruned.
        var frozen = await runtime.FreezeAsync(default);
        var authorization = new CachedLiveAuthorization(stub.AccountId, "active", Guid.NewGuid().ToString(), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1));
        await states.SaveAsync(new HelperAccountState(authorization, new ProtectedShowAuthorization("show-1", "show", DateTimeOffset.UtcNow, authorization, TemplateSet: frozen)));

        await Publish("auction", seed.Replace("\"xMm\":13,", "\"xMm\":14,"));
        var newer = await sync.SyncAsync(default);
        Assert.Equal("updated", newer.State);

        // show-1 resolves through its frozen set, while show-2 has none and gets the newest
        // revision.
        var inShow = await runtime.ResolveAsync(Event("auction_sale"), new EventRoutingMetadata("show-1", "auction"), default);
        var outside = await runtime.ResolveAsync(Event("auction_sale"), new EventRoutingMetadata("show-2", "auction"), default);
        Assert.Equal(frozen.Roles["auction"].CacheRevision, inShow.CacheRevision);
        Assert.Equal(newer.Current!.RevisionPath, outside.CacheRevision);
        Assert.NotEqual(inShow.ContentHash, outside.ContentHash);
        Assert.True((await runtime.RenderAsync(Event("auction_sale"), inShow, default)).Bytes.Length > 0);

        // Saving state without a show authorization drops the pin, so the next sync after another
        // publish removes the frozen revision's directory.
        await states.SaveAsync(new HelperAccountState(authorization));
        await Publish("auction", seed.Replace("\"xMm\":13,", "\"xMm\":15,"));
        await sync.SyncAsync(default);
        Assert.False(Directory.Exists(Path.Combine(cache.RootPath, frozen.Roles["auction"].CacheRevision)));
    }

    [Fact]
    public async Task AFailedSyncKeepsThePreviousCacheAndReportsItsCode()
    {
        // An unpaired coordinator has no credential to send, so sync stops with a pairing code.
        Assert.Equal("account_pairing_required", (await (await Coordinator(paired: false)).SyncAsync(default)).Code);

        var sync = await Coordinator(paired: true);
        var good = await sync.SyncAsync(default);
        // A sync cancelled while it runs (the tray's request ends) is recorded as failed, not left syncing.
        using var cancel = new CancellationTokenSource();
        // The account-id callback cancels the token partway through SyncAsync, and no pin callback
        // is given.
        var cancelled = new TemplateSyncCoordinator(new LiveTemplateSyncClient(http), TestSupport.Credentials(dataDir), cache, new LiveTemplateContractValidator(),
            () => (Stock.Width, Stock.Height), null, _ => { cancel.Cancel(); return Task.FromResult<string?>(stub.AccountId); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.SyncAsync(cancel.Token));
        Assert.Equal(("failed", true), (cancelled.Status().TemplateSyncState, cancelled.Status().PreviousCacheRetained));
        // With the stub gone, the next sync cannot reach the backend and reports the offline code.
        stub.Dispose();
        var offline = await sync.SyncAsync(default);
        Assert.Equal((false, "failed", "template_sync_offline"), (offline.Ok, offline.State, offline.Code));
        // The current pointer still names the revision from the good sync.
        Assert.Equal(good.Current!.RevisionPath, (await cache.LoadCurrentAsync())!.RevisionPath);
        Assert.Equal(("failed", true), (sync.Status().TemplateSyncState, sync.Status().PreviousCacheRetained));
    }

    [Theory]
    [InlineData("content-hash", "template_content_hash_mismatch")]
    [InlineData("asset-size", "template_asset_manifest_mismatch")]
    [InlineData("gif", "unsupported_image_type")]
    [InlineData("logo-on-text", "unsupported_template_field")]
    public async Task TheValidatorRejectsATemplateWhoseContentOrAssetsDoNotMatch(string tamper, string code)
    {
        var token = await Pair();
        var selection = (await new LiveTemplateSyncClient(http).FetchAsync(token, null, default)).Response!.Templates[0];
        var definition = JsonNode.Parse(selection.Definition!.Value.GetRawText())!;
        // Replaces the first element's image data with a GIF data URI.
        if (tamper == "gif") definition["elements"]![0]!["imageData"] = "data:image/gif;base64,R0lGODlhAQABAAAAACw=";
        // Points the first element at the text field.
        if (tamper == "logo-on-text") definition["elements"]![0]!["field"] = "text";
        // content-hash swaps in a hash that differs from the content's, asset-size makes the first
        // asset's width disagree with its manifest, and the other cases reserialize the edited
        // definition.
        selection = tamper switch
        {
            "content-hash" => selection with { ContentHash = "sha256:" + new string('0', 64) },
            "asset-size" => selection with { Assets = new[] { selection.Assets[0] with { WidthPx = 47 } } },
            _ => selection with { Definition = JsonDocument.Parse(definition.ToJsonString()).RootElement },
        };
        Assert.Equal(code, new LiveTemplateContractValidator().Validate(selection, 50.8m, 25.4m).Code);
    }

    private async Task<TemplateSyncCoordinator> Coordinator(bool paired)
    {
        // Pairing writes the device credential the coordinator loads.
        if (paired) await Pair();
        // Pins combine account state and queued jobs, so revisions still in use survive pruning.
        return new TemplateSyncCoordinator(new LiveTemplateSyncClient(http), TestSupport.Credentials(dataDir), cache, new LiveTemplateContractValidator(),
            () => (Stock.Width, Stock.Height), token => TemplateCachePins.AllAsync(states, jobs, token), _ => Task.FromResult<string?>(stub.AccountId));
    }

    /// <summary>
    /// Shares the cache and state with the coordinator; the system resolver supplies the 2x1 basic
    /// template when a role has none.
    /// </summary>
    private ShowTemplateRuntime Runtime() => new(cache, states,
        new SystemTemplateResolver(new PrintGeometry(50.8m, 25.4m, 203, false), SystemTemplateResolver.TwoByOneId), new WindowsLabelRenderer(), () => Stock);

    private async Task<string> Pair()
    {
        // Initializes the job store before pairing, so the pin lookup can read the job database
        // during sync.
        await jobs.InitializeAsync();
        await TestSupport.Account(stub, dataDir).PairAsync();
        return (await TestSupport.Credentials(dataDir).LoadAsync(default))!;
    }

    /// <summary>
    /// The definition goes into the body unescaped and has to be valid JSON on its own; a
    /// non-success reply from the stub throws.
    /// </summary>
    private async Task Publish(string role, string definition) =>
        (await http.PostAsync($"stub/accounts/{stub.AccountId}/live-templates/{role}",
            new StringContent($"{{\"name\":\"{role} v2\",\"definition\":{definition}}}", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    private async Task<string> Seed()
    {
        var token = await TestSupport.Credentials(dataDir).LoadAsync(default);
        // Returns the first template's raw JSON text, so edits such as "\"xMm\":13," depend on its
        // exact serialized form.
        return (await new LiveTemplateSyncClient(http).FetchAsync(token!, null, default)).Response!.Templates[0].Definition!.Value.GetRawText();
    }

    /// <summary>
    /// Each call gets a fresh event id; only the event type changes between tests.
    /// </summary>
    private static CanonicalEvent Event(string type) =>
        new("evt-" + Guid.NewGuid().ToString("N"), "whatnot", type, "show", 42, "Vintage Pokémon Booster Box", "buyer_one", 125.5m, "USD", 1, "2026-01-02T03:04:05Z");

    private static Bitmap Bitmap(RenderArtifact artifact) => new(new MemoryStream(artifact.Bytes));

    /// <summary>
    /// Counts pixels with brightness below 0.5 in the half-open rectangle from left to right and
    /// from top to bottom.
    /// </summary>
    private static int Dark(Bitmap bitmap, int left, int top, int right, int bottom)
    {
        var count = 0;
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
                if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f) count++;
        return count;
    }
}
