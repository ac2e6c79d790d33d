/*
 * Checks that a file has an Authenticode signature Windows trusts and that the signing
 * certificate's simple name matches an expected publisher exactly, throwing otherwise. Verify
 * first asks WinVerifyTrust to validate the file, then reads the signer certificate from the file
 * and compares names ordinally. VerifyWindowsTrust builds the native file and trust structures,
 * runs a verify action, and always follows it with a close action. The offline flag turns off
 * revocation checking and limits URL retrieval to the cache.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ZenroRex.Services;

internal static class AuthenticodeVerifier
{
    /// <summary>
    /// Throws PlatformNotSupportedException off Windows and InvalidDataException for a rejected
    /// signature or a publisher mismatch; it returns normally only when both checks pass.
    /// </summary>
    public static void Verify(string filePath, string expectedPublisher, bool offline = false)
    {
        if (!OperatingSystem.IsWindows())
        { throw new PlatformNotSupportedException("Authenticode verification requires Windows."); }

        // The trust check runs first, so the publisher name is read only from a signature Windows
        // has accepted.
        VerifyWindowsTrust(filePath, offline);
        using X509Certificate certificate = X509Certificate.CreateFromSignedFile(filePath);
        using X509Certificate2 certificate2 = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        string publisher = certificate2.GetNameInfo(X509NameType.SimpleName, false);
        // Ordinal comparison: a publisher that differs from the expected name only in letter case
        // still fails.
        if (!string.Equals(publisher, expectedPublisher, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Artifact publisher was '{publisher}', expected '{expectedPublisher}'.");
        }
    }

    private static void VerifyWindowsTrust(string filePath, bool offline)
    {
        WinTrustFileInfo fileInfo = new()
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = filePath,
        };
        // The file info goes into CoTaskMem because the trust structure refers to it only by
        // pointer.
        IntPtr filePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // fDeleteOld is false because the newly allocated block holds no earlier structure to
            // free.
            Marshal.StructureToPtr(fileInfo, filePointer, fDeleteOld: false);
            WinTrustData trustData = new()
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WinTrustDataUiChoice.None,
                RevocationChecks = offline
                    ? WinTrustDataRevocationChecks.None
                    : WinTrustDataRevocationChecks.WholeChain,
                UnionChoice = WinTrustDataUnionChoice.File,
                FileInfoPointer = filePointer,
                StateAction = WinTrustDataStateAction.Verify,
                ProviderFlags = offline
                    ? WinTrustDataProviderFlags.RevocationCheckNone |
                      WinTrustDataProviderFlags.CacheOnlyUrlRetrieval
                    : WinTrustDataProviderFlags.RevocationCheckChainExcludeRoot,
                UiContext = WinTrustDataUiContext.Execute,
            };
            // The return value is a status code; anything but zero is reported in hex in the
            // exception.
            uint result = WinVerifyTrust(
                new IntPtr(-1), WinTrustActionGenericVerifyV2, ref trustData);
            try
            {
                if (result != ErrorSuccess)
                {
                    throw new InvalidDataException(
                        $"Windows rejected the artifact Authenticode signature (0x{result:X8}).");
                }
            }
            finally
            {
                // The close action releases the state the verify call kept; being in finally, it
                // runs even when the signature was rejected.
                trustData.StateAction = WinTrustDataStateAction.Close;
                WinVerifyTrust(new IntPtr(-1), WinTrustActionGenericVerifyV2, ref trustData);
            }
        }
        finally
        {
            // DestroyStructure frees the native string marshalled for FilePath before the block
            // itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeCoTaskMem(filePointer);
        }
    }

    /// <summary>
    /// The Guid is marshalled as LPStruct, so the native side receives a pointer to it.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(
        IntPtr windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        ref WinTrustData trustData);

    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint ErrorSuccess = 0;

    [Flags]
    private enum WinTrustDataProviderFlags : uint
    {
        RevocationCheckNone = 0x10,
        CacheOnlyUrlRetrieval = 0x1000,
        RevocationCheckChainExcludeRoot = 0x80,
    }

    private enum WinTrustDataUiChoice : uint { None = 2 }
    private enum WinTrustDataRevocationChecks : uint { None = 0, WholeChain = 1 }
    private enum WinTrustDataUnionChoice : uint { File = 1 }
    private enum WinTrustDataStateAction : uint { Verify = 1, Close = 2 }
    private enum WinTrustDataUiContext : uint { Execute = 0 }

    /// <summary>
    /// Sequential layout and field order must match the native structure, and StructSize reports
    /// its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    /// <summary>
    /// Field order and widths must match the native trust-data structure exactly, since it is
    /// passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public WinTrustDataUiChoice UiChoice;
        public WinTrustDataRevocationChecks RevocationChecks;
        public WinTrustDataUnionChoice UnionChoice;
        public nint FileInfoPointer;
        public WinTrustDataStateAction StateAction;
        public nint StateData;
        public nint UrlReference;
        public WinTrustDataProviderFlags ProviderFlags;
        public WinTrustDataUiContext UiContext;
        public nint SignatureSettings;
    }
}
