/*
 * Runs the service's named pipe server, handing each connected client to a PipeSession that shares
 * the single TunnelController. The pipe's access list denies network logons, gives full control to
 * SYSTEM and administrators and read/write to interactive users. Beyond that, a client is served
 * only if its process executable sits directly in the install folder. The accept loop makes a
 * fresh pipe instance for every connection and ends when the stop token cancels the wait.
 */
using Microsoft.Extensions.Hosting;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Garsator.Core.Tunnel;

namespace TelbeLix;

// Only a client whose executable lies in the install folder is served.
internal sealed class PipeServer(TunnelController tunnel) : BackgroundService
{
    /// <summary>
    /// Gives the process id of the client connected to a server pipe handle; false means the lookup
    /// failed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            var pipe = Create();
            try
            {
                await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // This instance was never handed to a session, so it is disposed here before the
                // loop ends.
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            // Each connection is served on its own, so the next client can connect meanwhile.
            _ = Task.Run(async () =>
            {
                // The task owns the pipe from here and disposes it whether the caller is refused
                // or the session ends.
                await using (pipe)
                {
                    if (!CallerIsInstalled(pipe, out var who))
                    {
                        Machine.Log("[pipe] refused a caller outside the install folder: " + who);
                        return;
                    }
                    await new PipeSession(pipe, tunnel, Machine.Log).RunAsync(stop).ConfigureAwait(false);
                }
            });
        }
    }

    private static NamedPipeServerStream Create()
    {
        var access = new PipeSecurity();
        // Remote clients come in under Network and are kept out.
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // MaxAllowedServerInstances lets a new instance be created while earlier connections are
        // still being served.
        return NamedPipeServerStreamAcl.Create(
            PipeProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, access, HandleInheritability.None);
    }

    private static bool CallerIsInstalled(NamedPipeServerStream pipe, out string who)
    {
        who = "unknown";
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid))
            return false;
        try
        {
            // An exited process or an unreadable main module lands in the catch below and refuses
            // the caller.
            using var process = System.Diagnostics.Process.GetProcessById((int)pid);
            var image = process.MainModule?.FileName;
            who = $"{image} (pid {pid})";
            if (image == null)
                return false;
            // Both paths are normalized and stripped of trailing backslashes, then compared
            // case-insensitively: C:\App\x.exe against C:\App\ gives C:\App on both sides and
            // matches, while an executable in a subfolder of the install folder is refused.
            var folder = Path.GetFullPath(Path.GetDirectoryName(image)!).TrimEnd('\\');
            return string.Equals(folder, Path.GetFullPath(Machine.InstallFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
