/*
 * Declares loading and saving of update state; Load's result is not marked nullable.
 */
namespace ModelLibrary.App.Updates;

internal interface IUpdateStateStore
{
    UpdateState Load();

    void Save(UpdateState state);
}
