namespace ModelLibrary.Core.Models;

/// <summary>
/// A user-defined file-dialog filter, e.g. Name = "3D Print Files",
/// Extensions = ["stl","obj","3mf"].
/// </summary>
public sealed record CustomFileFilter(string Name, IReadOnlyList<string> Extensions);
