/*
 * Persists the single activation record as JSON encrypted with Windows DPAPI in the current user's
 * scope, in a file under local application data unless a path is given. Load turns any failure,
 * such as a missing file or bytes another user cannot decrypt, into null, while Save and Clear let
 * their exceptions reach the caller.
 */
namespace ModelLibrary.App.Licensing;

using System.Security.Cryptography;
using System.Text.Json;

internal sealed record LicenseState(
    string LicenseKey,
    string InstanceId,
    string ProductId,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset LastValidatedAtUtc);

internal sealed class LicenseStateStore : ILicenseStateStore
{
    /// <summary>
    /// The same extra entropy must be passed to Protect and Unprotect, or decryption fails and Load
    /// returns null.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("garsario-dodo-license-v1");

    private readonly string _filePath;

    internal LicenseStateStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ModelLibrary",
            "license.dat");
    }

    public LicenseState? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return null;

            var protectedBytes = File.ReadAllBytes(_filePath);
            var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseState>(plainBytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save(LicenseState state)
    {
        var directory = Path.GetDirectoryName(_filePath)!;
        // CreateDirectory does nothing when the folder exists, so the first save also creates the
        // folder.
        Directory.CreateDirectory(directory);

        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(state);
        var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_filePath, protectedBytes);
    }

    public void Clear()
    {
        if (File.Exists(_filePath))
            File.Delete(_filePath);
    }
}
