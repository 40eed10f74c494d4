/*
 * Guides a local print helper through setup: choosing a printer queue and label geometry, picking
 * a system template, an optional logo, a physical test print, and a confirmed switch to live
 * events. Each mutating method waits on one semaphore, saves the new configuration to the data
 * directory, then routes it through Apply, which calls the injected callback before replacing the
 * volatile fields that readers use. Changing the printer, template or logo clears AllowLiveEvents
 * and the pending test job, so live printing needs a fresh test after any of these changes.
 * StatusAsync derives a readiness state from the current snapshot and the job store, and most
 * setters return it after releasing the gate.
 */
namespace IxnoLia.PrintService;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class HelperSetupCoordinator(
  string dataDirectory,
  JobStore store,
  IWindowsPrinterProvider printerProvider,
  bool capabilityReady,
  HelperConfiguration initialConfiguration,
  LocalPrintConfiguration? initialPrinter,
  PrintPipelineSlot pipeline,
  Action<HelperConfiguration, LocalPrintConfiguration?> apply)
{
  private readonly string _dataDirectory = dataDirectory;
  private readonly JobStore _store = store;
  private readonly IWindowsPrinterProvider _printerProvider = printerProvider;
  private readonly bool _capabilityReady = capabilityReady;
  private readonly PrintPipelineSlot _pipeline = pipeline;
  private readonly Action<HelperConfiguration, LocalPrintConfiguration?> _apply = apply;
  /// <summary>
  /// Serialises configuration changes so a save and an Apply from two calls cannot interleave.
  /// SemaphoreSlim is not reentrant, so code holding it must not call another gated method;
  /// StatusAsync takes no gate and can be called from inside.
  /// </summary>
  private readonly SemaphoreSlim _gate = new(1, 1);
  /// <summary>
  /// Volatile so ungated readers such as LiveEnabled and StatusAsync see the instance most recently
  /// set by Apply.
  /// </summary>
  private volatile HelperConfiguration _configuration = initialConfiguration;
  private volatile LocalPrintConfiguration? _printer = initialPrinter;

  public string? SelectedPrinterName => _printer?.QueueName;
  public string SelectedTemplateId => _configuration.TemplateId;
  /// <summary>
  /// All four must hold: the stored opt-in, a selected printer, capability readiness passed in at
  /// construction, and a template that fits the printer's stock.
  /// </summary>
  public bool LiveEnabled => _configuration.AllowLiveEvents && _printer is not null
    && _capabilityReady && TemplateMatches(_configuration.TemplateId, _printer.Geometry);

  /// <summary>
  /// Any exception during discovery or logging becomes the single code
  /// printer_discovery_unavailable. The logged counts cover every printer, while each returned list
  /// is capped at 100 entries.
  /// </summary>
  public object ListPrinters()
  {
    try
    {
      var discovery = _printerProvider.Discover();
      NamedPipeService.Log("printer_discovery", new
      {
        discovered = discovery.Accepted.Count + discovery.Rejected.Count,
        accepted = discovery.Accepted.Count,
        rejected = discovery.Rejected.GroupBy(value => value.Reason).ToDictionary(group => group.Key, group => group.Count())
      });
      return new
      {
        printers = discovery.Accepted.Select(value => value.QueueName).Take(100).ToArray(),
        discovery = discovery.Accepted.Select(value => new { value.StableId, value.QueueName, value.DriverName, value.PortName, status = value.Unavailable ? "unavailable" : "available" }).Take(100).ToArray(),
        rejected = discovery.Rejected.Select(value => new { value.QueueName, value.Reason }).Take(100).ToArray(),
        selected = _printer?.QueueName
      };
    }
    catch (Exception)
    {
      throw new HelperSetupException("printer_discovery_unavailable");
    }
  }

  public object ListSystemTemplates() => new { templates = SystemTemplateCatalog.All, catalogVersion = "system-basic-v1" };

  /// <summary>
  /// Checks run in order and the first failure wins: no printer, then an unhealthy probe, then a
  /// template mismatch, then live already enabled. Only after these is the pending test job looked
  /// up. Both fields are read once into locals so a concurrent Apply cannot mix old and new values
  /// partway through.
  /// </summary>
  public async Task<SetupReadiness> StatusAsync(CancellationToken cancellationToken)
  {
    var config = _configuration;
    var printer = _printer;
    if (printer is null) return Readiness("printer_required", null, testState: null);
    var printerHealth = HelperPrinterHealth.Probe(printer, _printerProvider);
    if (!printerHealth.Ok) return Readiness("printer_unavailable", printerHealth.Reason, testState: null);
    if (!TemplateMatches(config.TemplateId, printer.Geometry)) return Readiness("template_required", "template_stock_mismatch", testState: null);
    if (config.AllowLiveEvents) return Readiness("ready", null, testState: null);
    var test = config.PendingTestJobId is null ? null : await _store.FindByJobAsync(config.PendingTestJobId, cancellationToken);
    // A missing job or any status not listed, such as a failure, asks for a new test print.
    // "submitted" is the only status that leads to confirmation, which EnableLiveAsync requires.
    var state = test?.Status switch
    {
      "submitted" => "test_confirmation_required",
      "unknown_submission" => "test_print_uncertain",
      "queued" or "rendering" or "ready_to_submit" or "submitting" => "test_print_pending",
      _ => "test_print_required"
    };
    return Readiness(state, test?.Status, testState: test?.Status);

    SetupReadiness Readiness(string state, string? reason, string? testState)
    {
      // The trailing flags mean printer chosen, printer usable (chosen and the state is anything
      // but printer_unavailable), template fits, and fully ready.
      return new(state, reason, printer?.QueueName, config.TemplateId, printer?.Geometry.WidthMm, printer?.Geometry.HeightMm, printer?.Geometry.Dpi, printer?.Geometry.Landscape ?? false,
        config.LogoDataUrl is not null, config.AllowLiveEvents, _capabilityReady, config.PendingTestJobId, testState,
        printer is not null, printer is not null && state != "printer_unavailable", printer is not null && TemplateMatches(config.TemplateId, printer.Geometry), state == "ready");
    }
  }

  /// <summary>
  /// Validation and the printer probe run before the gate is taken, so a slow probe does not block
  /// other setup calls. The saved selection uses the names and stable id returned by the probe, not
  /// the caller's string.
  /// </summary>
  public async Task<SetupReadiness> ConfigurePrinterAsync(string queueName, PrintGeometry geometry, CancellationToken cancellationToken)
  {
    if (string.IsNullOrWhiteSpace(queueName) || queueName.Length > 256) throw new HelperSetupException("invalid_printer_selection");
    try { geometry.Validate(); } catch (ArgumentException) { throw new HelperSetupException("invalid_label_size_or_dpi"); }
    var source = ProbeSelected(queueName);
    var selected = new LocalPrintConfiguration(source.QueueName, source.StableId, source.DriverName, source.PortName, geometry);
    await _gate.WaitAsync(cancellationToken);
    try
    {
      // A new printer turns off live events and drops any pending test job.
      var next = _configuration with { AllowLiveEvents = false, PendingTestJobId = null };
      new HelperConfigurationStore(_dataDirectory).Save(next);
      new LocalPrintConfigurationStore(_dataDirectory).Save(selected);
      Apply(next, selected);
    }
    finally { _gate.Release(); }
    return await StatusAsync(cancellationToken);
  }

  public async Task<SetupReadiness> ConfigureTemplateAsync(string templateId, CancellationToken cancellationToken)
  {
    // The built-in id skips the catalog lookup; any other id must exist in the catalog.
    if (templateId is not "system-basic-v1")
      _ = SystemTemplateCatalog.Find(templateId) ?? throw new HelperSetupException("unknown_template");
    await _gate.WaitAsync(cancellationToken);
    try
    {
      var printer = _printer ?? throw new HelperSetupException("printer_required");
      // The printer is read under the gate, so the stock check uses the same printer that is saved
      // alongside the new template.
      if (!TemplateMatches(templateId, printer.Geometry)) throw new HelperSetupException("template_stock_mismatch");
      var next = _configuration with { TemplateId = templateId, AllowLiveEvents = false, PendingTestJobId = null };
      new HelperConfigurationStore(_dataDirectory).Save(next);
      Apply(next, printer);
    }
    finally { _gate.Release(); }
    return await StatusAsync(cancellationToken);
  }

  /// <summary>
  /// Null clears the logo; a non-null value is validated before the gate is taken.
  /// </summary>
  public async Task<SetupReadiness> ConfigureBrandingAsync(string? logoDataUrl, CancellationToken cancellationToken)
  {
    if (logoDataUrl is not null) ValidateLogo(logoDataUrl);
    await _gate.WaitAsync(cancellationToken);
    try
    {
      var next = _configuration with { LogoDataUrl = logoDataUrl, AllowLiveEvents = false, PendingTestJobId = null };
      new HelperConfigurationStore(_dataDirectory).Save(next);
      Apply(next, _printer);
    }
    finally { _gate.Release(); }
    return await StatusAsync(cancellationToken);
  }

  /// <summary>
  /// Unlike the setters, the status check and the ingestion both run under the gate, so two test
  /// prints cannot start together. Pending or uncertain tests block a new one, while a submitted
  /// test or a ready state passes and the new job replaces the pending id.
  /// </summary>
  public async Task<IngestionResult> PrintTestAsync(CanonicalEvent? onboardingSample, CancellationToken cancellationToken)
  {
    if (onboardingSample is not null) ValidateOnboardingSample(onboardingSample);
    await _gate.WaitAsync(cancellationToken);
    try
    {
      var status = await StatusAsync(cancellationToken);
      // The reason is preferred when present: for example, template_required throws
      // template_stock_mismatch, and printer_unavailable throws the probe's reason.
      if (status.State is "printer_required" or "printer_unavailable" or "template_required" or "error")
        throw new HelperSetupException(status.Reason ?? status.State);
      if (status.State is "test_print_pending" or "test_print_uncertain")
        throw new HelperSetupException(status.State);
      // Without a caller sample, a named synthetic event is printed; both paths use the "test"
      // purpose that EnableLiveAsync later checks.
      var result = await _pipeline.Current.IngestAsync(onboardingSample ?? SyntheticEvents.ByName("test-print"), "test", cancellationToken);
      if (!result.Ok || result.JobId is null) throw new HelperSetupException(result.Code);
      // Only the job id changes here; AllowLiveEvents keeps its current value.
      var next = _configuration with { PendingTestJobId = result.JobId };
      new HelperConfigurationStore(_dataDirectory).Save(next);
      Apply(next, _printer);
      return result;
    } finally { _gate.Release(); }
  }

  public Task<IngestionResult> PrintTestAsync(CancellationToken cancellationToken) => PrintTestAsync(null, cancellationToken);

  /// <summary>
  /// Confirmation is checked before the gate. Under the gate the printer, template fit and health
  /// are checked again, because they may have changed since the test was printed.
  /// </summary>
  public async Task<SetupReadiness> EnableLiveAsync(string testJobId, bool customerConfirmed, CancellationToken cancellationToken)
  {
    if (!customerConfirmed) throw new HelperSetupException("test_confirmation_required");
    await _gate.WaitAsync(cancellationToken);
    try
    {
      if (_printer is null || !TemplateMatches(_configuration.TemplateId, _printer.Geometry)) throw new HelperSetupException("configuration_required");
      var printerHealth = HelperPrinterHealth.Probe(_printer, _printerProvider);
      if (!printerHealth.Ok) throw new HelperSetupException(printerHealth.Reason ?? "printer_unavailable");
      if (_configuration.PendingTestJobId != testJobId) throw new HelperSetupException("test_job_mismatch");
      var test = await _store.FindByJobAsync(testJobId, cancellationToken);
      // The stored job must be a physical test job in submitted status, for the same printer
      // stable id and the expected template id; ExpectedTemplateId maps system-basic-v1 to
      // system-basic for this comparison.
      if (test is null || test.Purpose != "test" || test.PrintMode != "physical" || test.Status != "submitted"
        || test.PrinterId != _printer.StableId || test.TemplateId != ExpectedTemplateId(_configuration.TemplateId))
        throw new HelperSetupException("test_print_not_submitted");
      var next = _configuration with { AllowLiveEvents = true };
      new HelperConfigurationStore(_dataDirectory).Save(next);
      Apply(next, _printer);
    }
    finally { _gate.Release(); }
    return await StatusAsync(cancellationToken);
  }

  /// <summary>
  /// An unavailable probe becomes printer_offline, and any other provider exception becomes
  /// printer_unavailable; setup exceptions pass through unchanged.
  /// </summary>
  private PrinterProbe ProbeSelected(string queueName)
  {
    try
    {
      var probe = _printerProvider.Probe(queueName);
      if (probe.Unavailable) throw new HelperSetupException("printer_offline");
      return probe;
    }
    catch (HelperSetupException) { throw; }
    catch (Exception) { throw new HelperSetupException("printer_unavailable"); }
  }

  /// <summary>
  /// The callback runs first; if it throws, the fields keep their old values even though the stores
  /// have already saved the new ones.
  /// </summary>
  private void Apply(HelperConfiguration config, LocalPrintConfiguration? printer)
  {
    _apply(config, printer);
    _configuration = config;
    _printer = printer;
  }

  private static bool TemplateMatches(string templateId, PrintGeometry geometry)
  {
    // The built-in template fits any geometry; catalog templates compare width, height and
    // orientation but not DPI.
    if (templateId == "system-basic-v1") return true;
    var template = SystemTemplateCatalog.Find(templateId);
    return template is not null && geometry.WidthMm == template.WidthMm && geometry.HeightMm == template.HeightMm && geometry.Landscape == template.Landscape;
  }
  private static string ExpectedTemplateId(string templateId) => templateId == "system-basic-v1" ? "system-basic" : templateId;

  /// <summary>
  /// The header before the first comma must be exactly the PNG or JPEG base64 data-URL prefix,
  /// ignoring case. For example, "data:image/png;base64" is 21 characters, so the comma sits at
  /// index 21, inside the 1 to 64 range. The decoded bytes must number between 1 and 35,000.
  /// </summary>
  private static void ValidateLogo(string logoDataUrl)
  {
    var comma = logoDataUrl.IndexOf(',');
    if (comma <= 0 || comma > 64) throw new HelperSetupException("invalid_logo");
    var prefix = logoDataUrl[..comma];
    var png = prefix.Equals("data:image/png;base64", StringComparison.OrdinalIgnoreCase);
    var jpeg = prefix.Equals("data:image/jpeg;base64", StringComparison.OrdinalIgnoreCase);
    if (!png && !jpeg) throw new HelperSetupException("invalid_logo");
    byte[] bytes;
    try { bytes = Convert.FromBase64String(logoDataUrl[(comma + 1)..]); } catch (FormatException) { throw new HelperSetupException("invalid_logo"); }
    if (bytes.Length is > 35_000 or 0) throw new HelperSetupException("invalid_logo");
    try
    {
      using var stream = new MemoryStream(bytes, false);
      // With image-data validation on, bad data raises ArgumentException, which is mapped to
      // invalid_logo. Width and height must each be between 1 and 1024, and the decoded format
      // must match the declared header.
      using var image = System.Drawing.Image.FromStream(stream, false, true);
      if (image.Width is <= 0 or > 1024 || image.Height is <= 0 or > 1024) throw new HelperSetupException("invalid_logo");
      if (png && image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid) throw new HelperSetupException("invalid_logo");
      if (jpeg && image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid) throw new HelperSetupException("invalid_logo");
    }
    catch (ArgumentException) { throw new HelperSetupException("invalid_logo"); }
  }

  private static void ValidateOnboardingSample(CanonicalEvent value)
  {
    // A null EventId fails, because the null-conditional call yields null, which is not true.
    // Source, event type and show id must equal fixed values.
    if (value.EventId?.StartsWith("synthetic-onboarding-sample-", StringComparison.Ordinal) != true
      || value.Source != "whatnot" || value.EventType != "auction_sale" || value.ShowId != "onboarding-sample")
      throw new HelperSetupException("invalid_onboarding_sample");
  }
}
