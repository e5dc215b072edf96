using System.Collections.Frozen;
using System.IO.Compression;
using System.Numerics;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

/// <summary>
/// ColorIndex is nullable, so a part may carry no colour index.
/// </summary>
public sealed record ThreeMfPart(ModelGeometry Geometry, int? ColorIndex);
