/*
 * Checks a file's Authenticode signature with WinVerifyTrust, without UI and with revocation
 * checked across the whole chain, and on success returns valid plus the signer certificate's
 * simple name. A missing file, a non-Windows platform or any non-zero result gives invalid with no
 * signer.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace IxnoLia.PrintService;

/// <summary>Authenticode through WinVerifyTrust; off Windows nothing vouches for a file, so it is never valid there.</summary>
public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public AuthenticodeVerification Verify(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return new(false, null);
        var file = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
        // WinTrustData refers to the file info by pointer, so it is marshalled to unmanaged
        // memory. DestroyStructure frees the marshalled path string before FreeHGlobal frees the
        // block.
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            // StateAction stays zero, so WinVerifyTrust keeps no state between calls and needs no
            // closing call.
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                UIChoice = 2, // WTD_UI_NONE
                RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1, // WTD_CHOICE_FILE
                FileInfo = filePointer
            };
            var action = GenericVerifyV2;
            // Zero is success; every other code is reported the same way, so unsigned and
            // untrusted files look alike to the caller.
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return new(false, null);
        }
        finally
        {
            Marshal.DestroyStructure(filePointer, typeof(WinTrustFileInfo));
            Marshal.FreeHGlobal(filePointer);
        }
        using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        return new(true, certificate.GetNameInfo(X509NameType.SimpleName, false));
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Both structs are read by native code, so their field order and sizes must keep to the native
    /// layouts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UIContext;
        public IntPtr SignatureSettings;
    }
}
