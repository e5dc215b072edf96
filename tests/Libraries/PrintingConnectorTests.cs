/*
 * Drives each printer connector from PrinterConnectorFactory against a local Python printer server
 * (PrinterStandIn), an FTPS server given by environment variables, or a plain folder, and checks
 * uploads, job control, status, listings and refusals. Each test makes its own TempDir and server
 * and disposes them, so tests share no state. In the theory the calls run in a fixed order: a job
 * must be uploaded and started before status, pause, resume and cancel have anything to report,
 * and the files are listed before one is deleted.
 */
using System.Net.Http;
using ModelLibrary.Printing.Connections;
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Tests.Printing;

public sealed class PrintingConnectorTests
{
    private const string Key = "secret-key";
    /// <summary>
    /// Sets a bed target of 60 (M140) and a nozzle target of 215 (M104); the theory expects
    /// GetStatusAsync to report these targets for the started job.
    /// </summary>
    private const string GCode = "; layer_height = 0.2\nM140 S60\nM104 S215\nG1 X10 Y10 Z0.2 E1\n";

    /// <summary>
    /// Each row gives the state text that server style reports while printing, while paused and
    /// after a cancel; case and wording differ per type, so the asserts compare against these
    /// values.
    /// </summary>
    [Theory]
    [InlineData(PrinterConnectionType.OctoPrint, "Printing", "Paused", "Operational")]
    [InlineData(PrinterConnectionType.Moonraker, "printing", "paused", "cancelled")]
    [InlineData(PrinterConnectionType.PrusaLink, "PRINTING", "PAUSED", "IDLE")]
    public async Task A_printer_server_takes_files_runs_the_job_and_reports_it(PrinterConnectionType type, string printing, string paused, string afterCancel)
    {
        using var temp = new TempDir();
        using var printer = new PrinterStandIn(temp.File("printer"), Key);
        var host = printer.Address;
        var connector = PrinterConnectorFactory.Create(type);

        await connector.TestConnectionAsync(host, Key);
        // This upload does not start a print, so only part.gcode becomes the current job;
        // stored.gcode is there to be listed and then deleted.
        await connector.UploadGCodeAsync(host, Key, temp.File("stored.gcode", GCode), startPrint: false);
        var reports = new List<TransferProgress>();
        // SynchronousProgress puts every report in the list before the await returns, so
        // reports[^1] is the final report and must be 100.
        await connector.UploadGCodeWithProgressAsync(host, Key, temp.File("part.gcode", GCode), startPrint: true, new SynchronousProgress(reports));
        Assert.Equal(100, reports[^1].Percent);

        var status = await connector.GetStatusAsync(host, Key);
        // One tuple compare checks the state, job name and both targets together.
        Assert.Equal((printing, "part.gcode", 215d, 60d), (status.State, status.CurrentJob, status.NozzleTargetC, status.BedTargetC));
        Assert.True(status.ProgressPercent > 0);
        await connector.PauseAsync(host, Key);
        Assert.Equal(paused, (await connector.GetStatusAsync(host, Key)).State);
        await connector.ResumeAsync(host, Key);
        Assert.Equal(printing, (await connector.GetStatusAsync(host, Key)).State);
        await connector.CancelJobAsync(host, Key);
        Assert.Equal(afterCancel, (await connector.GetStatusAsync(host, Key)).State);

        // A leading '/' is trimmed and the names sorted, so the comparison holds whether or not a
        // type lists paths with a slash.
        var files = (await connector.ListFilesAsync(host, Key)).Select(file => file.Path.TrimStart('/')).Order();
        Assert.Equal(["part.gcode", "stored.gcode"], files);
        // The PrusaLink connector is given a path with a leading slash, the others the bare name;
        // the check below looks in the server's storage folder directly.
        await connector.DeleteFileAsync(host, Key, type == PrinterConnectionType.PrusaLink ? "/stored.gcode" : "stored.gcode");
        Assert.False(File.Exists(Path.Combine(printer.Storage, "stored.gcode")));

        // Only the Moonraker row expects a history, a single entry for the job cancelled above;
        // the other types must throw NotSupportedException.
        if (type == PrinterConnectionType.Moonraker)
            Assert.Equal(("part.gcode", "cancelled"), (await connector.GetHistoryAsync(host, Key)).Select(entry => (entry.FileName, entry.State)).Single());
        else
            await Assert.ThrowsAsync<NotSupportedException>(() => connector.GetHistoryAsync(host, Key));
    }

