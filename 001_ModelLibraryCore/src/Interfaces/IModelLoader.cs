/*
 * Contract for loaders that check whether they accept a path, then asynchronously read its
 * geometry.
 */
namespace ModelLibrary.Core.Interfaces;

public interface IModelLoader
{
    bool CanLoad(string path);

    Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default);
}
