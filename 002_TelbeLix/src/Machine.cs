using System.Diagnostics;

namespace TelbeLix;

/// <summary>
/// The machine as the service sees it: its folders, its log, and the system programs it runs
/// (sc, netsh, msiexec) with their outcome.
/// </summary>
internal static class Machine
{
    private static readonly object logGate = new();

    /// <summary>The folder TelbeLix.exe (and GARSATOR.exe beside it) was installed in.</summary>
    public static string InstallFolder => AppContext.BaseDirectory;

    /// <summary>The service's data folder under ProgramData.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GARSATOR");

    /// <summary>A folder under <see cref="Folder"/>, made if missing.</summary>
    public static string Sub(string name) => Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;

    /// <summary>A program in the system folder, always by its full path.</summary>
    public static string System32(string name) => Path.Combine(Environment.SystemDirectory, name);

    /// <summary>One line in the service's log; a log that cannot be written loses the line, not the service.</summary>
    public static void Log(string line)
    {
        lock (logGate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "service.log"), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Runs a program hidden and waits for it: its exit code and what it printed. A program
    /// that cannot be started answers -1 with the reason.</summary>
    public static async Task<(int Code, string Output)> Run(string exe, params string[] args)
    {
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync().ConfigureAwait(false);
            return (process.ExitCode, ((await output.ConfigureAwait(false)) + (await error.ConfigureAwait(false))).Trim());
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return (-1, $"{Path.GetFileName(exe)} could not start: {e.Message}");
        }
    }

    /// <summary>Like <see cref="Run"/>, for steps whose failure changes nothing: the outcome is only logged.</summary>
    public static async Task Try(string exe, params string[] args)
    {
        var (code, output) = await Run(exe, args).ConfigureAwait(false);
        if (code != 0) Log($"[sys] {Path.GetFileName(exe)} {string.Join(' ', args.Take(4))}: {code} {output}");
    }
}
