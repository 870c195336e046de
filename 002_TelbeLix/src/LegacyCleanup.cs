/*
 * Removes the separately installed WireGuard app when a marker file in the machine folder asks for
 * it, unless its Configurations folder holds any file. RunPendingAsync checks the marker, then
 * that folder, then finds the app's product code in the 64-bit Uninstall registry key and has
 * msiexec remove it silently. Past the marker check, the marker is deleted on every path, so each
 * request is acted on once.
 */
using Microsoft.Win32;

namespace TelbeLix;

// Once the marker has been left, the WireGuard app is removed, but only while it holds no tunnels
// of its own.
internal static class LegacyCleanup
{
    public static string Marker => Path.Combine(Machine.Folder, "remove-wireguard-app");

    public static async Task RunPendingAsync()
    {
        if (!File.Exists(Marker))
            return;
        try
        {
            // Tunnels the person added live in Configurations, so a non-empty folder keeps the app.
            var configurations = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "Data", "Configurations");
            if (Directory.Exists(configurations) && Directory.EnumerateFiles(configurations).Any())
            {
                Machine.Log("[legacy] WireGuard kept: it holds tunnels the person added");
                return;
            }
            var productCode = WireGuardProductCode();
            if (productCode == null)
            {
                Machine.Log("[legacy] WireGuard app not installed");
                return;
            }
            // Quiet uninstall by product code with no reboot; the exit code is logged, not
            // checked.
            var (code, text) = await Machine.Run(Machine.System32("msiexec.exe"), ["/x", productCode, "/qn", "/norestart"]).ConfigureAwait(false);
            Machine.Log($"[legacy] removed the WireGuard app 1.x installed: msiexec {code} {text}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Machine.Log("[legacy] WireGuard check failed, app kept: " + error.Message);
        }
        finally
        {
            // A delete failing with IOException is ignored and leaves the marker for a later run.
            try { File.Delete(Marker); } catch (IOException) { }
        }
    }

    private static string? WireGuardProductCode()
    {
        using var uninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstall == null)
            return null;
        foreach (var name in uninstall.GetSubKeyNames())
        {
            using var key = uninstall.OpenSubKey(name);
            // Matches only a subkey named in braces, as MSI product codes are, whose DisplayName
            // is exactly WireGuard.
            if (key?.GetValue("DisplayName") is string display && display == "WireGuard" && name.StartsWith('{') && name.EndsWith('}'))
                return name;
        }
        return null;
    }
}
