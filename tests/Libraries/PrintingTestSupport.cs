/*
 * Locates the stubs folder and runs its Python printer server as a child process for the connector
 * tests. PrintingStubs finds the folder once, when first used; PrinterStandIn starts the server,
 * reads the port from its first output line and kills the whole process tree on Dispose.
 */
using System.Diagnostics;

namespace ModelLibrary.Tests.Printing;

internal static class PrintingStubs
{
    /// <summary>The checkout's stubs/ folder, found above the test binaries.</summary>
    public static string Folder { get; } = Find();

    public static string Slicer => Path.Combine(Folder, "slicer.py");

    private static string Find()
    {
        // Walks from the test binary folder through each parent and takes the first holding
        // stubs/printer_server.py.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "stubs", "printer_server.py"))) return Path.Combine(directory.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/ was not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>The printer stand-in (stubs/printer_server.py), started on a free loopback port.</summary>
internal sealed class PrinterStandIn : IDisposable
{
    private readonly Process _process;

    public PrinterStandIn(string storage, string apiKey = "", double pairDelaySeconds = 1)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        // ArgumentList passes each value apart, so paths with spaces need no quoting; the
        // invariant culture keeps a dot as the decimal point.
        foreach (var argument in new[] { Path.Combine(PrintingStubs.Folder, "printer_server.py"), "--storage", storage, "--api-key", apiKey, "--pair-delay", pairDelaySeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The printer stand-in did not start.");
        Address = "http://127.0.0.1:" + line.Split(' ')[1];
        Storage = storage;
    }

    public string Address { get; }
    public string Storage { get; }

    public void Dispose()
    {
        // The server is killed and awaited before disposal; being declared after the TempDir, it
        // is disposed before the folder holding its storage.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
