/*
 * Checks a downloaded update file before use through native Windows calls. MsiPlatform reads the
 * target platform stored in an .msi package's summary information, and Matches compares that
 * string with the running OS architecture. AuthenticodeVerifier runs a WinTrust signature check
 * and then reads the signer certificate's subject. Both report failure as values rather than
 * exceptions: Read returns null with a detail string, and Verify returns a Result whose Trusted is
 * false. Native handles and unmanaged buffers are released in finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Torderio.Service.Update;

/// <summary>
/// Reads the target platform of an .msi installer and checks it against the
/// architecture of the running operating system.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MsiPlatform
{
    private const uint PidTemplate = 7;   // PID_TEMPLATE: "<platform>;<language-ids>"
    private const uint VtLpstr = 30;      // property value holds an ANSI string
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234;

    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetSummaryInformationW", ExactSpelling = true)]
    private static extern uint MsiGetSummaryInformationW(
        uint hDatabase, string szDatabasePath, uint uiUpdateCount, out uint phSummaryInfo);

    /// <summary>
    /// The call fills the StringBuilder. pcchValueBuf goes in as the buffer size in characters and
    /// comes back as the string length.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiSummaryInfoGetPropertyW", ExactSpelling = true)]
    private static extern uint MsiSummaryInfoGetPropertyW(
        uint hSummaryInfo, uint uiProperty, out uint puiDataType,
        out int piValue, out FILETIME pftValue, StringBuilder szValueBuf, ref uint pcchValueBuf);

    [DllImport("msi.dll", EntryPoint = "MsiCloseHandle", ExactSpelling = true)]
    private static extern uint MsiCloseHandle(uint hAny);

    /// <summary>Architecture the .msi must target, e.g. "x64", "Arm64" or, on 32-bit x86, "Intel".</summary>
    public static string Required
    {
        get
        {
            // X64, Arm64 and X86 map to the platform tokens used in an .msi Template property. Any
            // other architecture falls back to its enum name, which Matches compares without
            // regard to case.
            return RuntimeInformation.OSArchitecture switch
            {
                System.Runtime.InteropServices.Architecture.X64 => "x64",
                System.Runtime.InteropServices.Architecture.Arm64 => "Arm64",
                System.Runtime.InteropServices.Architecture.X86 => "Intel",
                var other => other.ToString(),
            };
        }
    }

    /// <summary>
    /// Reads the target platform from the .msi summary information stream.
    /// Returns null (with <paramref name="detail"/> populated) on any failure -
    /// callers must treat that as "cannot verify, do not install".
    /// </summary>
    public static string? Read(string msiPath, out string detail)
    {
        // db stays 0 until the open succeeds, so the finally block closes only a handle that was
        // actually obtained.
        uint db = 0;
        try
        {
            // Database handle 0 together with a path opens the summary stream straight from the
            // file. An update count of 0 opens it read-only.
            uint rc = MsiGetSummaryInformationW(0, msiPath, 0, out db);
            if (rc != ErrorSuccess) { detail = $"MsiGetSummaryInformation failed ({rc})"; return null; }

            var buf = new StringBuilder(64);
            uint size = (uint)buf.Capacity;
            rc = MsiSummaryInfoGetPropertyW(db, PidTemplate, out uint dataType,
                out int _, out FILETIME _, buf, ref size);
            // On ERROR_MORE_DATA, size returns the needed length without the terminator, so the
            // buffer grows to size+1 and the call is retried once. For example, a 100-character
            // template gives size 100 and a capacity of at least 101.
            if (rc == ErrorMoreData)
            {
                buf.EnsureCapacity((int)size + 1);
                size = (uint)buf.Capacity;
                rc = MsiSummaryInfoGetPropertyW(db, PidTemplate, out dataType,
                    out int _, out FILETIME _, buf, ref size);
            }
            if (rc != ErrorSuccess) { detail = $"MsiSummaryInfoGetProperty(template) failed ({rc})"; return null; }
            // Rejects a Template property stored as a non-string type, because the buffer would
            // then hold no text.
            if (dataType != VtLpstr) { detail = $"template property has type {dataType}, not a string"; return null; }

            var template = buf.ToString();
            // "x64;1033" yields "x64", and "Intel,x64;1033" yields "Intel,x64" for Matches to
            // split. A template with no ';' is used whole.
            var platform = template.Split(';')[0].Trim();
            if (platform.Length == 0) { detail = $"template '{template}' names no platform"; return null; }

            // On success, detail carries the full template string.
            detail = template;
            return platform;
        }
        catch (Exception ex)
        {
            // Exceptions become null plus type and message, the same shape as a failed native
            // call.
            detail = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
        finally
        {
            if (db != 0) MsiCloseHandle(db);
        }
    }

    /// <summary>True when <paramref name="platform"/> (possibly "a,b" multi-platform) includes the required one.</summary>
    public static bool Matches(string platform)
    {
        // On x64, "Intel,x64" splits into "Intel" and "x64", and the second part matches. An empty
        // platform gives one empty part and returns false.
        foreach (var part in platform.Split(','))
            if (string.Equals(part.Trim(), Required, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

/// <summary>
/// Authenticode signature check for a downloaded update file, using the generic
/// WinTrust verification action without online revocation checks.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class AuthenticodeVerifier
{
    /// <summary>
    /// The sequential layout must mirror the native structure field for field, because WinTrust
    /// reads it from raw memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Fields not set below stay zero or IntPtr.Zero. cbStruct gives WinTrust the size of the
    /// structure as marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_SAFER_FLAG = 0x100;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    // 00AAC56B-CD44-11d0-8CC2-00C04FC295EE - generic Authenticode verification.
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// SignerSubject is set only when Trusted is true. Detail explains any rejection.
    /// </summary>
    public readonly record struct Result(bool Trusted, string? SignerSubject, string Detail);

    public static Result Verify(string path)
    {
        try
        {
            int status = WinVerifyTrustFile(path);
            // Any nonzero status rejects the file, and the certificate is read only after trust
            // succeeds.
            if (status != 0) return new Result(false, null, $"WinVerifyTrust returned 0x{status:X8}");

            string? signer = null;
            // A file that passes WinTrust but whose signing certificate cannot be extracted is
            // still rejected.
            try { using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); signer = cert.Subject; }
            catch (Exception ex) { return new Result(false, null, "signature trusted but signer certificate unreadable: " + ex.Message); }

            return new Result(true, signer, "ok");
        }
        catch (Exception ex)
        {
            return new Result(false, null, "verification threw: " + ex.Message);
        }
    }

    private static int WinVerifyTrustFile(string path)
    {
        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        // A window handle of -1 tells WinVerifyTrust that no interactive user is present, so it
        // shows no UI.
        IntPtr noInteractiveUser = new(-1);            // INVALID_HANDLE_VALUE
        // The path, file info and data structures are copied to unmanaged memory because
        // WINTRUST_DATA holds raw pointers to them. All three are freed in the finally block.
        IntPtr pathPtr = Marshal.StringToCoTaskMemUni(path);
        IntPtr fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        IntPtr dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = pathPtr,
            }, fileInfoPtr, false);

            // The flags request no UI and no revocation checks. Only cached URL retrieval is
            // allowed.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG | WTD_CACHE_ONLY_URL_RETRIEVAL,
            };
            Marshal.StructureToPtr(data, dataPtr, false);

            // The VERIFY action leaves provider state in hWVTStateData. That state must be
            // released by a second call with the CLOSE action.
            int status = WinVerifyTrust(noInteractiveUser, ref action, dataPtr);
            // The structure is read back to pick up the state handle that WinTrust wrote, before
            // it is reused for the CLOSE call.
            data = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(data, dataPtr, false);
            // The CLOSE call's return value is ignored. The status from the VERIFY call is the
            // result.
            WinVerifyTrust(noInteractiveUser, ref action, dataPtr);

            return status;
        }
        finally
        {
            // The buffers are freed only after both calls, since the CLOSE call still reads them.
            Marshal.FreeCoTaskMem(dataPtr);
            Marshal.FreeCoTaskMem(fileInfoPtr);
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }
}
