namespace ModelLibrary.Indexing.FileScanner;

/// <summary>
/// A family of model file types: its group, label, description and extensions, and whether it is
/// recommended.
/// </summary>
public sealed record FileTypeInfo(
    string GroupName,
    string Label,
    string Description,
    IReadOnlyList<string> Extensions,
    bool IsRecommended)
{
    /// <summary>
    /// The part of the label before its first " / ".
    /// </summary>
    public string ShortLabel => Label.Split(" / ")[0];
}
