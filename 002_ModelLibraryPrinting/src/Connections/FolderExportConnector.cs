namespace ModelLibrary.Printing.Connections;

/// <summary>
/// Exports to a drive, UNC share or folder that must already exist. Any file type is copied,
/// and there is no printer to start or query.
/// </summary>
public sealed class FolderExportConnector : PrinterConnectorBase
{
    public override Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        RequireFolder(hostAddress);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The file is copied under a temporary name inside the destination and then renamed, so the
    /// destination never shows a half-written file; an existing file of the same name is
    /// replaced.
    /// </summary>
    public override async Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default)
    {
        var folder = RequireFolder(hostAddress);
        if (!File.Exists(gcodePath)) throw new FileNotFoundException("The file to export was not found.", gcodePath);
        var name = Path.GetFileName(gcodePath);
        var temporaryPath = Path.Combine(folder, $".{name}.{Guid.NewGuid():N}.partial");
        try
        {
            await using (var source = File.OpenRead(gcodePath))
            await using (var target = File.Create(temporaryPath))
                await source.CopyToAsync(target, cancellationToken);
            File.Move(temporaryPath, Path.Combine(folder, name), true);
        }
        catch
        {
            File.Delete(temporaryPath);
            throw;
        }
    }

    private static string RequireFolder(string hostAddress)
    {
        if (string.IsNullOrWhiteSpace(hostAddress)) throw new InvalidOperationException("Enter the export folder.");
        var folder = hostAddress.Trim();
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException($"The export folder was not found: {folder}");
        return folder;
    }
}
