/*
 * Sends each model path to the first registered loader whose CanLoad accepts it, so list order
 * decides the winner when several loaders accept a path. CreateDefault registers six format
 * loaders.
 */
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Rendering.Loaders;

namespace ModelLibrary.Rendering.Scene;

public sealed class SceneManager
{
    private readonly IReadOnlyList<IModelLoader> _loaders;

    public SceneManager(IEnumerable<IModelLoader> loaders)
    {
        // The snapshot keeps later changes to the caller's sequence out of the manager.
        _loaders = loaders.ToArray();
    }

    public static SceneManager CreateDefault()
    {
        return new SceneManager(new IModelLoader[]
        {
            new StlModelLoader(),
            new ThreeMfModelLoader(),
            new GlbModelLoader(),
            new ObjModelLoader(),
            new GltfModelLoader(),
            new PlyModelLoader()
        });
    }

    public bool CanLoad(string path) => _loaders.Any(loader => loader.CanLoad(path));

    public Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        // Callers can call CanLoad first to avoid this exception for unknown extensions.
        var loader = _loaders.FirstOrDefault(x => x.CanLoad(path))
            ?? throw new NotSupportedException($"Unsupported model format: {Path.GetExtension(path)}");
        return loader.LoadAsync(path, cancellationToken);
    }
}
