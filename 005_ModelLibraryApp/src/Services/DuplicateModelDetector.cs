using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;
using ModelLibrary.Rendering.Scene;

namespace ModelLibrary.App.Services;

/// <summary>
/// Confidence is formatted as a percentage in the title, so it is expected in the range 0 to 1.
/// </summary>
internal sealed record DuplicateModelGroup(
    DuplicateMatchKind Kind,
    double Confidence,
    IReadOnlyList<ModelItem> Models)
{
    public string Title => Kind switch
    {
        DuplicateMatchKind.ExactFile => "EXACT / RENAMED COPY",
        DuplicateMatchKind.IdenticalGeometry => "IDENTICAL GEOMETRY",
        _ => $"SIMILAR GEOMETRY · {Confidence:P0}"
    };

    public string Description => Kind switch
    {
        DuplicateMatchKind.ExactFile =>
            "The file contents are byte-for-byte identical, even if the names or folders differ.",
        DuplicateMatchKind.IdenticalGeometry =>
            "The mesh has the same shape and size after ignoring position, vertex order, and triangle order.",
        _ => "The normalized dimensions and shape distributions are highly similar. Review these before removing anything."
    };
}

/// <summary>
/// Processed counts up toward Total while Stage and CurrentFile describe the work in progress.
/// </summary>
internal sealed record DuplicateDetectionProgress(
    int Processed,
    int Total,
    string Stage,
    string CurrentFile);

/// <summary>
/// InterruptedBySafetyLimit is set when the scan stopped because it would have compared more shapes
/// than it allows itself; the groups are then only those found so far.
/// </summary>
internal sealed record DuplicateDetectionResult(
    IReadOnlyList<DuplicateModelGroup> Groups,
    int FilesAnalyzed,
    int FilesSkipped,
    bool InterruptedBySafetyLimit = false);

/// <summary>One group in the duplicates window: its heading and the copies it lists.</summary>
internal sealed class DuplicateModelGroupViewModel(DuplicateModelGroup group)
{
    public string Title => group.Title;

    public string Description => group.Description;

    public IReadOnlyList<ModelItem> Models => group.Models;
}

/// <summary>
/// Finds catalogued models that duplicate one another: byte-identical files, meshes that are the same
/// apart from position and ordering, and meshes whose proportions and shape are highly similar.
/// </summary>
/// <remarks>
/// Each stage works on one model per group of the stage before, so a copy is reported once, in the
/// strictest group it belongs to.
/// </remarks>
internal sealed class DuplicateModelDetectionService
{
    /// <summary>Shape pairs compared before the scan gives up, so a huge library cannot keep it running for hours.</summary>
    private const long DefaultComparisonLimit = 20_000_000;

    /// <summary>The lowest confidence reported as similar geometry.</summary>
    private const double SimilarConfidence = 0.9;

    /// <summary>Positions are compared to the thousandth of a millimetre.</summary>
    private const double PositionStepMm = 0.001;

    private const int DistributionBins = 32;

    /// <summary>About this many surface samples describe a shape, spread over its triangles by area.</summary>
    private const int SurfaceSamples = 4096;

    private readonly SceneManager _scene = SceneManager.CreateDefault();
    private readonly long _comparisonLimit;

    internal DuplicateModelDetectionService(long comparisonLimit = DefaultComparisonLimit)
    {
        _comparisonLimit = comparisonLimit;
    }

