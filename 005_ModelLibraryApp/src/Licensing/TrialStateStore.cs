/*
 * Persists the trial state and a per-installation id as two DPAPI-protected files. By default they
 * live under the user's local application data folder. Load and GetOrCreateInstallationId treat a
 * missing or undecryptable file as absent. Save and the id-writing path let I/O and protection
 * errors propagate.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ModelLibrary.App.Licensing;

/// <summary>
/// Keeps the trial state on disk, encrypted with the Windows user account key (DPAPI), so it
/// cannot be picked up by other accounts.
/// </summary>
internal sealed class TrialStateStore : ITrialStateStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy. Changing it makes existing files
    /// unreadable, so Load returns null and a new installation id is generated.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("garsario-trial-v1");

    private readonly string _statePath;
    private readonly string _installationPath;

    internal TrialStateStore(string? directory = null)
    {
        directory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ModelLibrary");
        _statePath = Path.Combine(directory, "trial.dat");
        _installationPath = Path.Combine(directory, "installation.dat");
    }

    public TrialState? Load()
    {
        try
        {
            // A missing file, corrupt bytes, data protected for another account, or bad JSON all
            // yield null.
            if (!File.Exists(_statePath)) return null;
            var protectedBytes = File.ReadAllBytes(_statePath);
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TrialState>(bytes);
        }
        catch (Exception) { return null; }
    }

    public void Save(TrialState state)
    {
        // Creates the folder on first save and does nothing if it already exists. Each save
        // overwrites the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_statePath, protectedBytes);
    }

    public string GetOrCreateInstallationId()
    {
        try
        {
            if (File.Exists(_installationPath))
            {
                var protectedBytes = File.ReadAllBytes(_installationPath);
                var str = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser));
                // Content that is not a GUID falls through to regeneration. A valid GUID is
                // returned in its standard hyphenated form.
                if (Guid.TryParse(str, out var id)) return id.ToString();
            }
        }
        catch (Exception) { /* Regenerar */ }

        // This is reached when the file is missing, unreadable or invalid. The old file is
        // replaced, so the installation gets a new identity.
        var newId = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(_installationPath)!);
        var bytes = Encoding.UTF8.GetBytes(newId);
        File.WriteAllBytes(
            _installationPath,
            ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
        return newId;
    }
}
