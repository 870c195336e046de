/*
 * Installs and removes the GarsatorTunnel Windows service through sc.exe and ServiceController.
 * Install first runs Uninstall, so reinstalling replaces an existing service, then creates it to
 * start automatically as LocalSystem from the current executable, sets restart on failure and
 * starts it, stopping at the first sc step that fails. Uninstall stops the service if present,
 * runs each driver's crash cleanup, and deletes the service only if it existed. Both return a
 * process exit code.
 */
using System.ServiceProcess;

namespace TelbeLix;

internal static class ServiceSetup
{
    public const string ServiceName = "GarsatorTunnel";
    private const string DisplayName = "GARSATOR Tunnel";
    private const string Description = "Runs the GARSATOR VPN connection. The GARSATOR app asks it to connect and disconnect.";

    public static int Install()
    {
        var binary = Environment.ProcessPath!;
        Uninstall();
        string[][] steps = [
            ["create", ServiceName, "binPath=", $"\"{binary}\"", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", DisplayName],
            ["description", ServiceName, Description],
            ["failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/30000"],
            ["start", ServiceName],
        ];
        foreach (var step in steps)
        {
            var (code, text) = Machine.Run(Machine.System32("sc.exe"), step).GetAwaiter().GetResult();
            Console.WriteLine($"sc {step[0]}: {text}");
            // sc's nonzero exit code becomes the process exit code, and later steps are skipped.
            if (code != 0)
                return code;
        }
        using var controller = new ServiceController(ServiceName);
        try
        {
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            // Refresh rereads the status, so the message shows the state at timeout rather than a
            // cached one.
            controller.Refresh();
            Console.WriteLine($"{ServiceName} did not start: {controller.Status}");
            return 1;
        }
        Console.WriteLine($"{ServiceName} is running");
        return 0;
    }

    public static int Uninstall()
    {
        var had = true;
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                // A service still starting or stopping takes no stop request; the wait and the
                // delete below follow all the same.
                try { controller.Stop(); } catch (InvalidOperationException) { }
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
        catch (InvalidOperationException)
        {
            had = false; // not installed
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            // fall through to delete
        }
        // Runs even when the service was not installed.
        TelbeLix.Drivers.WireGuardDriver.CleanUpAfterCrash().GetAwaiter().GetResult();
        TelbeLix.Drivers.XrayDriver.CleanUpAfterCrash().GetAwaiter().GetResult();
        TelbeLix.Drivers.ProxyDriver.CleanUpAfterCrash().GetAwaiter().GetResult();
        TelbeLix.Drivers.AmneziaWgDriver.CleanUpAfterCrash().GetAwaiter().GetResult();
        // With no service there is nothing for sc to delete, so this counts as success once
        // cleanup has run.
        if (!had)
            return 0;
        var (code, text) = Machine.Run(Machine.System32("sc.exe"), ["delete", ServiceName]).GetAwaiter().GetResult();
        Console.WriteLine("sc delete: " + text);
        return code;
    }
}
