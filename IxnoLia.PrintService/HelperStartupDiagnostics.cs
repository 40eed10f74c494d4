/*
 * Appends startup-stage records to a JSON list kept to the latest 64 entries. Each record is
 * written to a fixed temp-directory path and, when the data directory is fully qualified, also to
 * a file there. Records hold the build commit, process id and only the exception's type name. A
 * static lock serialises the writes, and each write goes through a temporary file that is moved
 * over the target.
 */
namespace IxnoLia.PrintService;

using System.Text.Json;

// Timestamps and stage names only: no printer names, customer fields, or raw errors.
public sealed record HelperStartupEntry(
  DateTimeOffset At,
  string Stage,
  string BuildCommit,
  int ProcessId,
  int RetryCount,
  string? Reason,
  string? ExceptionType,
  int? ExitCode,
  bool? CancellationRequested,
  bool? ShutdownRequested,
  bool? ServiceCompletedNormally);

public sealed class HelperStartupDiagnostics
{
  /// <summary>
  /// Static, so separate instances in one process share one lock for the same files.
  /// </summary>
  private static readonly object Gate = new();
  private readonly string _dataDirectory;
  private readonly string _commit;

  public HelperStartupDiagnostics(string dataDirectory)
  {
    _dataDirectory = dataDirectory;
    _commit = HelperBuildMetadata.Read().Commit;
  }

  public string DataPath => Path.Combine(_dataDirectory, "helper-startup.json");
  public string FallbackPath => Path.Combine(Path.GetTempPath(), "IxnoLia", "LiveV2", "helper-startup.json");

  public void Record(
    string stage,
    int retryAttempt = 0,
    string? reason = null,
    Exception? error = null,
    int? exitCode = null,
    bool? cancellationRequested = null,
    bool? shutdownRequested = null,
    bool? completedNormally = null)
  {
    var entry = new HelperStartupEntry(
      DateTimeOffset.UtcNow,
      stage,
      _commit,
      Environment.ProcessId,
      retryAttempt,
      reason,
      error?.GetType().Name,
      exitCode,
      cancellationRequested,
      shutdownRequested,
      completedNormally);
    lock (Gate)
    {
      TryWrite(FallbackPath, entry);
      // The temp copy is written first, so a record is kept even when the data directory is
      // relative or unwritable; a relative directory would resolve against the process working
      // directory and is skipped.
      if (Path.IsPathFullyQualified(_dataDirectory)) TryWrite(DataPath, entry);
    }
  }

  private static void TryWrite(string path, HelperStartupEntry entry)
  {
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      List<HelperStartupEntry> values;
      try
      {
        // An unreadable or corrupt file, or a literal JSON null, starts a new list instead of
        // failing the write.
        values = JsonSerializer.Deserialize<List<HelperStartupEntry>>(File.ReadAllText(path), JsonDefaults.Options)
          ?? new List<HelperStartupEntry>();
      }
      catch (Exception exception)
        when (exception is IOException or JsonException or UnauthorizedAccessException)
      {
        values = new List<HelperStartupEntry>();
      }
      values.Add(entry);
      // For example, 65 entries drops the first one, keeping the newest 64.
      if (values.Count > 64) values.RemoveRange(0, values.Count - 64);
      // A unique name keeps concurrent writers from sharing a temporary file; the finally block
      // deletes it if the move did not happen.
      var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
      try
      {
        File.WriteAllText(temporary, JsonSerializer.Serialize(values, JsonDefaults.Options));
        File.Move(temporary, path, overwrite: true);
      }
      finally
      {
        if (File.Exists(temporary)) File.Delete(temporary);
      }
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      // Startup diagnostics must not turn an already-reported service failure into a second fault.
    }
  }
}

/// <summary>
/// The code becomes the exception message, and the original exception is kept as its inner
/// exception.
/// </summary>
public sealed class HelperStartupFailure(string code, Exception cause) : Exception(code, cause)
{
  public string Code => code;
}
