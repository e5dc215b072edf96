namespace ModelLibrary.App.Security;

/// <summary>
/// Confirms a library reset with the password of the stored login.
/// </summary>
internal static class LibraryResetGuard
{
    internal static bool IsAuthorized(CredentialStore store, string password)
        => store.GetUsername() is { } username && store.Authenticate(username, password);
}
