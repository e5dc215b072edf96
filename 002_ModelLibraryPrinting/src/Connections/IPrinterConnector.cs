/*
 * Defines one contract for driving a networked printer, with every call taking the host address
 * and API key again, so the contract itself carries no session between calls. Callers can test
 * reachability, upload a G-code file with an optional print start and optional progress reports,
 * read status, pause, resume or cancel the current job, and list or delete stored files.
 */
namespace ModelLibrary.Printing.Connections;

public interface IPrinterConnector
{
    Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
    Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default);
    Task UploadGCodeWithProgressAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint,
                                      IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<PrinterStatus> GetStatusAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
    Task PauseAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
    Task ResumeAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
    Task CancelJobAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrinterFile>> ListFilesAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
    Task DeleteFileAsync(string hostAddress, string apiKey, string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// History is part of the contract, but only Moonraker implements it; the others throw NotSupportedException.
    /// </summary>
    Task<IReadOnlyList<PrintHistoryEntry>> GetHistoryAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default);
}
