/*
 * Contract for asynchronously producing a thumbnail from a model path; the result may be null.
 */
namespace ModelLibrary.Core.Interfaces;

public interface IThumbnailService
{
    Task<string?> GenerateAsync(string modelPath, CancellationToken cancellationToken = default);
}
