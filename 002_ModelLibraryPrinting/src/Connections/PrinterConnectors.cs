/*
 * Two connectors derived from PrinterConnectorBase turn the same printer operations into HTTP
 * calls against two different server APIs: connection test, G-code upload with optional progress,
 * status, pause/resume/cancel, file listing and deletion, plus job history for MoonrakerConnector.
 * Every operation builds its own client with the inherited CreateClient(apiKey), uses it for one
 * exchange and disposes it, so the connectors hold no state and need no call order. Replies are
 * read as JSON and mapped through inherited helpers (GetString, GetDouble, GetLong, Seconds, Unix)
 * into PrinterStatus, PrinterFile and PrintHistoryEntry records.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace ModelLibrary.Printing.Connections;

/// <summary>
/// Upload progress snapshot; Percent is clamped to 0–100 and is 0 whenever TotalBytes is zero or
/// negative.
/// </summary>
public sealed record TransferProgress(long BytesTransferred, long TotalBytes)
{
    /// <summary>
    /// For example, 512 of 2048 bytes gives 25, while 3000 of 2048 would give about 146 and is
    /// clamped to 100.
    /// </summary>
    public double Percent => TotalBytes > 0 ? Math.Clamp(BytesTransferred * 100d / TotalBytes, 0, 100) : 0;
}

public sealed class OctoPrintConnector : PrinterConnectorBase
{
    /// <summary>
    /// The connection counts as working only if GET /api/version returns a 2xx status; otherwise
    /// EnsureSuccessStatusCode throws HttpRequestException.
    /// </summary>
    public override async Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    { using var client = CreateClient(apiKey); using var response = await client.GetAsync(BuildUri(hostAddress, "/api/version"), cancellationToken); response.EnsureSuccessStatusCode(); }

    /// <summary>
    /// Both upload overloads go through UploadCoreAsync; this one passes a null progress reporter.
    /// </summary>
    public override Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, null, cancellationToken);

    public override Task UploadGCodeWithProgressAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, progress, cancellationToken);

    /// <summary>
    /// Sends the multipart body built by CreateUpload to /api/files/local, adding a "select" field
    /// that is always true and a "print" field that follows startPrint.
    /// </summary>
    private static async Task UploadCoreAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        using var client = CreateClient(apiKey);
        using var content = CreateUpload(gcodePath, progress); content.Add(new StringContent("true"), "select"); content.Add(new StringContent(startPrint ? "true" : "false"), "print");
        using var response = await client.PostAsync(BuildUri(hostAddress, "/api/files/local"), content, cancellationToken); response.EnsureSuccessStatusCode();
    }

    public override async Task<PrinterStatus> GetStatusAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        // Both GET requests are started before either is awaited, so they run concurrently on the
        // same client.
        var jobTask = client.GetAsync(BuildUri(hostAddress, "/api/job"), cancellationToken);
        var printerTask = client.GetAsync(BuildUri(hostAddress, "/api/printer"), cancellationToken);
        await Task.WhenAll(jobTask, printerTask);
        // Both tasks have already completed after WhenAll, so these awaits only unwrap the
        // responses so they can be disposed.
        using var jobResponse = await jobTask; using var printerResponse = await printerTask;
        using var job = JsonDocument.Parse(await jobResponse.Content.ReadAsStringAsync(cancellationToken));
        using var printer = JsonDocument.Parse(await printerResponse.Content.ReadAsStringAsync(cancellationToken));
        var jobRoot = job.RootElement; var printerRoot = printer.RootElement;
        // The completion value is passed on as read, while MoonrakerConnector multiplies its
        // progress value by 100.
        var completion = GetDouble(jobRoot, "progress", "completion");
        // A missing state becomes "Unknown"; the other fields come from GetString and GetDouble
        // lookups along nested property paths, and tool0 and bed supply the temperatures.
        return new PrinterStatus(GetString(jobRoot, "state") ?? "Unknown", GetString(jobRoot, "job", "file", "name"), completion, GetDouble(printerRoot, "temperature", "tool0", "actual"), GetDouble(printerRoot, "temperature", "tool0", "target"), GetDouble(printerRoot, "temperature", "bed", "actual"), GetDouble(printerRoot, "temperature", "bed", "target"), Seconds(GetDouble(jobRoot, "progress", "printTime")), Seconds(GetDouble(jobRoot, "progress", "printTimeLeft")));
    }

    /// <summary>
    /// Pause and resume both send command "pause" and differ only in the action field; cancel sends
    /// no action.
    /// </summary>
    public override Task PauseAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default) => PostJobCommandAsync(hostAddress, apiKey, "pause", "pause", cancellationToken);
    public override Task ResumeAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default) => PostJobCommandAsync(hostAddress, apiKey, "pause", "resume", cancellationToken);
    public override Task CancelJobAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default) => PostJobCommandAsync(hostAddress, apiKey, "cancel", null, cancellationToken);
    /// <summary>
    /// Lists the local file tree, flattened into a single list by ReadFiles.
    /// </summary>
    public override async Task<IReadOnlyList<PrinterFile>> ListFilesAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        using var response = await client.GetAsync(BuildUri(hostAddress, "/api/files/local"), cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var files = new List<PrinterFile>(); ReadFiles(document.RootElement, "files", files); return files;
    }

    public override async Task DeleteFileAsync(string hostAddress, string apiKey, string path, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        // The path is escaped segment by segment so its slashes still separate folders in the URL.
        using var response = await client.DeleteAsync(BuildUri(hostAddress, "/api/files/local/" + EscapePath(path)), cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts a form-encoded body such as command=pause&amp;action=resume to /api/job; the action
    /// pair is left out when action is null.
    /// </summary>
    private static async Task PostJobCommandAsync(string host, string key, string command, string? action, CancellationToken token)
    {
        using var client = CreateClient(key);
        var values = new List<KeyValuePair<string, string>> { KeyValuePair.Create("command", command) };
        if (action is not null) values.Add(KeyValuePair.Create("action", action));
        using var response = await client.PostAsync(BuildUri(host, "/api/job"), new FormUrlEncodedContent(values), token);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Walks the array under propertyName depth-first, adding each folder before its children, so
    /// nested files end up in one flat list.
    /// </summary>
    private static void ReadFiles(JsonElement element, string propertyName, List<PrinterFile> files)
    {
        // A missing or non-array property ends this level silently, so an empty or unexpected
        // reply yields no entries rather than an error.
        if (!element.TryGetProperty(propertyName, out var array) || array.ValueKind != JsonValueKind.Array) return;
        // The entry path falls back from "path" to "name", and items with neither are skipped; the
        // folder check ignores case.
        foreach (var item in array.EnumerateArray()) { var path = GetString(item, "path") ?? GetString(item, "name"); if (path is null) continue; var folder = string.Equals(GetString(item, "type"), "folder", StringComparison.OrdinalIgnoreCase); files.Add(new PrinterFile(path, GetLong(item, "size"), Unix(GetDouble(item, "date")), folder)); if (folder) ReadFiles(item, "children", files); }
    }
    /// <summary>
    /// Empty segments are dropped and each remaining one is escaped, so "//models/my part.gcode"
    /// becomes "models/my%20part.gcode".
    /// </summary>
    private static string EscapePath(string path) => string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
}

public sealed class MoonrakerConnector : PrinterConnectorBase
{
    /// <summary>
    /// The connection counts as working only if GET /server/info returns a 2xx status.
    /// </summary>
    public override async Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    { using var client = CreateClient(apiKey); using var response = await client.GetAsync(BuildUri(hostAddress, "/server/info"), cancellationToken); response.EnsureSuccessStatusCode(); }

    public override Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, null, cancellationToken);

    public override Task UploadGCodeWithProgressAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, progress, cancellationToken);

    /// <summary>
    /// Uses the same multipart body as the other connector but adds root=gcodes so the file lands
    /// in the G-code root, with "print" set from startPrint.
    /// </summary>
    private static async Task UploadCoreAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        using var client = CreateClient(apiKey);
        using var content = CreateUpload(gcodePath, progress); content.Add(new StringContent("gcodes"), "root"); content.Add(new StringContent(startPrint ? "true" : "false"), "print");
        using var response = await client.PostAsync(BuildUri(hostAddress, "/server/files/upload"), content, cancellationToken); response.EnsureSuccessStatusCode();
    }

    public override async Task<PrinterStatus> GetStatusAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        // The query names four printer objects, and each one appears under the same key inside
        // result.status.
        const string path = "/printer/objects/query?print_stats&display_status&extruder&heater_bed";
        using var response = await client.GetAsync(BuildUri(hostAddress, path), cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // If result or status is missing, status is a default JsonElement, and Child then returns
        // default for every lookup instead of throwing.
        var status = document.RootElement.TryGetProperty("result", out var result) && result.TryGetProperty("status", out var inner) ? inner : default;
        var print = Child(status, "print_stats"); var display = Child(status, "display_status"); var extruder = Child(status, "extruder"); var bed = Child(status, "heater_bed");
        // The progress value is scaled by 100, so 0.375 becomes 37.5; a missing value stays null.
        var progress = GetDouble(display, "progress"); return new PrinterStatus(GetString(print, "state") ?? "Unknown", GetString(print, "filename"), progress.HasValue ? progress.Value * 100 : null, GetDouble(extruder, "temperature"), GetDouble(extruder, "target"), GetDouble(bed, "temperature"), GetDouble(bed, "target"), Seconds(GetDouble(print, "print_duration")), Seconds(GetDouble(print, "estimated_time_remaining")));
    }

    /// <summary>
    /// Pause, resume and cancel are each a bodiless POST to their own route under /printer/print.
    /// </summary>
    public override Task PauseAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default) => CallPrintCommandAsync(hostAddress, apiKey, "/printer/print/pause", cancellationToken);
    public override Task ResumeAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default) => CallPrintCommandAsync(hostAddress, apiKey, "/printer/print/resume", cancellationToken);
    public override Task CancelJobAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default) => CallPrintCommandAsync(hostAddress, apiKey, "/printer/print/cancel", cancellationToken);
    /// <summary>
    /// Reads the flat list under result for the gcodes root; nothing is read recursively here.
    /// </summary>
    public override async Task<IReadOnlyList<PrinterFile>> ListFilesAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        using var response = await client.GetAsync(BuildUri(hostAddress, "/server/files/list?root=gcodes"), cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var files = new List<PrinterFile>();
        if (document.RootElement.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Array)
            foreach (var item in result.EnumerateArray())
            {
                var path = GetString(item, "path") ?? GetString(item, "filename");
                if (path is null) continue;
                // Directories are recognised by a case-insensitive "directory" type, and the
                // modified time goes through Unix.
                files.Add(new PrinterFile(path, GetLong(item, "size"), Unix(GetDouble(item, "modified")), string.Equals(GetString(item, "type"), "directory", StringComparison.OrdinalIgnoreCase)));
            }
        return files;
    }

    public override async Task DeleteFileAsync(string hostAddress, string apiKey, string path, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        // Moonraker's route is /server/files/{root}/{filename}; each segment is escaped so folder
        // separators stay separators.
        using var response = await client.DeleteAsync(BuildUri(hostAddress, "/server/files/gcodes/" + string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString))), cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public override async Task<IReadOnlyList<PrintHistoryEntry>> GetHistoryAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        // The query asks the server for at most 50 history jobs.
        using var response = await client.GetAsync(BuildUri(hostAddress, "/server/history/list?limit=50"), cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var entries = new List<PrintHistoryEntry>();
        // Any missing level of result.jobs leaves the list empty; a missing status becomes
        // "Unknown".
        if (document.RootElement.TryGetProperty("result", out var result) && result.TryGetProperty("jobs", out var jobs) && jobs.ValueKind == JsonValueKind.Array)
            foreach (var item in jobs.EnumerateArray())
                entries.Add(new PrintHistoryEntry(GetString(item, "job_id"), GetString(item, "filename"), GetString(item, "status") ?? "Unknown", Unix(GetDouble(item, "start_time")), Unix(GetDouble(item, "end_time")), Seconds(GetDouble(item, "print_duration"))));
        return entries;
    }

    private static async Task CallPrintCommandAsync(string host, string key, string path, CancellationToken token)
    {
        // Sends a POST with null content, meaning an empty body, and throws on any non-2xx reply.
        using var client = CreateClient(key); using var response = await client.PostAsync(BuildUri(host, path), null, token); response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// TryGetProperty throws InvalidOperationException on non-object elements, so the ValueKind
    /// check lets default or missing elements flow through as default.
    /// </summary>
    private static JsonElement Child(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
}