    /// <summary>
    /// Runs synchronously; the caller moves it off the UI thread. Cancelling returns what was found so
    /// far instead of throwing.
    /// </summary>
    public DuplicateDetectionResult Scan(
        IReadOnlyCollection<ModelItem> models,
        IProgress<DuplicateDetectionProgress> progress,
        CancellationToken cancellationToken)
    {
        var groups = new List<DuplicateModelGroup>();
        var skipped = new HashSet<ModelItem>();
        DuplicateDetectionResult Result(bool interrupted = false) =>
            new(groups, models.Count - skipped.Count, skipped.Count, interrupted);

        // Stage 1: only files that share their length with another can be byte-identical, so only
        // those are read.
        var lengths = new List<(ModelItem Model, long Length)>();
        foreach (var model in models)
        {
            try
            {
                var file = new FileInfo(model.FilePath);
                if (file.Exists)
                    lengths.Add((model, file.Length));
                else
                    skipped.Add(model);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                skipped.Add(model);
            }
        }

        var sameLength = lengths.GroupBy(entry => entry.Length).Where(group => group.Count() > 1)
            .SelectMany(group => group).Select(entry => entry.Model).ToArray();
        var hashes = new Dictionary<ModelItem, string>();
        for (var index = 0; index < sameLength.Length; index++)
        {
            if (cancellationToken.IsCancellationRequested)
                return Result();
            var model = sameLength[index];
            progress.Report(new DuplicateDetectionProgress(index, sameLength.Length, "Comparing file contents", Path.GetFileName(model.FilePath)));
            try
            {
                using var stream = File.OpenRead(model.FilePath);
                hashes[model] = Convert.ToHexString(SHA256.HashData(stream));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped.Add(model);
            }
        }

        var copies = new HashSet<ModelItem>();
        foreach (var group in sameLength.Where(hashes.ContainsKey).GroupBy(model => hashes[model]).Where(group => group.Count() > 1))
        {
            groups.Add(new DuplicateModelGroup(DuplicateMatchKind.ExactFile, 1, [.. group]));
            copies.UnionWith(group.Skip(1));
        }

        // Stage 2: every loadable model not already a copy is read once and described.
        var loadable = lengths.Select(entry => entry.Model)
            .Where(model => !copies.Contains(model) && !skipped.Contains(model) && _scene.CanLoad(model.FilePath))
            .ToArray();
        var shapes = new List<Shape>();
        for (var index = 0; index < loadable.Length; index++)
        {
            if (cancellationToken.IsCancellationRequested)
                return Result();
            var model = loadable[index];
            progress.Report(new DuplicateDetectionProgress(index, loadable.Length, "Reading model geometry", Path.GetFileName(model.FilePath)));
            try
            {
                var geometry = _scene.LoadAsync(model.FilePath, cancellationToken).GetAwaiter().GetResult();
                if (Describe(model, geometry) is { } shape)
                    shapes.Add(shape);
            }
            catch (OperationCanceledException)
            {
                return Result();
            }
            catch (Exception)
            {
                // A file the loaders cannot read is left out of the geometry stages.
                skipped.Add(model);
            }
        }

        var distinct = new List<Shape>();
        foreach (var group in shapes.GroupBy(shape => shape.Key))
        {
            if (group.Count() > 1)
                groups.Add(new DuplicateModelGroup(DuplicateMatchKind.IdenticalGeometry, 1, [.. group.Select(shape => shape.Model)]));
            distinct.Add(group.First());
        }

        // Stage 3: only shapes whose proportions are close enough to reach the threshold are
        // compared; sorting on the middle proportion lets the sweep stop early.
        distinct.Sort((left, right) => left.Proportions[1].CompareTo(right.Proportions[1]));
        var parent = Enumerable.Range(0, distinct.Count).ToArray();
        var confidence = new double[distinct.Count];
        Array.Fill(confidence, 1d);
        int Root(int index)
        {
            // Each step also points the entry at its grandparent, which keeps the chains short.
            while (parent[index] != index)
                index = parent[index] = parent[parent[index]];
            return index;
        }

        long comparisons = 0;
        for (var left = 0; left < distinct.Count; left++)
        {
            if (cancellationToken.IsCancellationRequested)
                return Result();
            progress.Report(new DuplicateDetectionProgress(left, distinct.Count, "Comparing shapes", ""));
            for (var right = left + 1;
                 right < distinct.Count && distinct[right].Proportions[1] - distinct[left].Proportions[1] <= 1 - SimilarConfidence;
                 right++)
            {
                if (++comparisons > _comparisonLimit)
                    return Result(interrupted: true);
                var similarity = Similarity(distinct[left], distinct[right]);
                if (similarity < SimilarConfidence)
                    continue;
                int leftRoot = Root(left), rightRoot = Root(right);
                if (leftRoot == rightRoot)
                    continue;
                // A group is as confident as the weakest match that joined it.
                var joined = Math.Min(similarity, Math.Min(confidence[leftRoot], confidence[rightRoot]));
                parent[rightRoot] = leftRoot;
                confidence[leftRoot] = joined;
            }
        }

        foreach (var group in Enumerable.Range(0, distinct.Count).GroupBy(Root).Where(group => group.Count() > 1)
                     .OrderByDescending(group => confidence[group.Key]))
        {
            groups.Add(new DuplicateModelGroup(DuplicateMatchKind.SimilarGeometry, confidence[group.Key],
                [.. group.Select(index => distinct[index].Model)]));
        }

        progress.Report(new DuplicateDetectionProgress(distinct.Count, distinct.Count, "Comparing shapes", ""));
        return Result();
    }

