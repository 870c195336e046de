using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace TelbeLix;

/// Checks the Authenticode signature of an installer the updater was handed. Accepted solely when
/// it is both properly signed and from the expected publisher: checking only the certificate's
/// name would let a self-signed copy through, and checking only the signature would let one from
/// the wrong publisher through.
internal static class Authenticode
{
    /// What WinVerifyTrust is asked about. Only its size, the file and a no-UI request are set:
    /// the rest stay zero.
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// Whether the installer is validly signed at all -- the publisher's certificate is still
    /// trusted and nothing has changed since it was signed. This is what refuses a copy whose
    /// certificate carries the right name but which has no real signature.
    private static uint Verify(string path)
    {
        var file = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };

        // The native copy of the file info must outlive the WinVerifyTrust call, so it is
        // allocated before and freed only in the finally.
        var fileMem = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the block is fresh; writing the path string here
            // allocates native memory that DestroyStructure releases below.
            Marshal.StructureToPtr(file, fileMem, false);
            var trust = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,            // WTD_UI_NONE: never draws anything
                fdwRevocationChecks = 0,   // WTD_REVOKE_NONE
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = fileMem,
                dwStateAction = 0,         // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x1000,      // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // No window handle is passed, so nothing is shown on the service's session. Zero means
            // trusted; any other value is an error code that Check reports in hex.
            return WinVerifyTrust(nint.Zero, ref action, ref trust);
        }
        finally
        {
            // DestroyStructure frees the marshalled path string before the block itself is freed;
            // reversing these two lines would read freed memory.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileMem);
            Marshal.FreeHGlobal(fileMem);
        }
    }

    /// Whether this file is properly signed and its signer's name is exactly `publisher`.
    public static (bool, string) Check(string path, string publisher)
    {
        // The signature is checked first, so a certificate is only read from a file whose
        // signature already holds.
        var result = Verify(path);
        if (result != 0)
            return (false, $"the installer is not signed by a trusted certificate (0x{result:X8})");

        try
        {
            // CreateFromSignedFile gives the signing certificate; wrapping it in X509Certificate2
            // makes GetNameInfo available, and the using disposes it.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var signer = certificate.GetNameInfo(X509NameType.SimpleName, false);
            // Ordinal comparison: case or culture differences in the signer name count as a
            // different publisher.
            return string.Equals(signer, publisher, StringComparison.Ordinal)
                ? (true, "")
                : (false, $"the installer is signed by \"{signer}\", not \"{publisher}\"");
        }
        catch (CryptographicException e)
        {
            // An unreadable certificate is a rejection, never an exception to the caller.
            return (false, "the installer's certificate could not be read: " + e.Message);
        }
    }
}

/// Running something in the person's own session from the SYSTEM service. `CreateProcessAsUser`
/// needs the user's token, which WTSQueryUserToken hands out for the active console session.
internal static class UserSession
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint env);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        nint token, string applicationName, System.Text.StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags,
        nint environment, string currentDirectory, ref STARTUPINFO startupInfo,
        out PROCESS_INFORMATION processInformation);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);

    /// Starts `exe` with `args` under the interactive console user's token and environment, on
    /// that user's desktop. Returns false when no one is at the console, or (saying why in the
    /// log) when the token could not be had or the process could not be started.
    public static bool StartForConsoleUser(string exe, string? args = null)
    {
        var session = WTSGetActiveConsoleSessionId();
        // 0xFFFFFFFF is the value meaning no session is attached to the console, so nobody is
        // logged on there.
        if (session == 0xFFFFFFFF)
            return false;
        if (!WTSQueryUserToken(session, out var token))
        {
            Machine.Log($"[update] no user token for session {session} ({Marshal.GetLastWin32Error()})");
            return false;
        }
        try
        {
            // Without an environment block the process is started with a null environment instead
            // of failing.
            if (!CreateEnvironmentBlock(out var environment, token, false))
                environment = nint.Zero;
            try
            {
                var startup = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = "winsta0\\default",
                };
                // The command line repeats the quoted exe as its first token, since programs read
                // their arguments after it; with no args the application name alone is used.
                var command = args == null ? null : new System.Text.StringBuilder($"\"{exe}\" {args}");
                // 0x400 is CREATE_UNICODE_ENVIRONMENT, matching the UTF-16 block
                // CreateEnvironmentBlock produces.
                if (!CreateProcessAsUser(token, exe, command, nint.Zero, nint.Zero, false, 0x400,
                    environment, Path.GetDirectoryName(exe), ref startup, out var process))
                {
                    Machine.Log($"[update] CreateProcessAsUser failed ({Marshal.GetLastWin32Error()})");
                    return false;
                }
                // The process is not waited for; both handles are closed at once so they do not
                // leak.
                CloseHandle(process.hProcess);
                CloseHandle(process.hThread);
                return true;
            }
            finally
            {
                if (environment != nint.Zero)
                    DestroyEnvironmentBlock(environment);
            }
        }
        finally
        {
            // The token is closed on every path after it was obtained, including failures to start
            // the process.
            CloseHandle(token);
        }
    }
}
