/*
 * Copies the legacy device credential into the v2 data directory once. It unprotects the
 * credential with the legacy scheme, protects it again with the v2 scheme, and reports the outcome
 * as a single migration event.
 */
namespace IxnoLia.PrintService;

using System.Security.Cryptography;
using System.Text;

public static partial class LegacyStateMigration {
  const string LegacyCredentialFile = "device-credential.bin";

  public static LegacyStateMigrationResult Migrate(
    string localAppData,
    string v2DataDirectory,
    bool legacyInstallDetected,
    Func<byte[], byte[]> unprotectLegacy,
    Func<byte[], byte[]> protectV2
  ) {
    var legacy = Path.Combine(localAppData, "IxnoLia", "PrintHelper", LegacyCredentialFile);
    var target = Path.Combine(v2DataDirectory, "helper-device-credential.bin");
    // No legacy install, or no legacy file, produces no event at all.
    if (!legacyInstallDetected || !File.Exists(legacy)) return new(false, []);
    // An existing v2 credential always wins over the legacy one.
    if (File.Exists(target)) return new(false, [CredentialEvent("v2_credential_retained")]);
    byte[]? clear = null;
    byte[]? protectedCredential = null;
    try {
      clear = unprotectLegacy(File.ReadAllBytes(legacy));
      var text = Encoding.UTF8.GetString(clear);
      // The length limit applies to the decoded UTF-8 text, not to the byte count.
      if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumCredentialTextLength) return new(false, [CredentialEvent("legacy_credential_invalid")]);
      protectedCredential = protectV2(clear);
      Directory.CreateDirectory(v2DataDirectory);
      // CreateNew never overwrites a target that appeared after the check above.
      using (var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) stream.Write(protectedCredential, 0, protectedCredential.Length);
      return new(true, [CredentialEvent("migrated")]);
    } catch (CryptographicException) {
      return new(false, [CredentialEvent("legacy_credential_unreadable")]);
    } finally {
      // Both buffers are zeroed on every path, early returns included.
      if (clear is not null) CryptographicOperations.ZeroMemory(clear);
      if (protectedCredential is not null) CryptographicOperations.ZeroMemory(protectedCredential);
    }
  }

  static LegacyMigrationEvent CredentialEvent(string result) =>
    new("LEGACY_CREDENTIAL_MIGRATION", LegacyCredentialFile, "credential", null, result);
}