    /// <summary>
    /// Proportions: the box sides sorted longest first, divided by the longest. Distribution: the share
    /// of the surface at each distance from its centroid, in steps of the box diagonal.
    /// </summary>
    private sealed record Shape(ModelItem Model, string Key, double[] Proportions, double[] Distribution);

    private static Shape? Describe(ModelItem model, ModelGeometry geometry)
    {
        var vertices = geometry.Vertices;
        var indices = geometry.Indices;
        var triangles = indices.Count / 3;
        if (triangles == 0)
            return null;

        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var index in indices)
        {
            double x = vertices[index * 3], y = vertices[index * 3 + 1], z = vertices[index * 3 + 2];
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
        }

        double[] sides = [maxX - minX, maxY - minY, maxZ - minZ];
        Array.Sort(sides);
        Array.Reverse(sides);
        var diagonal = Math.Sqrt(sides.Sum(side => side * side));
        if (sides[0] <= 0)
            return null;

        // Identity key: every triangle as its three positions measured from the box's minimum
        // corner, started at its smallest corner so the winding is kept, reduced to a 64-bit
        // fingerprint; the sorted fingerprints are hashed, so the triangle order drops out.
        var fingerprints = new ulong[triangles];
        Span<long> corners = stackalloc long[9];
        for (var triangle = 0; triangle < triangles; triangle++)
        {
            var first = 0;
            for (var corner = 0; corner < 3; corner++)
            {
                var vertex = indices[triangle * 3 + corner] * 3;
                corners[corner * 3] = Step(vertices[vertex] - minX);
                corners[corner * 3 + 1] = Step(vertices[vertex + 1] - minY);
                corners[corner * 3 + 2] = Step(vertices[vertex + 2] - minZ);
                if (corners.Slice(corner * 3, 3).SequenceCompareTo(corners.Slice(first * 3, 3)) < 0)
                    first = corner;
            }

            ulong fingerprint = 0;
            for (var value = 0; value < 9; value++)
                fingerprint = Mix(fingerprint + (ulong)corners[(first * 3 + value) % 9] * 0x9E3779B97F4A7C15);
            fingerprints[triangle] = fingerprint;
        }

