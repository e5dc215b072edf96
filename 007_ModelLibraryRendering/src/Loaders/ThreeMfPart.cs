using System.Collections.Frozen;
using System.IO.Compression;
using System.Numerics;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

/// <summary>
/// ColorIndex is nullable, so a part may carry no colour index. ItemIndex is the position of the
/// part's build item among all items, counting the empty ones that yield no part.
/// </summary>
public sealed record ThreeMfPart(ModelGeometry Geometry, int? ColorIndex, int ItemIndex);
