/*
 * Keeps a disk cache of three role templates under the data directory's template-cache/v1 folder.
 * A sync response is first built role by role in a private staging directory, then moved into
 * revisions/<selection hash>, and only then is current.json replaced to point at it. PromoteAsync
 * validates and compiles each role; when a role fails, it carries the prior revision's copy
 * forward or writes a fallback entry. LoadCurrentAsync, LoadCompiledAsync and
 * LoadPinnedCompiledAsync read the cache back, rebuilding a compiled plan from its definition when
 * the stored plan is stale or unreadable. Plans and current.json are written to flushed temporary
 * files and then renamed into place.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>Atomically promoted, complete, hash-addressed local template candidates.</summary>
public sealed class TemplateCacheStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; every read and write here uses
    /// these options, so current.json, manifests and compiled plans share one naming scheme.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// For example, data directory D gives D/template-cache/v1, and the revisions, staging and
    /// current.json paths all sit beneath it.
    /// </summary>
    public TemplateCacheStore(string dataDirectory) => RootPath = System.IO.Path.Combine(dataDirectory, "template-cache", "v1");

    public string RootPath { get; }
    /// <summary>
    /// Pointer to the active revision; in this class only PromoteAsync writes it.
    /// </summary>
    public string CurrentPath => System.IO.Path.Combine(RootPath, "current.json");

    /// <summary>
    /// Returns null when nothing has been promoted yet; an existing pointer that fails any shape
    /// check throws InvalidDataException instead of being returned partly valid.
    /// </summary>
    public async System.Threading.Tasks.Task<TemplateCacheCurrent?> LoadCurrentAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (!System.IO.File.Exists(CurrentPath))
        {
            return null;
        }
        using var stream = System.IO.File.OpenRead(CurrentPath);
        // A JSON null deserializes to null, which fails the pattern below and so throws rather
        // than returning null.
        var current = await JsonSerializer.DeserializeAsync<TemplateCacheCurrent>(stream, Json, cancellationToken);
        // Requires schema version 1 and exactly three roles in contract order. The selection
        // version must be "sha256:" plus 64 lowercase hex digits. The revision path must be
        // relative and contain no "..", which keeps the pointer under RootPath.
        return current is { SchemaVersion: 1, Roles.Count: 3 } &&
            current.Roles.Select(item => item.Role).SequenceEqual(LiveTemplateContract.Roles) &&
            System.Text.RegularExpressions.Regex.IsMatch(current.SelectionVersion, "^sha256:[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) &&
            !System.IO.Path.IsPathRooted(current.RevisionPath) && !current.RevisionPath.Contains("..", StringComparison.Ordinal)
                ? current
                : throw new InvalidDataException("template_cache_current_invalid");
    }

    /// <summary>
    /// A null pointer, a rejected path or a missing manifest all give null; PromoteAsync takes null
    /// to mean there is no earlier revision to retain roles from.
    /// </summary>
    public async System.Threading.Tasks.Task<TemplateCacheManifest?> LoadManifestAsync(TemplateCacheCurrent? current, System.Threading.CancellationToken cancellationToken = default)
    {
        if (current is null || System.IO.Path.IsPathRooted(current.RevisionPath) || current.RevisionPath.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }
        var path = System.IO.Path.Combine(RootPath, current.RevisionPath, "manifest.json");
        if (!System.IO.File.Exists(path))
        {
            return null;
        }
        using var stream = System.IO.File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<TemplateCacheManifest>(stream, Json, cancellationToken);
    }

    /// <summary>
    /// Fallback entries have no definition path, so asking for one throws; other paths go through
    /// the containment check in RevisionFilePath.
    /// </summary>
    public string DefinitionPath(TemplateCacheCurrent current, TemplateRoleCacheEntry role) =>
        RevisionFilePath(current, role.DefinitionPath ?? throw new InvalidDataException("template_definition_missing"));

    /// <summary>
    /// Returns null for a fallback role. For other roles it returns the stored compiled plan if it
    /// still matches the definition. Otherwise it recompiles from definition.json and replaces the
    /// stored plan.
    /// </summary>
    public async System.Threading.Tasks.Task<CompiledTemplate?> LoadCompiledAsync(
        TemplateCacheCurrent current,
        string roleName,
        SchemaV8TemplateCompiler? compiler = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // SingleOrDefault also throws InvalidOperationException if two entries share the role
        // name.
        var role = current.Roles.SingleOrDefault(item => item.Role == roleName) ?? throw new InvalidDataException("template_role_missing");
        if (role.Fallback)
        {
            return null;
        }
        // A selected or retained role needs all three values, because the cached-plan check and
        // the compiler both use them.
        if (role.DefinitionPath is null || role.ContentHash is null || role.TemplateId is null)
        {
            throw new InvalidDataException("template_cache_role_invalid");
        }
        // Callers may pass a compiler to share one instance; otherwise a new one is created for
        // this call.
        compiler ??= new SchemaV8TemplateCompiler();
        var definitionPath = DefinitionPath(current, role);
        var definitionBytes = await System.IO.File.ReadAllBytesAsync(definitionPath, cancellationToken);
        // Clone gives an element that stays usable independently of the JsonDocument disposed at
        // the end of the method.
        using var document = JsonDocument.Parse(definitionBytes);
        var definition = document.RootElement.Clone();
        // Image assets live in an "assets" folder next to definition.json, which
        // LoadValidatedAssets relies on.
        var roleRoot = System.IO.Path.GetDirectoryName(definitionPath)!;
        // An entry without CompiledPlanPath resolves to <role>/compiled-plan.json, the same layout
        // PromoteAsync writes.
        var compiledPath = RevisionFilePath(current, role.CompiledPlanPath ?? System.IO.Path.Combine(role.Role, "compiled-plan.json"));
        if (System.IO.File.Exists(compiledPath))
        {
            // Compiled plans are a durable projection of the frozen definition
            // and its exact ContentHash; a stale projection is rebuilt from the
            // immutable local source.
            try
            {
                using var input = System.IO.File.OpenRead(compiledPath);
                var cached = await JsonSerializer.DeserializeAsync<CompiledTemplate>(input, Json, cancellationToken);
                // Role, TemplateId and the compiler's freshness check against ContentHash and the
                // definition must all agree; any mismatch falls through to a rebuild.
                if (cached is not null && cached.Role == role.Role && cached.TemplateId == role.TemplateId &&
                    compiler.IsCurrent(cached, role.ContentHash, definition))
                {
                    return cached;
                }
            }
            catch (Exception error) when (
                error is IOException or JsonException or NotSupportedException)
            {
                // Corrupt or incompatible projection; recompile from the immutable
                // definition.
            }
        }

        // A rebuild accepts embedded images only when their hash is listed for the role and
        // matches the stored asset bytes.
        var assets = LoadValidatedAssets(definition, role, roleRoot);
        var rebuilt = compiler.Compile(definition, role.Role, role.TemplateId, role.ContentHash, assets);
        // A GUID-named temporary file plus an overwriting move means readers of compiledPath see
        // the old plan or the new one, not a partial write.
        var temporary = compiledPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await WriteJsonFlushedAsync(temporary, rebuilt, cancellationToken);
        System.IO.File.Move(temporary, compiledPath, true);
        return rebuilt;
    }

    /// <summary>
    /// Loads a named revision directly instead of through current.json. It checks that the role's
    /// template id and content hash equal the pinned values, and returns the compiled plan with the
    /// directory that holds definition.json.
    /// </summary>
    public async System.Threading.Tasks.Task<(CompiledTemplate Compiled, string DefinitionDirectory)> LoadPinnedCompiledAsync(
        string revisionPath,
        string roleName,
        string templateId,
        string contentHash,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var current = await LoadRevisionAsync(revisionPath, cancellationToken);
        // Fallback entries are excluded here, so a pinned request cannot resolve to a fallback
        // role.
        var role = current.Roles.SingleOrDefault(item => item.Role == roleName && !item.Fallback)
            ?? throw new InvalidDataException("frozen_template_role_missing");
        if (role.TemplateId != templateId || role.ContentHash != contentHash)
        {
            throw new InvalidDataException("frozen_template_identity_mismatch");
        }
        // LoadCompiledAsync returns null only for fallback roles, which were excluded above, so
        // this throw only guards that contract.
        var compiled = await LoadCompiledAsync(current, roleName, cancellationToken: cancellationToken)
            ?? throw new InvalidDataException("frozen_template_compiled_missing");
        // The directory is <revision>/<role>, where that role's assets folder also lives.
        return (compiled, System.IO.Path.GetDirectoryName(DefinitionPath(current, role))!);
    }

    /// <summary>
    /// Builds a pointer-shaped record from a revision's manifest. The same path checks as
    /// LoadCurrentAsync apply, and a missing or null manifest throws.
    /// </summary>
    public async System.Threading.Tasks.Task<TemplateCacheCurrent> LoadRevisionAsync(
        string revisionPath,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (System.IO.Path.IsPathRooted(revisionPath) || revisionPath.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidDataException("template_cache_path_invalid");
        }
        // Revision paths are stored with '/', so they are converted to the platform separator
        // before use.
        var manifestPath = System.IO.Path.Combine(RootPath, revisionPath.Replace('/', System.IO.Path.DirectorySeparatorChar), "manifest.json");
        if (!System.IO.File.Exists(manifestPath))
        {
            throw new InvalidDataException("frozen_template_revision_missing");
        }
        using var stream = System.IO.File.OpenRead(manifestPath);
        var manifest = await JsonSerializer.DeserializeAsync<TemplateCacheManifest>(stream, Json, cancellationToken)
            ?? throw new InvalidDataException("frozen_template_manifest_invalid");
        // The manifest holds no stock size, so both dimensions are null. Both degraded flags come
        // from the role entries alone.
        return new TemplateCacheCurrent(
            1,
            manifest.AccountId,
            manifest.SelectionVersion,
            manifest.SyncedAt,
            revisionPath,
            manifest.Roles,
            IsRecoverablyDegraded(manifest.Roles),
            IsRecoverablyDegraded(manifest.Roles),
            null,
            null,
            manifest.ValidationVersion);
    }

    /// <summary>
    /// Normalizes the combined path, then requires it to start with the revision root. For example,
    /// root R/revisions/abc with "label/definition.json" passes, while "../other/x" resolves to
    /// R/revisions/other/x and is rejected.
    /// </summary>
    private string RevisionFilePath(TemplateCacheCurrent current, string relativePath)
    {
        if (System.IO.Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("template_cache_path_invalid");
        }
        var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(RootPath, current.RevisionPath));
        // The trailing separator stops a sibling such as revisions/abc-1 from passing a prefix
        // test for revisions/abc.
        var rootPrefix = root + System.IO.Path.DirectorySeparatorChar;
        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativePath.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        if (!path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("template_cache_path_invalid");
        }
        return path;
    }

    /// <summary>
    /// A fallback entry has no template id, hash, definition or assets, has Fallback set, and
    /// records the reason in its validation code.
    /// </summary>
    private static TemplateRoleCacheEntry Fallback(string role, string code) => new(role, "fallback", null, "IxnoLia Basic", null, null, null, null, Array.Empty<string>(), true, "system-basic-v1", code, false, null);

    /// <summary>
    /// Degraded when there is no pointer, when the pointer was written under another validation
    /// version string, or when the roles themselves are degraded.
    /// </summary>
    public static bool IsRecoverablyDegraded(TemplateCacheCurrent? current) =>
        current is null
        || current.TemplateCacheValidationVersion != "ixnolia-helper-template-validation-v2"
        || IsRecoverablyDegraded(current.Roles);

    /// <summary>
    /// Retained roles count as degraded, as do fallbacks caused by validation or compile failures;
    /// a fallback only because no template was selected does not count.
    /// </summary>
    private static bool IsRecoverablyDegraded(IReadOnlyList<TemplateRoleCacheEntry> roles) => roles.Any(item => item.Retained || (item.Fallback && item.ValidationCode != "template_selection_missing"));

    /// <summary>
    /// Skips elements without a string imageData. Otherwise it takes the base64 after the first
    /// comma of the data URL and hashes the bytes. The hash must be listed for the role and the
    /// bytes must equal the stored assets/&lt;hex&gt;.bin. The image is then decoded for its width
    /// and height.
    /// </summary>
    private static IReadOnlyList<ValidatedTemplateAsset> LoadValidatedAssets(JsonElement definition, TemplateRoleCacheEntry role, string roleRoot)
    {
        var assets = new List<ValidatedTemplateAsset>();
        foreach (var element in definition.GetProperty("elements").EnumerateArray())
        {
            if (!element.TryGetProperty("imageData", out var image) || image.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var id = element.GetProperty("id").GetString() ?? throw new InvalidDataException("template_element_id_invalid");
            var dataUrl = image.GetString()!;
            var comma = dataUrl.IndexOf(',');
            if (comma < 0)
            {
                throw new InvalidDataException("image_data_url_invalid");
            }
            // Bad base64 throws FormatException, which is not caught here.
            var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            // The result is "sha256:" plus 64 lowercase hex digits; hash[7..] drops that
            // seven-character prefix to form the file name.
            var hash = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (!role.AssetHashes.Contains(hash, StringComparer.Ordinal))
            {
                throw new InvalidDataException("template_asset_hash_mismatch");
            }
            var expected = System.IO.File.ReadAllBytes(System.IO.Path.Combine(roleRoot, "assets", hash[7..] + ".bin"));
            if (!expected.SequenceEqual(bytes))
            {
                throw new InvalidDataException("template_asset_hash_mismatch");
            }
            using var stream = new MemoryStream(expected, false);
            // validateImageData is true, so bytes that System.Drawing cannot read as an image
            // throw; the decoded size feeds the asset record.
            using var decoded = System.Drawing.Image.FromStream(stream, false, true);
            // A data URL starting with image/jpeg or image/jpg is labelled image/jpeg; every other
            // prefix is labelled image/png.
            var media = dataUrl.StartsWith("data:image/jpeg", StringComparison.OrdinalIgnoreCase) ||
                        dataUrl.StartsWith("data:image/jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
            assets.Add(new ValidatedTemplateAsset(id, hash, media, expected, decoded.Width, decoded.Height));
        }
        return assets;
    }
    /// <summary>
    /// Applies the same format check as LoadCurrentAsync, so the returned 64 hex digits are always
    /// a plain directory name.
    /// </summary>
    private static string SafeRevisionName(string selectionVersion)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(selectionVersion, "^sha256:[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException("selection_version_invalid");
        }
        return selectionVersion[7..];
    }

    /// <summary>
    /// Canonical hash over the account and role entries; PromoteAsync compares it to decide whether
    /// an existing revision directory holds the same content.
    /// </summary>
    private static string RevisionIdentity(
        string accountId,
        IReadOnlyList<TemplateRoleCacheEntry> roles) =>
        LiveTemplateCanonicalJson.Hash(JsonSerializer.SerializeToElement(new { accountId, roles }, Json));

    /// <summary>
    /// Order: create directories, read the prior pointer, build each role in staging, write the
    /// manifest, place the revision directory, then swap current.json. Any failure before the swap
    /// leaves the previous current.json in place.
    /// </summary>
    public async System.Threading.Tasks.Task<TemplateCacheCurrent> PromoteAsync(
        LiveTemplateSyncResponse response,
        decimal? stockWidthMm,
        decimal? stockHeightMm,
        LiveTemplateContractValidator validator,
        DateTimeOffset syncedAt,
        Action? beforeCurrentPromotion = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(RootPath, "revisions"));
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(RootPath, "staging"));
        var prior = await LoadCurrentAsync(cancellationToken);
        // A prior pointer for a different account is ignored, so no role is retained across
        // accounts.
        if (prior?.AccountId != response.AccountId)
        {
            prior = null;
        }
        var priorManifest = await LoadManifestAsync(prior, cancellationToken);
        // Each call stages in its own GUID directory, so concurrent promotions do not write into
        // the same files.
        var stage = System.IO.Path.Combine(RootPath, "staging", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(stage);
        try
        {
        var entries = new List<TemplateRoleCacheEntry>(3);
        // Entries are added in contract order, which is the order LoadCurrentAsync and the check
        // after the loop require.
        foreach (var roleName in LiveTemplateContract.Roles)
        {
            var selection = response.Templates.SingleOrDefault(item => item.Role == roleName);
            // An absent selection or state "missing" gives the one fallback code that
            // IsRecoverablyDegraded ignores.
            if (selection is null || selection.SelectionState == "missing")
            {
                entries.Add(Fallback(roleName, "template_selection_missing"));
                continue;
            }
            var validation = validator.Validate(selection, stockWidthMm, stockHeightMm);
            if (!validation.Valid)
            {
                // On a validation failure, the prior revision's copy of the role is tried first;
                // if none qualifies, a fallback records the validator's code.
                entries.Add(await TryRetainAsync(stage, roleName, validation.Code!, prior, priorManifest, validator, stockWidthMm, stockHeightMm, cancellationToken) ?? Fallback(roleName, validation.Code!));
                continue;
            }

            var roleRoot = System.IO.Path.Combine(stage, roleName);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(roleRoot, "assets"));
            // Manifest paths always use '/' so a revision reads the same on any platform.
            var definitionPath = System.IO.Path.Combine(roleName, "definition.json").Replace('\\', '/');
            var compiledPlanPath = System.IO.Path.Combine(roleName, "compiled-plan.json").Replace('\\', '/');
            CompiledTemplate compiled;
            try
            {
                var compiler = new SchemaV8TemplateCompiler();
                // Compilation runs before the definition and assets are written, so a compile
                // failure writes neither to this role's staging folder.
                compiled = compiler.Compile(validation.Definition!.Value, roleName, selection.TemplateId!, selection.ContentHash!, validation.Assets);
            }
            catch (TemplateCompilationException error)
            {
                entries.Add(await TryRetainAsync(stage, roleName, error.Code, prior, priorManifest, validator, stockWidthMm, stockHeightMm, cancellationToken) ?? Fallback(roleName, error.Code));
                continue;
            }
            // Canonical serialization keeps the stored definition bytes stable for the same
            // content.
            await WriteBytesFlushedAsync(System.IO.Path.Combine(roleRoot, "definition.json"), LiveTemplateCanonicalJson.Serialize(validation.Definition!.Value), cancellationToken);
            foreach (var asset in validation.Assets)
            {
                // Each asset is named by its hex digest, the name LoadValidatedAssets looks up.
                await WriteBytesFlushedAsync(System.IO.Path.Combine(roleRoot, "assets", asset.ContentHash[7..] + ".bin"), asset.Bytes, cancellationToken);
            }
            await WriteJsonFlushedAsync(System.IO.Path.Combine(roleRoot, "compiled-plan.json"), compiled, cancellationToken);
            entries.Add(new TemplateRoleCacheEntry(
                roleName,
                "selected",
                selection.TemplateId,
                selection.TemplateName,
                LiveTemplateContract.RequiredSchemaVersion,
                selection.ContentHash,
                selection.ParsedUpdatedAt,
                definitionPath,
                validation.Assets.Select(item => item.ContentHash).ToArray(),
                false,
                null,
                "valid",
                false,
                compiledPlanPath));
        }
        // Guards the invariant that every contract role has exactly one entry, in order.
        if (entries.Count != 3 || !entries.Select(item => item.Role).SequenceEqual(LiveTemplateContract.Roles))
        {
            throw new InvalidDataException("template_candidate_incomplete");
        }
        // The manifest records the validation version that LoadRevisionAsync passes on and
        // IsRecoverablyDegraded checks.
        var manifest = new TemplateCacheManifest(1, response.AccountId, response.SelectionVersion, response.GeneratedAt, syncedAt, "ixnolia-helper-template-validation-v2", entries);
        await WriteJsonFlushedAsync(System.IO.Path.Combine(stage, "manifest.json"), manifest, cancellationToken);
        var revisionName = SafeRevisionName(response.SelectionVersion);
        var revisionPath = System.IO.Path.Combine(RootPath, "revisions", revisionName);
        // Never overwrite an immutable revision directory. Collapse identical
        // content into the existing directory, otherwise give the candidate a
        // stable unique sibling.
        if (System.IO.Directory.Exists(revisionPath))
        {
            // Stays null if the existing manifest cannot be read, which forces the unique-sibling
            // branch.
            TemplateCacheManifest? existing = null;
            try
            {
                using var input = System.IO.File.OpenRead(System.IO.Path.Combine(revisionPath, "manifest.json"));
                existing = await JsonSerializer.DeserializeAsync<TemplateCacheManifest>(input, Json, cancellationToken);
            }
            catch (Exception error) when (error is IOException or JsonException)
            {
                // A malformed existing directory cannot win over the
                // already-validated candidate; a unique sibling is added instead.
            }
            // Same account and identical identity hash means the content is already on disk; the
            // staging copy is deleted and the pointer targets the existing directory.
            if (existing?.AccountId == response.AccountId &&
                existing.Roles is not null &&
                RevisionIdentity(existing.AccountId, existing.Roles) ==
                RevisionIdentity(response.AccountId, entries))
            {
                System.IO.Directory.Delete(stage, true);
            }
            else
            {
                // The name becomes <64 hex digits>-<first 12 hex digits of the identity hash>, so
                // different content under the same selection version gets its own directory.
                revisionName = revisionName + "-" +
                    RevisionIdentity(response.AccountId, entries).Substring("sha256:".Length, 12);
                revisionPath = System.IO.Path.Combine(RootPath, "revisions", revisionName);
                // A sibling with the same identity prefix is taken as already holding this
                // content, so the staging copy is dropped rather than overwriting it.
                if (System.IO.Directory.Exists(revisionPath))
                {
                    System.IO.Directory.Delete(stage, true);
                }
                else
                {
                    System.IO.Directory.Move(stage, revisionPath);
                }
            }
        }
        else
        {
            // Moving the whole staging directory places the revision only after its manifest and
            // all role files are written.
            System.IO.Directory.Move(stage, revisionPath);
        }
        var relative = System.IO.Path.Combine("revisions", revisionName).Replace('\\', '/');
        // Both degraded flags come from the same role check.
        var degraded = IsRecoverablyDegraded(entries);
        var current = new TemplateCacheCurrent(1, response.AccountId, response.SelectionVersion, syncedAt, relative, entries, degraded, degraded, stockWidthMm, stockHeightMm, "ixnolia-helper-template-validation-v2");
        // The hook runs after the revision directory is in place and before current.json changes.
        beforeCurrentPromotion?.Invoke();
        var temporary = CurrentPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await WriteJsonFlushedAsync(temporary, current, cancellationToken);
        // The overwriting move swaps current.json in a single rename from the flushed temporary
        // file.
        System.IO.File.Move(temporary, CurrentPath, true);
        return current;
        }
        catch
        {
            // The staging directory is removed on failure; a revision directory that was already
            // moved stays, and current.json is untouched.
            if (System.IO.Directory.Exists(stage))
            {
                System.IO.Directory.Delete(stage, true);
            }
            throw;
        }
    }

    /// <summary>
    /// Retains a role from the prior revision when that role had a real definition that still
    /// exists and whose physical size fits the current stock. The prior role folder is copied into
    /// staging, and the entry is marked retained with the current failure code.
    /// </summary>
    private async System.Threading.Tasks.Task<TemplateRoleCacheEntry?> TryRetainAsync(
        string stage,
        string roleName,
        string failure,
        TemplateCacheCurrent? prior,
        TemplateCacheManifest? manifest,
        LiveTemplateContractValidator validator,
        decimal? stockWidthMm,
        decimal? stockHeightMm,
        System.Threading.CancellationToken cancellationToken)
    {
        // The entry comes from the prior revision's manifest, not from current.json.
        var priorEntry = manifest?.Roles.SingleOrDefault(item => item.Role == roleName && !item.Fallback && item.DefinitionPath is not null);
        if (prior is null || priorEntry is null)
        {
            return null;
        }
        var priorRoleRoot = System.IO.Path.Combine(RootPath, prior.RevisionPath, roleName);
        var priorDefinition = System.IO.Path.Combine(priorRoleRoot, "definition.json");
        if (!System.IO.File.Exists(priorDefinition))
        {
            return null;
        }
        var content = await System.IO.File.ReadAllBytesAsync(priorDefinition, cancellationToken);
        using var document = JsonDocument.Parse(content);
        var selection = new LiveTemplateSelection(roleName, "selected", priorEntry.TemplateId, priorEntry.TemplateName, null, priorEntry.UpdatedAt?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture), LiveTemplateContract.RequiredSchemaVersion, priorEntry.ContentHash, document.RootElement.Clone(), Array.Empty<LiveTemplateAsset>());
        var root = document.RootElement;
        // Rejects a definition without numeric physicalSize widthMm and heightMm. When a stock
        // size is given, either axis differing by more than StockToleranceMm also rejects it.
        if (!(root.TryGetProperty("physicalSize", out var ps) &&
            ps.TryGetProperty("widthMm", out var widthElement) &&
            widthElement.TryGetDecimal(out var width) &&
            ps.TryGetProperty("heightMm", out var heightElement) &&
            heightElement.TryGetDecimal(out var height)) ||
            (stockWidthMm is not null && Math.Abs(width - stockWidthMm.Value) > LiveTemplateContractValidator.StockToleranceMm) ||
            (stockHeightMm is not null && Math.Abs(height - stockHeightMm.Value) > LiveTemplateContractValidator.StockToleranceMm))
        {
            return null;
        }
        CopyDirectory(priorRoleRoot, System.IO.Path.Combine(stage, roleName));
        // The copy keeps the prior paths, hashes and ids, so LoadCompiledAsync resolves the same
        // relative files inside the new revision.
        return priorEntry with { ValidationCode = "retained_after:" + failure, Retained = true };
    }

    private static async System.Threading.Tasks.Task WriteJsonFlushedAsync<T>(
        string path,
        T value,
        System.Threading.CancellationToken cancellationToken) =>
        await WriteBytesFlushedAsync(path, JsonSerializer.SerializeToUtf8Bytes(value, Json), cancellationToken);

    /// <summary>
    /// CreateNew throws if the file already exists, so each path is written once. WriteThrough plus
    /// Flush(true) push the bytes to disk before callers rename or move the file.
    /// </summary>
    private static async System.Threading.Tasks.Task WriteBytesFlushedAsync(string path, byte[] bytes, System.Threading.CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, bufferSize: 81920, options: System.IO.FileOptions.WriteThrough | System.IO.FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Copies files, then recurses into subdirectories; File.Copy without overwrite throws if a
    /// destination file already exists.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        System.IO.Directory.CreateDirectory(destination);
        foreach (var file in System.IO.Directory.EnumerateFiles(source))
        {
            System.IO.File.Copy(file, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(file)));
        }
        foreach (var child in System.IO.Directory.EnumerateDirectories(source))
        {
            CopyDirectory(child, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(child)));
        }
    }
}
