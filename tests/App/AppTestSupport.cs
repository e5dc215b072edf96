/*
 * Test helpers that take the place of the app's outside world. TempFolder gives each test its own
 * directory, and StandIn runs a Python script as a child process on loopback and hands out clients
 * aimed at it. The two memory stores keep licence and trial state in a plain property the test can
 * read or plant. TestClock returns whatever time the test sets, and tests pass its Read method to
 * a manager as the clock, so moving Now moves the manager's time too.
 */
using System.Diagnostics;
using ModelLibrary.App.Licensing;

namespace ModelLibrary.App.Tests;

/// <summary>A temporary folder the test writes its inputs to; deleted on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests running in parallel from sharing a folder; the directory
    /// exists as soon as the object is built.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ml-app-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Combine(string name) => Path.Combine(Root, name);

    public void Dispose()
    {
        // Only IOException is swallowed, for example a file still held open, so other failures
        // still surface.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>One of the stand-ins of stubs/app_servers.py (license, trial or update) on loopback.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;

    public StandIn(string kind, params string[] arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(FindStubs(), "app_servers.py"), kind }.Concat(arguments))
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        // ReadLine blocks until the script prints its first line, so the constructor returns only
        // once the server has answered.
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The stand-in did not start.");
        Address = new Uri("http://127.0.0.1:" + line.Split(' ')[1] + "/");
    }

    public Uri Address { get; }

    public HttpClient Client() => new() { BaseAddress = Address, Timeout = TimeSpan.FromSeconds(10) };

    public void Dispose()
    {
        // Killing the whole tree also ends any child the script started; WaitForExit reaps it
        // before the handle is disposed.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }

    private static string FindStubs()
    {
        // Walks up from the test output folder toward the root, so the script is found at any
        // build depth.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "stubs", "app_servers.py"))) return Path.Combine(directory.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/ was not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>The licence state in memory, in place of the DPAPI file.</summary>
internal sealed class MemoryLicenseStore : ILicenseStateStore
{
    public LicenseState? State { get; set; }

    public LicenseState? Load() => State;

    public void Save(LicenseState state) => State = state;

    public void Clear() => State = null;
}

/// <summary>The trial state in memory, in place of the DPAPI files.</summary>
internal sealed class MemoryTrialStore : ITrialStateStore
{
    public TrialState? State { get; set; }

    public TrialState? Load() => State;

    public void Save(TrialState state) => State = state;

    public string GetOrCreateInstallationId() => "installation-1";
}

/// <summary>A clock the test moves by hand.</summary>
internal sealed class TestClock
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset Read() => Now;
}