    [Fact]
    public async Task Prusa_Connect_uploads_and_starts_through_the_address_in_the_profile()
    {
        using var temp = new TempDir();
        using var printer = new PrinterStandIn(temp.File("printer"), Key);
        var connector = PrinterConnectorFactory.Create(PrinterConnectionType.PrusaConnect);

        await connector.TestConnectionAsync(printer.Address, Key);
        await connector.UploadGCodeAsync(printer.Address, Key, temp.File("connect.gcode", GCode), startPrint: true);

        Assert.True(File.Exists(Path.Combine(printer.Storage, "connect.gcode")));
        // Reading status through the OctoPrint connector shows that startPrint: true started the
        // uploaded job.
        Assert.Equal("Printing", (await PrinterConnectorFactory.Create(PrinterConnectionType.OctoPrint).GetStatusAsync(printer.Address, Key)).State);
    }

    [Fact]
    public async Task Snapmaker_pairs_for_a_token_then_uploads_and_starts_with_it()
    {
        using var temp = new TempDir();
        // Started without an API key; this connector works with the token handed out by pairing.
        using var printer = new PrinterStandIn(temp.File("printer"));
        // The cast gives access to ConnectAndGetTokenAsync.
        var connector = (SnapmakerLubanConnector)PrinterConnectorFactory.Create(PrinterConnectionType.SnapmakerLuban);

        // An empty token asks for a new one; passing that token back must return the same token.
        var token = await connector.ConnectAndGetTokenAsync(printer.Address, string.Empty);
        Assert.Equal(token, await connector.ConnectAndGetTokenAsync(printer.Address, token));
        await connector.UploadGCodeAsync(printer.Address, token, temp.File("plain.gcode", GCode), startPrint: false);
        await connector.UploadGCodeAsync(printer.Address, token, temp.File("snap.gcode", GCode), startPrint: true);

        Assert.True(File.Exists(Path.Combine(printer.Storage, "plain.gcode")));
        // Status is read through the Moonraker connector with no key, to confirm that only the
        // upload with startPrint: true became the job.
        var status = await PrinterConnectorFactory.Create(PrinterConnectionType.Moonraker).GetStatusAsync(printer.Address, string.Empty);
        Assert.Equal(("printing", "snap.gcode"), (status.State, status.CurrentJob));
    }

    [Fact]
    public async Task Bambu_LAN_logs_in_with_the_access_code_and_uploads_over_FTPS()
    {
        // The FTPS stand-in is started by .ci/run (stubs/bambu-ftps.sh), with these settings.
        var port = Environment.GetEnvironmentVariable("BAMBU_FTPS_PORT") ?? "9990";
        // Each setting falls back to a default when its variable is unset; the access code is
        // passed to the connector as its key.
        var code = Environment.GetEnvironmentVariable("BAMBU_ACCESS_CODE") ?? "12345678";
        var root = Environment.GetEnvironmentVariable("BAMBU_FTPS_ROOT") ?? "/var/lib/bambu-ftps";
        using var temp = new TempDir();
        // A GUID-based name keeps runs apart in the server's shared root.
        var name = $"bambu-{Guid.NewGuid():N}.3mf";
        var connector = PrinterConnectorFactory.Create(PrinterConnectionType.BambuLan);

        await connector.TestConnectionAsync("127.0.0.1:" + port, code);
        await connector.UploadGCodeWithProgressAsync("127.0.0.1:" + port, code, temp.File(name, "plate"), startPrint: false);

        try
        {
            Assert.Equal("plate", File.ReadAllText(Path.Combine(root, name)));
        }
        finally
        {
            // Deletes the uploaded file from the server root even when the content check fails.
            File.Delete(Path.Combine(root, name));
        }
        // A wrong access code must fail with any exception, and status is not supported for this
        // type.
        await Assert.ThrowsAnyAsync<Exception>(() => connector.TestConnectionAsync("127.0.0.1:" + port, "wrong"));
        await Assert.ThrowsAsync<NotSupportedException>(() => connector.GetStatusAsync("127.0.0.1:" + port, code));
    }

