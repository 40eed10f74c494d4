/*
 * Decides whether Windows startup entries and running processes belong to the old print helper
 * installed under the per-user Runtime folder. RecognizedRunEntry accepts a startup value only by
 * its exact name and a command of a fixed shape. It then passes the script or executable path to
 * OwnedRuntimeFile, which confirms the file sits in a versioned folder under RuntimeRoot with no
 * reparse point on the way. IsOwnedProcess reuses the same checks on a process's executable and
 * command line, and links the process to already recognized entries by owned path or by version.
 */
namespace IxnoLia.PrintService;

using System.Text.RegularExpressions;

public static class LegacyHelperMigration {
  public const string TrayRunName = "IxnoLia Print Helper Tray";
  public const string DirectRunName = "IxnoLia Print Helper";
  /// <summary>
  /// The shell may be quoted or bare, the flags must appear in exactly this order, the script path
  /// must be quoted, and any text after it is allowed; matching ignores case.
  /// </summary>
  static readonly Regex TrayCommand = new(
    "^(?:\"(?<shell>[^\"]+)\"|(?<shell>\\S+))\\s+-NoProfile\\s+-WindowStyle\\s+Hidden\\s+-ExecutionPolicy\\s+Bypass\\s+-File\\s+\"(?<script>[^\"]+)\"(?:\\s+.*)?$",
    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
  );
  /// <summary>
  /// Finds each token ending in staging-worker.mjs; an unquoted token cannot contain spaces, so a
  /// path with spaces matches only when quoted.
  /// </summary>
  static readonly Regex WorkerPath = new(
    "(?:\"(?<path>[^\"]+staging-worker\\.mjs)\"|(?<path>\\S+staging-worker\\.mjs))",
    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
  );

  /// <summary>
  /// OwnedRuntimeFile appends a separator to this root, so a sibling folder such as RuntimeX is not
  /// accepted as inside it.
  /// </summary>
  public static string RuntimeRoot(string localAppData) =>
    Path.GetFullPath(Path.Combine(localAppData, "IxnoLia", "PrintHelper", "Runtime"));

  public static LegacyRunEntry? RecognizedRunEntry(string name, string command, string localAppData) {
    // Over-long commands are rejected before any regex runs on them.
    if (command is null || command.Length > 4096) return null;
    if (string.Equals(name, TrayRunName, StringComparison.OrdinalIgnoreCase)) {
      var match = TrayCommand.Match(command);
      var shell = match.Groups["shell"].Value;
      // The shell is accepted either as the bare name powershell.exe or as a full path to the
      // System32 or SysWOW64 copy; any other location fails.
      if (!match.Success || (!string.Equals(shell, "powershell.exe", StringComparison.OrdinalIgnoreCase) && !IsWindowsPowerShell(shell))) return null;
      var owned = OwnedRuntimeFile(match.Groups["script"].Value, "syveto-print-helper-tray.ps1", localAppData);
      return owned is null ? null : new(name, command, owned.Value.Path, "tray_powershell", owned.Value.Version);
    }
    if (string.Equals(name, DirectRunName, StringComparison.OrdinalIgnoreCase)) {
      var executable = RecognizedExecutable(command, localAppData);
      if (executable is null) return null;
      var owned = OwnedRuntimeFile(executable, "node.exe", localAppData);
      return owned is null ? null : new(name, command, owned.Value.Path, "node_runtime", owned.Value.Version);
    }
    return null;
  }

  public static string? RecognizedExecutable(string startupCommand, string localAppData) {
    if (startupCommand is null || !startupCommand.StartsWith('"')) return null;
    var tail = startupCommand.IndexOf('"', 1);
    // A tail below 2 rejects an empty pair of quotes, and any text after the closing quote rejects
    // the command. For example, a quoted path to Runtime\1.2.3\node.exe passes, but the same path
    // followed by an argument does not.
    if (tail < 2 || startupCommand[(tail + 1)..].Trim().Length > 0) return null;
    var owned = OwnedRuntimeFile(startupCommand[1..tail], "node.exe", localAppData);
    return owned?.Path;
  }

