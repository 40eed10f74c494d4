/*
 * Moves the old helper's per-user state into the v2 data directory on Windows and can undo the
 * credential file it may create. The public Migrate binds DPAPI at current-user scope: legacy
 * bytes are unprotected with no extra entropy, and new bytes are protected with V2Entropy. Both
 * functions are passed to the overload that takes them. The records carry recognized startup
 * entries, process snapshots, per-item events, and whether a credential file was written.
 */
namespace IxnoLia.PrintService;

using System.Security.Cryptography;
using System.Text;

public sealed record LegacyRunEntry(string Name, string Command, string OwnedPath, string Category, string Version);
public sealed record LegacyProcess(int Id, string Name, string ExecutablePath, string CommandLine, int SessionId);

public sealed record LegacyMigrationEvent(string Code, string ValueName, string Category, string Version, string Result);

public sealed record LegacyStateMigrationResult(bool CredentialCreated, IReadOnlyList<LegacyMigrationEvent> Events);

public static partial class LegacyStateMigration {
  const int MaximumCredentialTextLength = 16 * 1024;
  /// <summary>
  /// Entropy passed to Protect; bytes protected with it can only be unprotected by supplying the
  /// same entropy again.
  /// </summary>
  static readonly byte[] V2Entropy = Encoding.UTF8.GetBytes("IxnoLia.Helper.DeviceCredential.v1");

  public static LegacyStateMigrationResult Migrate(
    string localAppData,
    string v2DataDirectory,
    bool legacyInstallDetected
  ) {
    if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
    return Migrate(
      localAppData,
      v2DataDirectory,
      legacyInstallDetected,
      bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser),
      bytes => ProtectedData.Protect(bytes, V2Entropy, DataProtectionScope.CurrentUser)
    );
  }

  public static void RollbackCreatedCredential(string v2DataDirectory, LegacyStateMigrationResult result) {
    // Deletes the credential file only when the result reports it was created; otherwise nothing
    // is touched.
    if (!result.CredentialCreated) return;
    var path = Path.Combine(v2DataDirectory, "helper-device-credential.bin");
    if (File.Exists(path)) File.Delete(path);
  }
}
