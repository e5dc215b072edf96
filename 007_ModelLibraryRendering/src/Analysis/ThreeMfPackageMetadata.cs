/*
 * Carries text properties, counts and name lists describing a 3MF package as one immutable value.
 */
using ModelLibrary.Core.Interfaces;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace ModelLibrary.Rendering.Analysis;

/// <summary>
/// As a positional record it compares by value across fields, but its list members compare by
/// reference.
/// </summary>
public sealed record ThreeMfPackageMetadata(
    string? Title,
    string? Description,
    string? Creator,
    string? Created,
    string? Modified,
    string? Application,
    string? Units,
    int ObjectCount,
    IReadOnlyList<string> ObjectNames,
    int ComponentCount,
    int BuildItemCount,
    int TransformCount,
    IReadOnlyList<string> MaterialNames,
    int ColorCount,
    IReadOnlyList<string> TextureNames,
    IReadOnlyList<string> PrintMetadata,
    bool HasThumbnail,
    int RelationshipCount,
    IReadOnlyList<string> CustomMetadataNames);
