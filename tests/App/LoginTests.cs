/*
 * Runs CredentialStore against a real file in a temporary folder with protect: false, checking
 * creation, sign-in, recovery-code resets and remembered logins. Some tests open a second store on
 * the same path, which shows the state is read back from the file.
 */
using ModelLibrary.App.Security;

namespace ModelLibrary.App.Tests;

public class LoginTests
{
    [Fact]
    public void A_login_is_created_with_a_recovery_code_and_signs_in_with_its_password_only()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("credentials.dat");

        // Create hands back the recovery code through out; it is used below to show that the file
        // never holds it as plain text.
        Assert.True(new CredentialStore(path, protect: false).Create("maker", "correct horse", out var code));

        var store = new CredentialStore(path, protect: false);
        Assert.True(store.IsConfigured);
        Assert.Equal("maker", store.GetUsername());
        Assert.True(store.Authenticate("maker", "correct horse"));
        Assert.False(store.Authenticate("maker", "wrong horse"));
        Assert.False(store.Authenticate("someone", "correct horse"));
        var file = File.ReadAllText(path);
        // Neither the password nor the recovery code may appear verbatim in the file.
        Assert.DoesNotContain("correct horse", file);
        Assert.DoesNotContain(code, file);
    }

    [Fact]
    public void A_reset_with_the_recovery_code_sets_the_password_and_replaces_the_code()
    {
        using var folder = new TempFolder();
        var store = new CredentialStore(folder.Combine("credentials.dat"), protect: false);
        store.Create("maker", "first password", out var code);

        Assert.False(store.ResetWithRecoveryCode(code, "someone", "second password", out _));
        // The code is given in lowercase with spaces in place of dashes and still matches, while
        // the right code with the wrong username fails.
        Assert.True(store.ResetWithRecoveryCode(code.ToLowerInvariant().Replace("-", " "), "maker", "second password", out var newCode));

        Assert.NotEqual(code, newCode);
        Assert.True(store.Authenticate("maker", "second password"));
        Assert.False(store.Authenticate("maker", "first password"));
        // The old code stops working once it has been used, and only the new one resets.
        Assert.False(store.ResetWithRecoveryCode(code, "maker", "third password", out _));
        Assert.True(store.ResetWithRecoveryCode(newCode, "maker", "third password", out _));
    }

    [Fact]
    public void A_remembered_login_is_forgotten_on_sign_out_and_gone_when_erased()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("credentials.dat");
        var store = new CredentialStore(path, protect: false);
        store.Create("maker", "correct horse", out _);

        store.RememberLogin("maker");
        // A fresh store on the same path sees the remembered login, so it is written to the file.
        Assert.True(new CredentialStore(path, protect: false).HasRememberedLogin);
        store.ForgetLogin();
        Assert.False(store.HasRememberedLogin);

        store.RememberLogin("maker");
        // Reset removes the login and the remembered sign-in together.
        store.Reset();
        Assert.False(store.IsConfigured);
        Assert.False(store.HasRememberedLogin);
    }}
