namespace ModelLibrary.Rendering.Analysis;

/// <summary>
/// Physical and topological properties of an indexed triangle mesh.
/// </summary>
/// <param name="SurfaceAreaSquareMillimeters">The unsigned surface area, in square millimetres.</param>
/// <param name="VolumeCubicMillimeters">The signed surface integral volume, or <see langword="null"/> when the
/// mesh is not closed and consistently oriented enough for the integral to be meaningful.</param>
/// <param name="CentroidMillimeters">The centroid derived from the signed volume integral, or <see langword="null"/>
/// when <paramref name="VolumeCubicMillimeters"/> is <see langword="null"/>.</param>
/// <param name="IsClosed">True when every edge is shared by exactly two triangles and no edge is non-manifold.</param>
/// <param name="BoundaryEdgeCount">Edges shared by exactly one triangle; zero for a closed mesh.</param>
/// <param name="NonManifoldEdgeCount">Edges shared by more than two triangles.</param>
/// <param name="InconsistentWindingEdgeCount">Edges whose two adjacent triangles traverse the edge in the same
/// direction rather than opposite directions, measuring disagreement about which side is "inside".</param>
/// <param name="DegenerateTriangleCount">Triangles with a vanishingly small area.</param>
/// <param name="ReversedNormalCount">Triangles whose stored normal opposes the winding-order normal.</param>
/// <param name="ComparedNormalCount">Triangles that had enough area to compare the two normals.</param>
public sealed record MeshAnalysis(double SurfaceAreaSquareMillimeters, double? VolumeCubicMillimeters,
    (double X, double Y, double Z)? CentroidMillimeters, bool IsClosed, long BoundaryEdgeCount,
    long NonManifoldEdgeCount, long InconsistentWindingEdgeCount, long DegenerateTriangleCount,
    long ReversedNormalCount, long ComparedNormalCount);
