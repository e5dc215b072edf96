/*
 * Provides the shared base for printer connections: it builds request addresses, creates an HTTP
 * client that carries the API key, and wraps a G-code file as a multipart upload that reports
 * progress as it streams. Subclasses must implement connection testing and upload, and may
 * override the job, file and history operations, which otherwise fail with a
 * NotSupportedException. The protected JSON helpers read optional numbers and strings from printer
 * replies, returning null instead of throwing when a field is missing or has the wrong kind. The
 * factory maps each connection type to its connector.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Connections;
public abstract class PrinterConnectorBase : IPrinterConnector
{
    public abstract Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
    public abstract Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default);
    protected static Uri BuildUri(string hostAddress, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(hostAddress)) throw new InvalidOperationException("Enter the printer server address.");
        string value=hostAddress.Trim();
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) value = "http://" + value;
        return new Uri(new Uri(value.TrimEnd('/')+"/"), relativePath.TrimStart('/'));
    }
    protected static HttpClient CreateClient(string apiKey)
    {
        // The timeout covers the whole request, including sending the file body.
        HttpClient client=new() { Timeout = TimeSpan.FromMinutes(10) };
        if (!string.IsNullOrWhiteSpace(apiKey)) client.DefaultRequestHeaders.Add("X-Api-Key", apiKey.Trim());
        return client;
    }
    protected static MultipartFormDataContent CreateUpload(string gcodePath, IProgress<TransferProgress> progress=null)
    {
        if (!File.Exists(gcodePath)) throw new FileNotFoundException("The G-code file was not found.", gcodePath);
        MultipartFormDataContent content=new();
        // The file is opened only when the content is serialized, so its size is read here but its
        // bytes are read at send time.
        ProgressStreamContent file=new(gcodePath, progress);
        file.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
        content.Add(file, "file", Path.GetFileName(gcodePath));
        return content;
    }
    public virtual async Task UploadGCodeWithProgressAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, IProgress<TransferProgress> progress=null, CancellationToken cancellationToken=default)
    {
        // Only the start and end are reported here; subclasses that stream through
        // ProgressStreamContent can override this for finer steps.
        long length=new FileInfo(gcodePath).Length;
        progress?.Report(new(0, length));
        await UploadGCodeAsync(hostAddress, apiKey, gcodePath, startPrint, cancellationToken);
        progress?.Report(new(length, length));
    }
    /// <summary>
    /// This default throws as soon as it is called, while the others below return an
    /// already-faulted task, so here the exception reaches the caller before any await.
    /// </summary>
    public virtual Task<PrinterStatus> GetStatusAsync(string hostAddress, string apiKey, CancellationToken cancellationToken=default) => throw Unsupported("status and job controls");
    public virtual Task PauseAsync(string hostAddress, string apiKey, CancellationToken cancellationToken=default) => Task.FromException(Unsupported("pause"));
    public virtual Task ResumeAsync(string hostAddress, string apiKey, CancellationToken cancellationToken=default) => Task.FromException(Unsupported("resume"));
    public virtual Task CancelJobAsync(string hostAddress, string apiKey, CancellationToken cancellationToken=default) => Task.FromException(Unsupported("cancel"));
    public virtual Task<IReadOnlyList<PrinterFile>> ListFilesAsync(string hostAddress, string apiKey, CancellationToken cancellationToken=default) => Task.FromException<IReadOnlyList<PrinterFile>>(Unsupported("file listing"));
    public virtual Task DeleteFileAsync(string hostAddress, string apiKey, string path, CancellationToken cancellationToken=default) => Task.FromException(Unsupported("file deletion"));
    public virtual Task<IReadOnlyList<PrintHistoryEntry>> GetHistoryAsync(string hostAddress, string apiKey, CancellationToken cancellationToken=default) => Task.FromException<IReadOnlyList<PrintHistoryEntry>>(Unsupported("print history"));
    static NotSupportedException Unsupported(string feature) => new($"This printer connection does not support {feature}.");

    /// <summary>
    /// Negative or null input gives null, while zero gives TimeSpan.Zero.
    /// </summary>
    protected static TimeSpan? Seconds(double? value) => value is >= 0 ? TimeSpan.FromSeconds(value.Value) : null;
    /// <summary>
    /// Zero, negative or null input gives null; fractional seconds are truncated, so 1700000000.9
    /// is read as 1700000000.
    /// </summary>
    protected static DateTimeOffset? Unix(double? value) => value is > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)value.Value) : null;
    /// <summary>
    /// Looks only one level deep and yields null for a missing field, a non-number, or a number
    /// that does not fit in a long, such as 1.5.
    /// </summary>
    protected static long? GetLong(JsonElement element, string name) => element.ValueKind is not JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement property) || property.ValueKind is not JsonValueKind.Number || !property.TryGetInt64(out long value) ? null : value;
    protected static double? GetDouble(JsonElement element, params string[] path)
    {
        // Each name steps one object deeper, so ("print_stats", "total_duration") reads
        // element.print_stats.total_duration; any missing step or non-object step yields null.
        foreach (string name in path) if (element.ValueKind is not JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        return element.ValueKind is JsonValueKind.Number && element.TryGetDouble(out double value) ? value : null;
    }
    protected static string GetString(JsonElement element, params string[] path)
    {
        foreach (string name in path) if (element.ValueKind is not JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        // Strings are unquoted; numbers, booleans, arrays and objects come back as their raw JSON
        // text, and a JSON null gives null.
        return element.ValueKind is JsonValueKind.String ? element.GetString() : element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : element.ToString();
    }

    protected sealed class ProgressStreamContent : HttpContent
    {
        readonly string _path;
        readonly IProgress<TransferProgress> _progress;
        readonly long _length;
        public ProgressStreamContent(string path, IProgress<TransferProgress> progress) { _path=path; _progress=progress; _length=new FileInfo(path).Length; }
        /// <summary>
        /// Reporting a known length lets the request send a Content-Length header instead of
        /// chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length=_length; return true; }
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            await using FileStream source=File.OpenRead(_path);
            byte[] buffer=new byte[128*1024];
            long transferred=0;
            int read;
            // Progress is reported after each chunk of up to 128 KiB, so a 300 KiB file reports
            // 128, 256 and then 300 KiB.
            while ((read=await source.ReadAsync(buffer))>0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                transferred+=read;
                _progress?.Report(new(transferred, _length));
            }
        }
    }
}
public static class PrinterConnectorFactory
{
    /// <summary>
    /// Any connection type not listed, including None (slicer-only profiles), throws.
    /// </summary>
    public static IPrinterConnector Create(PrinterConnectionType connectionType)=>connectionType switch
    {
        PrinterConnectionType.OctoPrint=>new OctoPrintConnector(),
        PrinterConnectionType.Moonraker=>new MoonrakerConnector(),
        PrinterConnectionType.PrusaLink=>new PrusaLinkConnector(),
        PrinterConnectionType.PrusaConnect=>new PrusaConnectConnector(),
        PrinterConnectionType.BambuLan=>new BambuLanConnector(),
        PrinterConnectionType.FileTransfer=>new FolderExportConnector(),
        PrinterConnectionType.SnapmakerLuban=>new SnapmakerLubanConnector(),
        _=>throw new InvalidOperationException("This profile is configured for slicer-only printing.")
    };
}
