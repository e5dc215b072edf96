namespace ModelLibrary.Core.Models;

/// <summary>
/// One name/value metadata pair belonging to a model: a user-defined custom
/// property, a note about the model, or a model link — anything beyond the
/// fixed ModelItem fields (size, dimensions, triangle count, etc.).
/// </summary>
public sealed record ModelProperty(string Name, string Value);