        Array.Sort(fingerprints);
        var key = Convert.ToHexString(SHA256.HashData(MemoryMarshal.AsBytes(fingerprints.AsSpan())));
        return new Shape(model, key, [1, sides[1] / sides[0], sides[2] / sides[0]], Distribution(vertices, indices, diagonal));
    }

    private static long Step(double offset) => (long)Math.Round(offset / PositionStepMm);

    /// <summary>The 64-bit finalizer of SplitMix64, so every input bit reaches every output bit.</summary>
    private static ulong Mix(ulong value)
    {
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EB;
        return value ^ (value >> 31);
    }

    /// <summary>
    /// Each triangle is split into m × m equal parts, m growing with its share of the area, and the
    /// centre of each part is one sample; so the result hardly depends on how the surface was
    /// triangulated.
    /// </summary>
    private static double[] Distribution(IReadOnlyList<float> vertices, IReadOnlyList<int> indices, double diagonal)
    {
        var triangles = indices.Count / 3;
        (double X, double Y, double Z) Corner(int triangle, int corner)
        {
            var vertex = indices[triangle * 3 + corner] * 3;
            return (vertices[vertex], vertices[vertex + 1], vertices[vertex + 2]);
        }

        double Area(int triangle)
        {
            var (a, b, c) = (Corner(triangle, 0), Corner(triangle, 1), Corner(triangle, 2));
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            var crossX = uy * vz - uz * vy;
            var crossY = uz * vx - ux * vz;
            var crossZ = ux * vy - uy * vx;
            return Math.Sqrt(crossX * crossX + crossY * crossY + crossZ * crossZ) / 2;
        }

        double totalArea = 0, centreX = 0, centreY = 0, centreZ = 0;
        for (var triangle = 0; triangle < triangles; triangle++)
        {
            var (a, b, c) = (Corner(triangle, 0), Corner(triangle, 1), Corner(triangle, 2));
            var area = Area(triangle);
            totalArea += area;
            centreX += area * (a.X + b.X + c.X) / 3;
            centreY += area * (a.Y + b.Y + c.Y) / 3;
            centreZ += area * (a.Z + b.Z + c.Z) / 3;
        }

        var histogram = new double[DistributionBins];
        if (totalArea <= 0 || diagonal <= 0)
            return histogram;
        centreX /= totalArea;
        centreY /= totalArea;
        centreZ /= totalArea;
        for (var triangle = 0; triangle < triangles; triangle++)
        {
            var (a, b, c) = (Corner(triangle, 0), Corner(triangle, 1), Corner(triangle, 2));
            var share = Area(triangle) / totalArea;
            var parts = (int)Math.Clamp(Math.Ceiling(Math.Sqrt(share * SurfaceSamples)), 1, 64);
            var weight = share / (parts * parts);
            void Sample(double u, double v)
            {
                var x = a.X + u * (b.X - a.X) + v * (c.X - a.X) - centreX;
                var y = a.Y + u * (b.Y - a.Y) + v * (c.Y - a.Y) - centreY;
                var z = a.Z + u * (b.Z - a.Z) + v * (c.Z - a.Z) - centreZ;
                var bin = (int)(Math.Sqrt(x * x + y * y + z * z) / diagonal * DistributionBins);
                histogram[Math.Clamp(bin, 0, DistributionBins - 1)] += weight;
            }

            // The m² parts are the upright triangles (i + j ≤ m - 1) and the inverted ones
            // (i + j ≤ m - 2) of the regular subdivision; each sample is a part's centre.
            for (var i = 0; i < parts; i++)
            {
                for (var j = 0; i + j < parts; j++)
                {
                    Sample((i + 1d / 3) / parts, (j + 1d / 3) / parts);
                    if (i + j < parts - 1)
                        Sample((i + 2d / 3) / parts, (j + 2d / 3) / parts);
                }
            }
        }

        return histogram;
    }

    /// <summary>
    /// How close the proportions are (one less the largest difference) times how much of the two
    /// distributions overlaps, so 1 means the same shape at any size.
    /// </summary>
    private static double Similarity(Shape left, Shape right)
    {
        var proportions = 1 - Math.Max(Math.Abs(left.Proportions[1] - right.Proportions[1]),
            Math.Abs(left.Proportions[2] - right.Proportions[2]));
        var overlap = left.Distribution.Zip(right.Distribution, Math.Min).Sum();
        return Math.Clamp(proportions * overlap, 0, 1);
    }
}
