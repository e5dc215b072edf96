using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ModelLibrary.App.Security;

/// <summary>
/// The hashes and the remembered sign-in kept on disk. Salts and hashes are Base64.
/// </summary>
internal sealed record CredentialState(
    string Username,
    string PasswordSalt,
    string PasswordHash,
    string RecoverySalt,
    string RecoveryHash,
    string? RememberedUsername = null);

/// <summary>
/// The library's local login: one username with a password and a recovery code, both kept only as
/// salted PBKDF2 hashes. On Windows the file is encrypted with the user account key (DPAPI), like
/// the licence and trial files beside it.
/// </summary>
public sealed class CredentialStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; changing it makes the stored login
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ModelLibrary-credentials-v1");
    private const int Iterations = 100_000;
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly string _filePath;
    private readonly bool _protect;

    public CredentialStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ModelLibrary",
            "credentials.dat"))
    {
    }

    /// <summary>
    /// Without protection the file holds the hashes as plain JSON.
    /// </summary>
    internal CredentialStore(string filePath, bool protect = true)
    {
        _filePath = filePath;
        _protect = protect;
    }

    public bool IsConfigured => Load() is not null;

    /// <summary>
    /// True when "remember this PC" was set for the login that is stored now.
    /// </summary>
    public bool HasRememberedLogin => Load() is { } state
        && string.Equals(state.RememberedUsername, state.Username, StringComparison.OrdinalIgnoreCase);

    public string? GetUsername() => Load()?.Username;

    /// <summary>
    /// Replaces any stored login. False when the file cannot be written.
    /// </summary>
    public bool Create(string username, string password, out string recoveryCode)
    {
        recoveryCode = NewRecoveryCode();
        var (passwordSalt, passwordHash) = Hash(password);
        var (recoverySalt, recoveryHash) = Hash(Normalize(recoveryCode));
        try
        {
            Save(new CredentialState(username, passwordSalt, passwordHash, recoverySalt, recoveryHash));
            return true;
        }
        catch (Exception)
        {
            recoveryCode = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Sets a new password when the code and the username match the stored login, and issues a
    /// new recovery code; the old code stops working.
    /// </summary>
    public bool ResetWithRecoveryCode(string recoveryCode, string username, string newPassword, out string newRecoveryCode)
    {
        newRecoveryCode = string.Empty;
        var state = Load();
        if (state is null
            || !string.Equals(state.Username, username, StringComparison.OrdinalIgnoreCase)
            || !Verify(Normalize(recoveryCode), state.RecoverySalt, state.RecoveryHash))
            return false;

        var code = NewRecoveryCode();
        var (passwordSalt, passwordHash) = Hash(newPassword);
        var (recoverySalt, recoveryHash) = Hash(Normalize(code));
        try
        {
            Save(state with
            {
                PasswordSalt = passwordSalt,
                PasswordHash = passwordHash,
                RecoverySalt = recoverySalt,
                RecoveryHash = recoveryHash
            });
        }
        catch (Exception)
        {
            return false;
        }
        newRecoveryCode = code;
        return true;
    }

    public bool Authenticate(string username, string password)
    {
        var state = Load();
        return state is not null
            && string.Equals(state.Username, username, StringComparison.OrdinalIgnoreCase)
            && Verify(password, state.PasswordSalt, state.PasswordHash);
    }

    /// <summary>
    /// Throws when the file cannot be written.
    /// </summary>
    public void RememberLogin(string username)
    {
        var state = Load() ?? throw new InvalidOperationException("No login is stored.");
        Save(state with { RememberedUsername = username });
    }

    public void ForgetLogin()
    {
        if (Load() is { RememberedUsername: not null } state)
            Save(state with { RememberedUsername = null });
    }

    /// <summary>
    /// Erases the login (and its remembered sign-in); nothing else is touched.
    /// </summary>
    public void Reset()
    {
        if (File.Exists(_filePath))
            File.Delete(_filePath);
    }

    /// <summary>
    /// A missing, undecryptable or malformed file reads as no login.
    /// </summary>
    private CredentialState? Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var bytes = File.ReadAllBytes(_filePath);
            return JsonSerializer.Deserialize<CredentialState>(_protect ? Unprotect(bytes) : bytes);
        }
        catch (Exception) { return null; }
    }

    private void Save(CredentialState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        File.WriteAllBytes(_filePath, _protect ? Protect(bytes) : bytes);
    }

    private static byte[] Protect(byte[] bytes)
        => ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] bytes)
        => ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);

    private static (string Salt, string Hash) Hash(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(Derive(secret, salt)));
    }

    private static bool Verify(string secret, string salt, string hash)
        => CryptographicOperations.FixedTimeEquals(
            Derive(secret, Convert.FromBase64String(salt)),
            Convert.FromBase64String(hash));

    private static byte[] Derive(string secret, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Five groups of four, e.g. ABCD-EFGH-JKLM-NPQR-STUV.
    /// </summary>
    private static string NewRecoveryCode()
        => string.Join('-', RandomNumberGenerator.GetString(RecoveryAlphabet, 20).Chunk(4).Select(group => new string(group)));

    /// <summary>
    /// Dashes, spaces and case do not matter when a code is typed back.
    /// </summary>
    private static string Normalize(string recoveryCode)
        => new(recoveryCode.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
