/*
 * Declares loading, saving and clearing of license state; Load may return null.
 */
namespace ModelLibrary.App.Licensing;

internal interface ILicenseStateStore
{
    LicenseState? Load();

    void Save(LicenseState state);

    void Clear();
}
