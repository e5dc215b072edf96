/*
 * Declares trial state storage, plus an installation id that is fetched or created.
 */
namespace ModelLibrary.App.Licensing;

internal interface ITrialStateStore
{
    TrialState? Load();

    void Save(TrialState state);

    string GetOrCreateInstallationId();
}
