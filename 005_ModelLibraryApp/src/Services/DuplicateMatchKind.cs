/*
 * Lists match kinds between files: exact file, identical geometry, similar geometry.
 */
namespace ModelLibrary.App.Services;

internal enum DuplicateMatchKind
{
    ExactFile,
    IdenticalGeometry,
    SimilarGeometry
}
