/*
 * Walks an indexed triangle list once, adding up surface area, signed origin-tetrahedron volume
 * and volume-weighted centroid sums. Along the way it merges vertices with identical coordinates
 * into shared ids and tallies each undirected edge's use count and winding balance. After the
 * loop, those edge tallies give the boundary, non-manifold and orientation-conflict counts, which
 * decide whether volume and centroid are reported. Cancellation returns an all-zero result rather
 * than throwing.
 */
using System.Runtime.CompilerServices;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Analysis;

/// <summary>
/// Computes printer-readiness heuristics from triangle data that is already
/// held in memory.
/// </summary>
public static class MeshAnalyzer
{
    public static MeshAnalysis Analyze(
        ModelGeometry geometry,
        CancellationToken cancellationToken = default)
    {
        var vertices = geometry.Vertices;
        var indices = geometry.Indices;
        var normals = geometry.Normals;
        // Vertices with equal coordinates map to one id whatever their index, so split seams still
        // share edges.
        var vertexIds = new Dictionary<VertexKey, int>();
        var edges = new Dictionary<EdgeKey, EdgeUse>();

        int VertexId(int index)
        {
            var offset = checked(index * 3);
            var key = new VertexKey(
                vertices[offset],
                vertices[offset + 1],
                vertices[offset + 2]);
            if (vertexIds.TryGetValue(key, out var id))
                return id;

            id = vertexIds.Count;
            vertexIds.Add(key, id);
            return id;
        }

        void AddEdge(int from, int to)
        {
            if (from == to)
                return;

            // The key is undirected with the smaller id first, and the sign records direction so
            // consistent neighbours cancel: 0→1 adds +1, a neighbour's 1→0 adds -1, leaving a
            // balance of 0.
            var key = from < to
                ? new EdgeKey(from, to)
                : new EdgeKey(to, from);
            var sign = from < to ? 1 : -1;
            // A missing key leaves use at its default of zero count and zero balance.
            edges.TryGetValue(key, out var use);
            edges[key] = new EdgeUse(use.Count + 1, use.DirectionBalance + sign);
        }

        double surfaceArea = 0;
        double signedTetraVolume = 0;
        double centroidX = 0;
        double centroidY = 0;
        double centroidZ = 0;
        long degenerateTriangles = 0;
        long flippedTriangles = 0;
        long comparedTriangles = 0;

        // Any trailing one or two indices are ignored.
        for (var offset = 0; offset + 2 < indices.Count; offset += 3)
        {
            // Because offset steps by 3, this holds every 49152 values, that is, every 16384
            // triangles.
            if ((offset & 0x3FFF) == 0 && cancellationToken.IsCancellationRequested)
                return CanceledAnalysis();

            var ia = indices[offset];
            var ib = indices[offset + 1];
            var ic = indices[offset + 2];
            if (!IsValidIndex(ia, vertices.Count) ||
                !IsValidIndex(ib, vertices.Count) ||
                !IsValidIndex(ic, vertices.Count))
            {
                // Out-of-range triangles are dropped without being counted anywhere.
                continue;
            }

            double ax = vertices[ia * 3];
            double ay = vertices[ia * 3 + 1];
            double az = vertices[ia * 3 + 2];
            double bx = vertices[ib * 3];
            double by = vertices[ib * 3 + 1];
            double bz = vertices[ib * 3 + 2];
            double cx = vertices[ic * 3];
            double cy = vertices[ic * 3 + 1];
            double cz = vertices[ic * 3 + 2];

            var e1x = bx - ax;
            var e1y = by - ay;
            var e1z = bz - az;
            var e2x = cx - ax;
            var e2y = cy - ay;
            var e2z = cz - az;

            var crossX = e1y * e2z - e1z * e2y;
            var crossY = e1z * e2x - e1x * e2z;
            var crossZ = e1x * e2y - e1y * e2x;
            var twiceArea = Math.Sqrt(
                crossX * crossX + crossY * crossY + crossZ * crossZ);
            // Degenerate faces are skipped before edge tallying, so their edges can show up as
            // boundary edges.
            if (!double.IsFinite(twiceArea) || twiceArea <= 1e-12)
            {
                degenerateTriangles++;
                continue;
            }

            surfaceArea += twiceArea * 0.5;
            // Signed volume of the tetrahedron from the origin to this face, a·(b×c)/6; summed
            // over a closed mesh it gives the enclosed volume, with its sign following the
            // winding.
            var tetraVolume = (
                ax * (by * cz - bz * cy) +
                ay * (bz * cx - bx * cz) +
                az * (bx * cy - by * cx)) / 6.0;
            signedTetraVolume += tetraVolume;

            // The tetrahedron's centroid is (a+b+c+origin)/4, weighted here by its signed volume
            // and divided by the total volume later.
            centroidX += (ax + bx + cx) * tetraVolume / 4.0;
            centroidY += (ay + by + cy) * tetraVolume / 4.0;
            centroidZ += (az + bz + cz) * tetraVolume / 4.0;

            var ida = VertexId(ia);
            var idb = VertexId(ib);
            var idc = VertexId(ic);
            AddEdge(ida, idb);
            AddEdge(idb, idc);
            AddEdge(idc, ida);

            // Only the first vertex's normal is compared with the face's cross product;
            // zero-length normals are left out of the comparison count.
            if (normals is not null &&
                normals.Count > 0 &&
                ia * 3 + 2 < normals.Count)
            {
                var nx = normals[ia * 3];
                var ny = normals[ia * 3 + 1];
                var nz = normals[ia * 3 + 2];
                if (nx * nx + ny * ny + nz * nz > 1e-12)
                {
                    comparedTriangles++;
                    if (crossX * nx + crossY * ny + crossZ * nz < 0)
                        flippedTriangles++;
                }
            }
        }

        long boundaryEdges = 0;
        long nonManifoldEdges = 0;
        long orientationConflicts = 0;
        foreach (var edge in edges.Values)
        {
            // An edge used twice in the same direction (balance ±2) counts as an orientation
            // conflict.
            if (edge.Count == 1)
                boundaryEdges++;
            else if (edge.Count > 2)
                nonManifoldEdges++;
            else if (edge.DirectionBalance != 0)
                orientationConflicts++;
        }

        var watertight = edges.Count > 0 &&
                         boundaryEdges == 0 &&
                         nonManifoldEdges == 0;
        // Volume and centroid are reported only for closed, consistently wound meshes with
        // non-negligible volume; otherwise they are null.
        var trustworthyVolume = watertight &&
                                orientationConflicts == 0 &&
                                Math.Abs(signedTetraVolume) > 1e-12;
        (double X, double Y, double Z)? centroid = trustworthyVolume
            ? (
                centroidX / signedTetraVolume,
                centroidY / signedTetraVolume,
                centroidZ / signedTetraVolume)
            : null;

        return new MeshAnalysis(
            surfaceArea,
            trustworthyVolume ? Math.Abs(signedTetraVolume) : null,
            centroid,
            watertight,
            boundaryEdges,
            nonManifoldEdges,
            orientationConflicts,
            degenerateTriangles,
            flippedTriangles,
            comparedTriangles);
    }

    private static bool IsValidIndex(int index, int vertexValueCount)
    {
        // Integer division drops a partial trailing vertex: 9 values allow indices 0..2, and 0
        // values allow none.
        return index >= 0 && index <= (vertexValueCount / 3) - 1;
    }

    private static MeshAnalysis CanceledAnalysis()
    {
        // Cancellation yields zeros and nulls, with watertight false.
        return new MeshAnalysis(
            0, null, null, false, 0, 0, 0, 0, 0, 0);
    }

    private readonly record struct VertexKey(float X, float Y, float Z);
    private readonly record struct EdgeKey(int A, int B);
    private readonly record struct EdgeUse(int Count, int DirectionBalance);
}