  public static bool IsOwnedProcess(LegacyProcess process, IReadOnlyCollection<LegacyRunEntry> entries, string localAppData, int currentSessionId) {
    // A process in another session, or one whose path or command line is unavailable, is never
    // treated as owned.
    if (process.SessionId != currentSessionId || process.CommandLine is null || process.ExecutablePath is null) return false;
    if (string.Equals(process.Name, "powershell.exe", StringComparison.OrdinalIgnoreCase) && IsWindowsPowerShell(process.ExecutablePath)) {
      var running = RecognizedRunEntry(TrayRunName, process.CommandLine, localAppData);
      // A running tray process counts only if its script path equals the owned path of a
      // recognized tray entry.
      return running is not null && entries.Any(entry => entry.Category == "tray_powershell" && string.Equals(entry.OwnedPath, running.OwnedPath, StringComparison.OrdinalIgnoreCase));
    }
    if (!string.Equals(process.Name, "node.exe", StringComparison.OrdinalIgnoreCase)) return false;
    var node = OwnedRuntimeFile(process.ExecutablePath, "node.exe", localAppData);
    if (node is null) return false;
    if (entries.Any(entry => entry.Category == "node_runtime" && string.Equals(entry.OwnedPath, node.Value.Path, StringComparison.OrdinalIgnoreCase))) return true;
    // As a fallback, the worker script must come from the same version folder as node.exe, and
    // some entry of any category must carry that version. With node in 1.2.3, a worker in 1.2.3
    // and an entry at 1.2.3, the result is true; a worker in 1.2.4 is skipped.
    foreach (Match match in WorkerPath.Matches(process.CommandLine)) {
      var worker = OwnedRuntimeFile(match.Groups["path"].Value, "staging-worker.mjs", localAppData);
      if (worker is not null && node.Value.Version == worker.Value.Version && entries.Any(entry => entry.Version == worker.Value.Version)) return true;
    }
    return false;
  }

  static bool IsWindowsPowerShell(string path) {
    if (!Path.IsPathFullyQualified(path)) return false;
    var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    var native = Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
    var wow64 = Path.Combine(windows, "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe");
    return string.Equals(Path.GetFullPath(path), native, StringComparison.OrdinalIgnoreCase)
      || string.Equals(Path.GetFullPath(path), wow64, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Returns the normalized path and its version folder. For example, Runtime\1.4.2\node.exe splits
  /// into ["1.4.2", "node.exe"] and yields version 1.4.2.
  /// </summary>
  static (string Path, string Version)? OwnedRuntimeFile(string path, string expectedLeaf, string localAppData) {
    try {
      if (!Path.IsPathFullyQualified(path)) return null;
      var full = Path.GetFullPath(path);
      var root = RuntimeRoot(localAppData) + Path.DirectorySeparatorChar;
      if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(full), expectedLeaf, StringComparison.OrdinalIgnoreCase)) return null;
      var relative = Path.GetRelativePath(root, full).Split(Path.DirectorySeparatorChar);
      // At least two segments keeps the file inside a version folder rather than directly in
      // Runtime. That folder must be digits.digits.digits and at most 32 characters.
      if (relative.Length < 2 || relative[0].Length > 32 || !Regex.IsMatch(relative[0], "^[0-9]+\\.[0-9]+\\.[0-9]+$", RegexOptions.CultureInvariant)) return null;
      return HasReparseAncestor(full, localAppData) ? null : (full, relative[0]);
    } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
      return null;
    }
  }

  /// <summary>
  /// Checks the path itself and each parent down to, but not including, the localAppData folder.
  /// GetDirectoryName returns null at a drive root, and the resulting empty string ends the loop.
  /// </summary>
  static bool HasReparseAncestor(string path, string localAppData) {
    var root = Path.GetFullPath(localAppData) + Path.DirectorySeparatorChar;
    for (var current = path; current.StartsWith(root, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current) ?? "") {
      if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true;
    }
    return false;
  }
}
