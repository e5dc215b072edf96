using FluentFTP;

namespace ModelLibrary.Printing.Connections;

/// <summary>
/// Bambu printers in LAN mode: files go to the printer's FTPS service (implicit TLS, user "bblp",
/// the LAN access code as password). The job is started from the printer or the desktop slicer,
/// so there is no print start and no status here.
/// </summary>
public sealed class BambuLanConnector : PrinterConnectorBase
{
    private const string User = "bblp";
    private const int ImplicitFtpsPort = 990;

    /// <summary>
    /// Logging in with the access code is the test.
    /// </summary>
    public override async Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        await using var client = await ConnectAsync(hostAddress, apiKey, cancellationToken);
    }

    /// <summary>
    /// The file lands at the root of the printer's storage, replacing one of the same name.
    /// </summary>
    public override async Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default)
    {
        if (startPrint) throw new NotSupportedException("Bambu LAN uploads cannot start a print. Start the uploaded job from the printer or Bambu Studio.");
        if (!File.Exists(gcodePath)) throw new FileNotFoundException("The print file was not found.", gcodePath);
        await using var client = await ConnectAsync(hostAddress, apiKey, cancellationToken);
        var status = await client.UploadFile(gcodePath, "/" + Path.GetFileName(gcodePath), FtpRemoteExists.Overwrite, false, FtpVerify.None, null, cancellationToken);
        if (status != FtpStatus.Success) throw new InvalidOperationException("The Bambu printer did not accept the file.");
    }

    /// <summary>
    /// The printer's certificate is self-signed, so any certificate is accepted. An address may
    /// carry its own port ("192.168.1.50:990"); without one the implicit FTPS port is used.
    /// </summary>
    private static async Task<AsyncFtpClient> ConnectAsync(string hostAddress, string accessCode, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(hostAddress)) throw new InvalidOperationException("Enter the Bambu printer's LAN IP address.");
        var value = hostAddress.Trim();
        var (host, port) = Uri.TryCreate("ftps://" + value, UriKind.Absolute, out var uri) && uri.Port > 0 ? (uri.Host, uri.Port) : (value, ImplicitFtpsPort);
        var client = new AsyncFtpClient(host, User, accessCode?.Trim() ?? string.Empty, port);
        client.Config.EncryptionMode = FtpEncryptionMode.Implicit;
        client.Config.ValidateAnyCertificate = true;
        try
        {
            await client.Connect(cancellationToken);
            return client;
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
    }
}