    [Fact]
    public async Task Folder_export_copies_any_file_into_an_existing_folder()
    {
        using var temp = new TempDir();
        // The destination has to exist: TestConnectionAsync on a missing folder throws
        // DirectoryNotFoundException, as the last assert checks.
        var destination = Directory.CreateDirectory(temp.File("usb")).FullName;
        var connector = PrinterConnectorFactory.Create(PrinterConnectionType.FileTransfer);

        await connector.TestConnectionAsync(destination, string.Empty);
        // A .stl is used to show any file type is copied; the source then gets new content before
        // the second upload.
        await connector.UploadGCodeWithProgressAsync(destination, string.Empty, temp.File("part.stl", "first"), startPrint: false);
        await connector.UploadGCodeAsync(destination, string.Empty, temp.File("part.stl", "second"), startPrint: false);

        // Only one file may remain, holding the latest source bytes, so the second copy overwrites
        // the first.
        Assert.Equal([Path.Combine(destination, "part.stl")], Directory.GetFiles(destination));
        Assert.Equal(File.ReadAllBytes(temp.File("part.stl")), File.ReadAllBytes(Path.Combine(destination, "part.stl")));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => connector.TestConnectionAsync(temp.File("absent"), string.Empty));
    }

    [Fact]
    public async Task Connectors_report_refused_credentials_and_requests_they_cannot_serve()
    {
        using var temp = new TempDir();
        using var printer = new PrinterStandIn(temp.File("printer"), Key);
        var gcode = temp.File("a.gcode", GCode);

        var prusaLink = PrinterConnectorFactory.Create(PrinterConnectionType.PrusaLink);
        // The message checks pin the text shown for a rejected key and for pausing with no active
        // job.
        Assert.Contains("rejected the API key", (await Assert.ThrowsAsync<InvalidOperationException>(() => prusaLink.TestConnectionAsync(printer.Address, "wrong"))).Message);
        Assert.Contains("no active print job", (await Assert.ThrowsAsync<InvalidOperationException>(() => prusaLink.PauseAsync(printer.Address, Key))).Message);
        // An upload of a .txt file is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => prusaLink.UploadGCodeAsync(printer.Address, Key, temp.File("a.txt", ""), false));
        // The OctoPrint connector's failure is expected as HttpRequestException, not
        // InvalidOperationException.
        await Assert.ThrowsAsync<HttpRequestException>(() => PrinterConnectorFactory.Create(PrinterConnectionType.OctoPrint).TestConnectionAsync(printer.Address, "wrong"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => PrinterConnectorFactory.Create(PrinterConnectionType.PrusaConnect).UploadGCodeAsync(printer.Address, "", gcode, false));

        var snapmaker = new SnapmakerLubanConnector();
        // A token the server never issued is refused both at pairing, as the saved token, and at
        // upload.
        Assert.Contains("rejected the saved pairing token", (await Assert.ThrowsAsync<InvalidOperationException>(() => snapmaker.ConnectAndGetTokenAsync(printer.Address, "unknown"))).Message);
        Assert.Contains("rejected the pairing token", (await Assert.ThrowsAsync<InvalidOperationException>(() => snapmaker.UploadGCodeAsync(printer.Address, "unknown", gcode, false))).Message);

        // The factory throws for None instead of returning a connector.
        Assert.Throws<InvalidOperationException>(() => PrinterConnectorFactory.Create(PrinterConnectionType.None));
    }

    /// <summary>Records reports as they are made, unlike Progress&lt;T&gt;, which posts them later.</summary>
    private sealed class SynchronousProgress(List<TransferProgress> reports) : IProgress<TransferProgress>
    {
        /// <summary>
        /// Adds on the calling thread, so the list is complete when the upload's await completes.
        /// </summary>
        public void Report(TransferProgress value) => reports.Add(value);
    }
}
