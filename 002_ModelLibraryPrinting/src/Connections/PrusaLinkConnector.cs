/*
 * Drives a Prusa printer over its PrusaLink HTTP API, using the base class's CreateClient and
 * BuildUri helpers for every request. Each public call builds its own client from the API key,
 * sends one or more requests, and routes failures through EnsureSuccessAsync, which turns
 * non-success replies into InvalidOperationException. Both upload variants share one core, so they
 * differ only in progress reporting. Pause, resume and cancel first look up the active job id and
 * then act on that job, and file listing walks folders recursively into one flat list whose paths
 * DeleteFileAsync accepts unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace ModelLibrary.Printing.Connections;

public sealed class PrusaLinkConnector : PrinterConnectorBase
{
    /// <summary>
    /// Every file URL uses this storage segment, so upload, listing and deletion all address the
    /// same storage.
    /// </summary>
    private const string Storage = "usb";

    public override async Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        using var response = await client.GetAsync(BuildUri(hostAddress, "/api/version"), cancellationToken);
        // The test is only that the version GET succeeds; the body is never read.
        await EnsureSuccessAsync(response, "PrusaLink connection test", cancellationToken);
    }

    public override Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, progress: null, cancellationToken);

    public override Task UploadGCodeWithProgressAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint,
                                                      IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, progress, cancellationToken);

    private static async Task UploadCoreAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint,
                                               IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        // Validation runs before any client or request exists, so a missing file or wrong
        // extension fails without network traffic.
        ValidateToolpath(gcodePath);
        using var client = CreateClient(apiKey);
        using var content = new ProgressStreamContent(gcodePath, progress);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/x.gcode");
        // The length is set from the file on disk so the PUT carries an explicit size rather than
        // relying on the streaming content to report one.
        content.Headers.ContentLength = new FileInfo(gcodePath).Length;
        // Only the file name is sent, escaped for the URL, so the upload lands at the storage
        // root; for example "my part.gcode" becomes "my%20part.gcode".
        var name = Uri.EscapeDataString(Path.GetFileName(gcodePath));
        using var request = new HttpRequestMessage(HttpMethod.Put, BuildUri(hostAddress, $"/api/v1/files/{Storage}/{name}"))
        {
            Content = content
        };
        // "?1" is the structured-header form of true, so an existing file with the same name is
        // replaced instead of rejected.
        request.Headers.TryAddWithoutValidation("Overwrite", "?1");
        if (startPrint)
        {
            request.Headers.TryAddWithoutValidation("Print-After-Upload", "?1");
        }

        // ResponseHeadersRead returns as soon as headers arrive; the body is only read by
        // EnsureSuccessAsync when the status is a failure.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, "PrusaLink upload", cancellationToken);
    }

    public override async Task<PrinterStatus> GetStatusAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        // Both GETs are started before either is awaited so they run concurrently, and WhenAll
        // lets both finish before their responses are disposed.
        var statusTask = client.GetAsync(BuildUri(hostAddress, "/api/v1/status"), cancellationToken);
        var jobTask = client.GetAsync(BuildUri(hostAddress, "/api/v1/job"), cancellationToken);
        await Task.WhenAll(statusTask, jobTask);
        using var statusResponse = await statusTask;
        using var jobResponse = await jobTask;
        // Only the status reply must succeed at this point; the job reply is checked later because
        // 204 there is a normal answer.
        await EnsureSuccessAsync(statusResponse, "PrusaLink status", cancellationToken);

        var statusBody = await statusResponse.Content.ReadAsStringAsync(cancellationToken);
        using var status = JsonDocument.Parse(statusBody);
        // A missing "printer" or "job" object leaves a default JsonElement, which is still handed
        // to the base class's readers below.
        var printer = status.RootElement.TryGetProperty("printer", out var printerElement) ? printerElement : default;
        var job = status.RootElement.TryGetProperty("job", out var jobElement) ? jobElement : default;

        string? file = null;
        // 204 No Content means no job is loaded, leaving the file name null rather than being
        // treated as an error.
        if (jobResponse.StatusCode != System.Net.HttpStatusCode.NoContent)
        {
            await EnsureSuccessAsync(jobResponse, "PrusaLink job", cancellationToken);
            using var details = JsonDocument.Parse(await jobResponse.Content.ReadAsStringAsync(cancellationToken));
            // The display name is preferred, and the plain name is used only when it is absent.
            file = GetString(details.RootElement, "file", "display_name") ?? GetString(details.RootElement, "file", "name");
        }

        // A null state reading is reported as "Unknown"; the printing and remaining times are
        // converted through the base class's Seconds helper.
        return new PrinterStatus(
            GetString(printer, "state") ?? "Unknown",
            file,
            GetDouble(job, "progress"),
            GetDouble(printer, "temp_nozzle"),
            GetDouble(printer, "target_nozzle"),
            GetDouble(printer, "temp_bed"),
            GetDouble(printer, "target_bed"),
            Seconds(GetDouble(job, "time_printing")),
            Seconds(GetDouble(job, "time_remaining")));
    }

    public override Task PauseAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
        => JobCommandAsync(hostAddress, apiKey, HttpMethod.Put, "pause", cancellationToken);

    public override Task ResumeAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
        => JobCommandAsync(hostAddress, apiKey, HttpMethod.Put, "resume", cancellationToken);

    /// <summary>
    /// Cancel sends DELETE to the job itself with no action segment, which JobCommandAsync also
    /// labels "stop" in its error text.
    /// </summary>
    public override Task CancelJobAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
        => JobCommandAsync(hostAddress, apiKey, HttpMethod.Delete, null, cancellationToken);

    public override async Task<IReadOnlyList<PrinterFile>> ListFilesAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        var files = new List<PrinterFile>();
        // Listing starts at the storage root "/" and ReadFolderAsync appends every entry, folders
        // included, into this one list.
        await ReadFolderAsync(client, hostAddress, "/", files, cancellationToken);
        return files;
    }

    public override async Task DeleteFileAsync(string hostAddress, string apiKey, string path, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(apiKey);
        // The path is appended right after the storage name, so it must start with "/";
        // "/a/b.gcode" gives "/api/v1/files/usb/a/b.gcode", matching the paths ListFilesAsync
        // returns.
        using var response = await client.DeleteAsync(BuildUri(hostAddress, $"/api/v1/files/{Storage}{path}"), cancellationToken);
        await EnsureSuccessAsync(response, "PrusaLink file deletion", cancellationToken);
    }

    private static async Task JobCommandAsync(string hostAddress, string apiKey, HttpMethod method, string? action, CancellationToken cancellationToken)
    {
        using var client = CreateClient(apiKey);
        // The job id is fetched first with the same client, so every command fails with "no active
        // print job" when nothing is printing.
        var id = await GetActiveJobIdAsync(client, hostAddress, cancellationToken);
        // With action "pause" and id 12 the path is "/api/v1/job/12/pause"; with a null action it
        // is "/api/v1/job/12".
        var path = action is null ? $"/api/v1/job/{id}" : $"/api/v1/job/{id}/{action}";
        using var request = new HttpRequestMessage(method, BuildUri(hostAddress, path));
        using var response = await client.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, $"PrusaLink {action ?? "stop"}", cancellationToken);
    }

    private static async Task<int> GetActiveJobIdAsync(HttpClient client, string hostAddress, CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(BuildUri(hostAddress, "/api/v1/job"), cancellationToken);
        // 204 is checked before EnsureSuccessAsync because it counts as success there but carries
        // no job to read an id from.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            throw new InvalidOperationException("PrusaLink has no active print job.");
        }

        await EnsureSuccessAsync(response, "PrusaLink job lookup", cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // GetProperty throws if the reply has no "id", and GetInt32 throws if the id is not a
        // number.
        return document.RootElement.GetProperty("id").GetInt32();
    }

    private static async Task ReadFolderAsync(HttpClient client, string hostAddress, string path, List<PrinterFile> files, CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(BuildUri(hostAddress, $"/api/v1/files/{Storage}{path}"), cancellationToken);
        await EnsureSuccessAsync(response, "PrusaLink file listing", cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // A reply without a "children" array, such as one describing a single file, adds nothing
        // and ends this branch.
        if (!document.RootElement.TryGetProperty("children", out var children) || children.ValueKind is not JsonValueKind.Array)
        {
            return;
        }

        foreach (var child in children.EnumerateArray())
        {
            var name = GetString(child, "name");
            // Entries without a name are skipped, since no path can be built for them.
            if (name is null)
            {
                continue;
            }

            var folder = string.Equals(GetString(child, "type"), "FOLDER", StringComparison.OrdinalIgnoreCase);
            // TrimEnd keeps the root from doubling its slash: "/" with child "a" gives "/a", and
            // "/a" with child "b.gcode" gives "/a/b.gcode".
            var childPath = path.TrimEnd('/') + "/" + name;
            files.Add(new PrinterFile(childPath, GetLong(child, "size"), Unix(GetDouble(child, "m_timestamp")), folder));
            if (folder)
            {
                // Folders are listed depth first, each one's contents following the folder entry,
                // with one request per folder.
                await ReadFolderAsync(client, hostAddress, childPath, files, cancellationToken);
            }
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read before choosing the exception so it can be included in the generic
        // message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // 401 gets its own message pointing at the API key, and the body is left out.
            throw new InvalidOperationException("PrusaLink rejected the API key. Copy the API key from the printer's PrusaLink settings.");
        }

        // Trim drops the trailing space when the body is empty, for example "PrusaLink upload
        // failed (404 Not Found)."
        throw new InvalidOperationException($"{operation} failed ({(int)response.StatusCode} {response.ReasonPhrase}). {body}".Trim());
    }

    private static void ValidateToolpath(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The toolpath file was not found.", path);
        }

        var extension = Path.GetExtension(path);
        // The comparison is case-insensitive, so ".GCODE" passes; binary ".bgcode" is accepted
        // here as well as plain G-code.
        if (!extension.Equals(".gcode", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".gco", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".bgcode", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("PrusaLink accepts G-code or binary G-code files.");
        }
    }
}
