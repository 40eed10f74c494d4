/*
 * Finds and removes the per-user autostart entries and Chrome native-messaging host registrations
 * left by the legacy Helper, and stops its leftover processes. A snapshot is captured first and
 * records the exact values found. RemoveAfterHealthyInstall deletes only entries whose current
 * value still matches that record, and RestoreIfAbsent puts back any recorded value that is now
 * missing, so each can undo the other. LegacyProcessStopper lists node.exe and powershell.exe
 * processes through WMI and kills those that IsOwnedProcess accepts.
 */
namespace IxnoLia.PrintService;

using System.Diagnostics;
using System.Management;
using Microsoft.Win32;

public sealed class LegacyRegistrationSnapshot {
  const string HostsKey = @"Software\Google\Chrome\NativeMessagingHosts";
  readonly IReadOnlyList<(string Name, string Manifest)> nativeHosts;

  LegacyRegistrationSnapshot(IReadOnlyList<LegacyRunEntry> startupEntries, IReadOnlyList<(string Name, string Manifest)> nativeHosts) {
    StartupEntries = startupEntries;
    this.nativeHosts = nativeHosts;
  }

  public IReadOnlyList<LegacyRunEntry> StartupEntries { get; }
  public int StartupCount => StartupEntries.Count;
  public int NativeHostCount => nativeHosts.Count;

  public static LegacyRegistrationSnapshot Capture(string localAppData) {
    // Only the two known Run value names are read, and only values that RecognizedRunEntry accepts
    // become entries.
    var entries = new[] { LegacyHelperMigration.TrayRunName, LegacyHelperMigration.DirectRunName }
      .Select(name => LegacyHelperMigration.RecognizedRunEntry(name, WindowsUserRegistration.Read(WindowsUserRegistration.RunKey, name), localAppData))
      .OfType<LegacyRunEntry>().ToList();
    // The trailing separator keeps the prefix match inside the legacy folder. For example, a
    // manifest under a sibling folder named PrintHelper2 doesn't match.
    var legacyRoot = Path.GetFullPath(Path.Combine(localAppData, "IxnoLia", "PrintHelper")) + Path.DirectorySeparatorChar;
    using var hosts = Registry.CurrentUser.OpenSubKey(HostsKey);
    // The prefix match ignores case, and a host with no manifest value is excluded.
    var nativeHosts = (hosts?.GetSubKeyNames() ?? [])
      .Select(name => (Name: name, Manifest: new WindowsUserRegistration(name).NativeHostManifest))
      .Where(host => host.Manifest?.StartsWith(legacyRoot, StringComparison.OrdinalIgnoreCase) == true)
      .Select(host => (host.Name, host.Manifest!)).ToList();
    return new(entries, nativeHosts);
  }

  public IEnumerable<LegacyMigrationEvent> RemoveAfterHealthyInstall() {
    var events = new List<LegacyMigrationEvent>();
    // An entry whose command has changed since capture is left untouched.
    foreach (var entry in StartupEntries.Where(entry => WindowsUserRegistration.Read(WindowsUserRegistration.RunKey, entry.Name) == entry.Command)) {
      WindowsUserRegistration.Write(WindowsUserRegistration.RunKey, entry.Name, null);
      events.Add(new("LEGACY_AUTOSTART_REMOVED", entry.Name, entry.Category, entry.Version, "removed"));
    }
    foreach (var host in nativeHosts) {
      var registration = new WindowsUserRegistration(host.Name);
      // A host re-registered with a different manifest since capture is skipped.
      if (registration.NativeHostManifest != host.Manifest) continue;
      registration.NativeHostManifest = null;
      events.Add(new("LEGACY_NATIVE_HOST_REMOVED", host.Name, "native_host", null, "removed"));
    }
    return events;
  }

  public void RestoreIfAbsent() {
    // Only missing values are restored. A value written since capture is never overwritten.
    foreach (var entry in StartupEntries.Where(entry => WindowsUserRegistration.Read(WindowsUserRegistration.RunKey, entry.Name) == null))
      WindowsUserRegistration.Write(WindowsUserRegistration.RunKey, entry.Name, entry.Command);
    foreach (var host in nativeHosts) {
      var registration = new WindowsUserRegistration(host.Name);
      if (registration.NativeHostManifest == null) registration.NativeHostManifest = host.Manifest;
    }
  }
}

public static class LegacyProcessStopper {
  public static IEnumerable<LegacyMigrationEvent> StopOwned(IReadOnlyCollection<LegacyRunEntry> entries, string localAppData) {
    var events = new List<LegacyMigrationEvent>();
    // With no recognized entries, WMI isn't queried and no process is stopped.
    if (entries.Count == 0) return events;
    var session = Process.GetCurrentProcess().SessionId;
    using var searcher = new ManagementObjectSearcher(
      "SELECT ProcessId, Name, ExecutablePath, CommandLine, SessionId FROM Win32_Process WHERE Name = 'node.exe' OR Name = 'powershell.exe'");
    foreach (ManagementObject row in searcher.Get()) {
      using (row) {
        var process = new LegacyProcess(Convert.ToInt32(row["ProcessId"]), (string)row["Name"], row["ExecutablePath"] as string, row["CommandLine"] as string, Convert.ToInt32(row["SessionId"]));
        // IsOwnedProcess decides ownership from the entries, the legacy folder and this process's
        // session id.
        if (!LegacyHelperMigration.IsOwnedProcess(process, entries, localAppData, session)) continue;
        try {
          using var running = Process.GetProcessById(process.Id);
          running.Kill();
          // Waits up to five seconds for the process to exit. The stopped event is recorded
          // whether or not it has exited by then.
          running.WaitForExit(5000);
          events.Add(new("LEGACY_PROCESS_STOPPED", process.Name, "process", null, "stopped"));
        } catch (Exception error) when (error is ArgumentException or InvalidOperationException) {
          // A process that is already gone, or that exits between the query and the kill, is
          // reported as already_exited instead of failing the run.
          events.Add(new("LEGACY_PROCESS_STOPPED", process.Name, "process", null, "already_exited"));
        }
      }
    }
    return events;
  }
}
