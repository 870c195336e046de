/*
 * Chooses the process's role from its arguments: host one tunnel config under /wireguard or
 * /amneziawg, install or remove the service, or otherwise run as the Windows service hosting
 * TunnelController and PipeServer.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TelbeLix;

static class Program
{
    static int Main(string[] args)
    {
        if (args is { Length: 2 } && args[0] == "/wireguard")
            return WireGuardHost.Run(args[1]) ? 0 : 1;
        if (args is { Length: 2 } && args[0] == "/amneziawg")
            return TelbeLix.Drivers.AmneziaWgHost.Run(args[1]) ? 0 : 1;

        if (args is { Length: 1 } && args[0] == "--install")
            return ServiceSetup.Install();
        if (args is { Length: 1 } && args[0] == "--uninstall")
            return ServiceSetup.Uninstall();

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceSetup.ServiceName);
        builder.Services.AddSingleton<TunnelController>();
        // Registered as a singleton first, so the hosted service and PipeServer use the same
        // TunnelController.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TunnelController>());
        builder.Services.AddHostedService<PipeServer>();
        builder.Build().Run();
        return 0;
    }
}
