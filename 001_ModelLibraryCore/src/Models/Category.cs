namespace ModelLibrary.Core.Models;

/// <summary>
/// A user-defined tag that can be applied to any number of library models.
/// </summary>
public sealed record Category(Guid Id, string Name);
