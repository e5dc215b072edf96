using System.Numerics;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Rendering.Analysis;
using ModelLibrary.Rendering.Loaders;
using ModelLibrary.Rendering.Scene;
using ModelLibrary.Rendering.Thumbnails;
using ModelLibrary.Rendering.Writers;

namespace ModelLibrary.Tests;

/// <summary>
/// xUnit creates a new instance per test, so each test gets its own TempDir, removed in Dispose.
/// </summary>
public sealed class RenderingTests : IDisposable
{
    private static readonly ModelColor Red = new(255, 0, 0);
    private static readonly ModelColor Green = new(0, 255, 0);
    private static readonly ModelColor Blue = new(0, 0, 255);
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Shifts only the X coordinates (every third value) by dx.
    /// </summary>
    private static ModelGeometry Tetra(float dx = 0) =>
        new(TestFiles.TetraVertices.Select((v, i) => i % 3 == 0 ? v + dx : v).ToArray(), TestFiles.TetraIndices);

    /// <summary>
    /// The quad and four-vertex faces must be split into two triangles. The OBJ uses negative,
    /// relative indices.
    /// </summary>
    [Theory]
    [InlineData("ascii.stl", 1)]
    [InlineData("binary.stl", 1)]
    [InlineData("quad.obj", 2)]
    [InlineData("ascii.ply", 2)]
    [InlineData("binary.ply", 1)]
    [InlineData("model.gltf", 1)]
    [InlineData("model.glb", 1)]
    [InlineData("cm.3mf", 1)]
    public async Task LoadAsync_ReadsEachFormat(string name, int triangles)
    {
        var path = _dir.File(name);
        switch (name)
        {
            case "ascii.stl": File.WriteAllText(path, TestFiles.AsciiStl); break;
            case "binary.stl": File.WriteAllBytes(path, TestFiles.BinaryStl()); break;
            case "quad.obj": File.WriteAllText(path, "# quad\nv 0 0 0\nv 10 0 0\nv 10 10 0\nv 0 10 0\nf -4 -3 -2 -1\n"); break;
            case "ascii.ply":
                File.WriteAllText(path, "ply\nformat ascii 1.0\nelement vertex 4\nproperty float x\nproperty float y\nproperty float z\n" +
                    "element face 1\nproperty list uchar int vertex_indices\nend_header\n0 0 0\n10 0 0\n10 10 0\n0 10 0\n4 0 1 2 3\n");
                break;
            case "binary.ply": File.WriteAllBytes(path, TestFiles.BinaryPly()); break;
            case "model.gltf":
                File.WriteAllText(path, TestFiles.Gltf("data:application/octet-stream;base64," + Convert.ToBase64String(TestFiles.GltfBuffer)));
                break;
            case "model.glb": File.WriteAllBytes(path, TestFiles.Glb()); break;
            case "cm.3mf":
                // Written in centimetres; the 10 mm bounds check expects the loader to convert to
                // millimetres.
                TestFiles.ThreeMf(path, $"<resources><object id=\"1\" type=\"model\">{TestFiles.MeshXml(1)}</object></resources><build><item objectid=\"1\"/></build>", "centimeter");
                break;
        }

        var geometry = await SceneManager.CreateDefault().LoadAsync(path);

        Assert.Equal(triangles * 3, geometry.Indices.Count);
        var bounds = ModelBounds.FromVertices(geometry.Vertices);
        // Only the values that pass through a unit or float conversion are rounded, to absorb
        // float error.
        Assert.Equal(new ModelBounds(0, 0, 0, 10, 10, 0), bounds with
        {
            MaxX = MathF.Round(bounds.MaxX, 3), MaxY = MathF.Round(bounds.MaxY, 3), MinZ = MathF.Round(bounds.MinZ, 3)
        });
    }

    [Fact]
    public async Task LoadAsync_RejectsUnknownFormatsMissingFilesAndBrokenHeaders()
    {
        var scene = SceneManager.CreateDefault();
        await Assert.ThrowsAsync<NotSupportedException>(() => scene.LoadAsync(_dir.File("model.xyz", "x")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => scene.LoadAsync(_dir.File("gone.stl")));
        // Big-endian PLY, a PLY header without end_header, and 16 zero bytes posing as GLB must
        // all be rejected as bad data.
        await Assert.ThrowsAsync<InvalidDataException>(() => scene.LoadAsync(_dir.File("big.ply", "ply\nformat binary_big_endian 1.0\nend_header\n")));
        await Assert.ThrowsAsync<InvalidDataException>(() => scene.LoadAsync(_dir.File("nohdr.ply", "ply\nformat ascii 1.0\nelement vertex 0\n")));
        await Assert.ThrowsAsync<InvalidDataException>(() => scene.LoadAsync(_dir.File("bad.glb", new byte[16])));
    }

    [Fact]
    public async Task LoadAsync_BrokenAsciiStlGivesEmptyGeometry()
    {
        // A truncated facet gives empty geometry rather than an exception.
        var path = _dir.File("cut.stl", "solid t\nfacet normal 0 0 1\nvertex 0 0 0\nvertex 1 0 0\nendsolid\n");

        var geometry = await SceneManager.CreateDefault().LoadAsync(path);

        Assert.Empty(geometry.Vertices);
    }

    [Fact]
    public async Task LoadAsync_GltfBufferOutsideTheModelFolderIsNotRead()
    {
        _dir.File("outside.bin", TestFiles.GltfBuffer);
        // The buffer is referenced with ../, outside the model's folder. It must not be read, so
        // every vertex stays 0.
        var path = _dir.File("sub/model.gltf", TestFiles.Gltf("../outside.bin"));

        var geometry = await SceneManager.CreateDefault().LoadAsync(path);

        Assert.All(geometry.Vertices, value => Assert.Equal(0f, value));
    }

    [Fact]
    public async Task LoadAsync_GltfNormalsUnderAScaledNodeStayUnitLength()
    {
        // Three normals are appended after the positions. byteLength 72 is 36 bytes of positions
        // (3 x VEC3 x 4 bytes) plus 36 of normals.
        var data = Convert.ToBase64String([.. TestFiles.GltfBuffer, .. new[] { 0f, 1, 0, 0, 1, 0, 0, 1, 0 }.SelectMany(BitConverter.GetBytes)]);
        var path = _dir.File("scaled.gltf", "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":72,\"uri\":\"data:application/octet-stream;base64," + data + "\"}]," +
            "\"bufferViews\":[{\"buffer\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":36}]," +
            "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"},{\"bufferView\":1,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0,\"NORMAL\":1}}]}],\"nodes\":[{\"mesh\":0,\"scale\":[1,3,1]}],\"scenes\":[{\"nodes\":[0]}]}");

        var geometry = await SceneManager.CreateDefault().LoadAsync(path);

        // Despite the node's Y scale of 3, each normal must come out unit length.
        Assert.All(geometry.Normals!.Chunk(3), normal => Assert.Equal([0f, 0f, 1f], normal));
    }

    [Fact]
    public async Task ThreeMfLoader_TriangleCornersIndexTheObjectsTextureGroup()
    {
        var path = _dir.File("textured.3mf");
        TestFiles.ThreeMf(path,
            "<resources><m:texture2d id=\"4\" path=\"/3D/Texture/t.png\" contenttype=\"image/png\"/><m:texture2dgroup id=\"5\" texid=\"4\">" +
            "<m:tex2coord u=\"0\" v=\"0\"/><m:tex2coord u=\"1\" v=\"0\"/><m:tex2coord u=\"0\" v=\"1\"/></m:texture2dgroup>" +
            $"<object id=\"1\" pid=\"5\" pindex=\"0\">{TestFiles.MeshXml().Replace("v3=\"2\"", "v3=\"2\" p1=\"0\" p2=\"1\" p3=\"2\"")}</object></resources>" +
            "<build><item objectid=\"1\"/></build>", extra: ("3D/Texture/t.png", "png"));

        var geometry = await new ThreeMfModelLoader().LoadAsync(path);

        Assert.Equal([0, 1, 2], geometry.Textures!.Single().TriangleCoordinateIndices);
    }

    private string ColouredThreeMf()
    {
        // Object 3 takes base material index 1 (Blue), and object 4 colour group index 0 (Green).
        // Object 4 is moved 50 along X.
        var path = _dir.File("colours.3mf");
        TestFiles.ThreeMf(path,
            "<resources><basematerials id=\"1\"><base name=\"Red\" displaycolor=\"#FF0000\"/><base name=\"Blue\" displaycolor=\"#0000FF\"/></basematerials>" +
            "<m:colorgroup id=\"2\"><m:color color=\"#00FF00\"/></m:colorgroup>" +
            $"<object id=\"3\" type=\"model\" pid=\"1\" pindex=\"1\">{TestFiles.MeshXml()}</object>" +
            $"<object id=\"4\" type=\"model\" pid=\"2\" pindex=\"0\">{TestFiles.MeshXml()}</object></resources>" +
            "<build><item objectid=\"3\"/><item objectid=\"4\" transform=\"1 0 0 0 1 0 0 0 1 50 0 0\"/></build>");
        return path;
    }

    [Fact]
    public async Task LoadPartsAsync_GivesEachBuildItemItsColourAndPlace()
    {
        var parts = await new ThreeMfModelLoader().LoadPartsAsync(ColouredThreeMf());

        Assert.Equal(2, parts.Count);
        Assert.Equal((Blue, 1), (parts[0].Geometry.Color, parts[0].ColorIndex));
        Assert.Equal((Green, 0), (parts[1].Geometry.Color, parts[1].ColorIndex));
        Assert.Equal(50f, ModelBounds.FromVertices(parts[1].Geometry.Vertices).MinX);
    }

    [Fact]
    public async Task LoadAsync_ThreeMfWithItemsOfDifferentColoursKeepsPerTriangleColours()
    {
        var geometry = await SceneManager.CreateDefault().LoadAsync(ColouredThreeMf());

        // The items differ in colour, so there is no single colour, only a per-triangle palette.
        Assert.Null(geometry.Color);
        var colours = geometry.TriangleColors!;
        Assert.Equal([Blue, Green], colours.PaletteIndexPerTriangle.Select(index => colours.Palette[index]));
    }

    [Fact]
    public async Task LoadAsync_ThreeMfCircularComponentsAreRejected()
    {
        var path = _dir.File("loop.3mf");
        TestFiles.ThreeMf(path,
            "<resources><object id=\"1\"><components><component objectid=\"2\"/></components></object>" +
            "<object id=\"2\"><components><component objectid=\"1\"/></components></object></resources><build><item objectid=\"1\"/></build>");

        // Objects 1 and 2 reference each other, which must be rejected instead of recursing
        // forever.
        await Assert.ThrowsAsync<InvalidDataException>(() => SceneManager.CreateDefault().LoadAsync(path));
    }

    [Fact]
    public void MeshAnalyzer_MeasuresAClosedMesh()
    {
        // Tetra has three right-angle faces with legs of 10: volume 10^3/6, area 3 x 50 plus the
        // slanted face √3/4 x (10√2)², centroid 10/4 per axis.
        var analysis = MeshAnalyzer.Analyze(Tetra());

        Assert.True(analysis.IsClosed);
        Assert.Equal(1000 / 6.0, analysis.VolumeCubicMillimeters!.Value, 6);
        Assert.Equal(150 + Math.Sqrt(3) / 4 * 200, analysis.SurfaceAreaSquareMillimeters, 6);
        Assert.Equal((2.5, 2.5, 2.5), analysis.CentroidMillimeters!.Value);
    }

    [Theory]
    [InlineData(false, 3, 0)]
    [InlineData(true, 0, 3)]
    public void MeshAnalyzer_OpenOrMisWoundMeshHasNoVolume(bool flipLastFace, long boundary, long windingConflicts)
    {
        // Dropping the last face leaves its 3 edges open. Flipping it closes the mesh but makes
        // its 3 edges run the same way as their neighbours.
        int[] indices = flipLastFace ? [.. TestFiles.TetraIndices[..9], 1, 3, 2] : TestFiles.TetraIndices[..9];

        var analysis = MeshAnalyzer.Analyze(new ModelGeometry(TestFiles.TetraVertices, indices));

        Assert.Equal(flipLastFace, analysis.IsClosed);
        Assert.Equal((boundary, windingConflicts), (analysis.BoundaryEdgeCount, analysis.InconsistentWindingEdgeCount));
        Assert.Null(analysis.VolumeCubicMillimeters);
        Assert.Null(analysis.CentroidMillimeters);
    }

    [Fact]
    public void ThreeMfPackageAnalyzer_ReadsPackageDetails()
    {
        var path = _dir.File("package.3mf");
        TestFiles.ThreeMf(path,
            "<metadata name=\"Title\">Bracket</metadata><metadata name=\"Designer\">Ann</metadata>" +
            "<metadata name=\"slicer_version\">2.1</metadata><metadata name=\"Source\">web</metadata>" +
            "<resources><basematerials id=\"1\"><base name=\"PLA Red\" displaycolor=\"#FF0000\"/></basematerials>" +
            $"<object id=\"2\" name=\"Arm\">{TestFiles.MeshXml()}</object><object id=\"3\" name=\"Base\">{TestFiles.MeshXml()}</object></resources>" +
            "<build><item objectid=\"2\"/><item objectid=\"3\" transform=\"1 0 0 0 1 0 0 0 1 5 0 0\"/></build>",
            extra: [("Metadata/thumbnail.png", "png"), ("_rels/.rels", "<Relationships><Relationship Target=\"/3D/3dmodel.model\"/></Relationships>"),
                ("Metadata/model_settings.config", "<config><object id=\"2\"><part id=\"1\" subtype=\"normal_part\"/></object></config>")]);

        var metadata = ThreeMfPackageAnalyzer.Analyze(path);

        Assert.Equal(("Bracket", "Ann", "millimeter"), (metadata.Title, metadata.Creator, metadata.Units));
        Assert.Equal(["Arm", "Base"], metadata.ObjectNames.Order());
        // Only the second item has a transform; one material colour and one relationship are
        // declared.
        Assert.Equal((2, 2, 1, 1, 1), (metadata.ObjectCount, metadata.BuildItemCount, metadata.TransformCount, metadata.ColorCount, metadata.RelationshipCount));
        Assert.Contains("PLA Red", metadata.MaterialNames);
        // slicer_version and model_settings.config count as print metadata, while Source counts as
        // custom metadata.
        Assert.Equal(["slicer_version: 2.1", "model_settings.config"], metadata.PrintMetadata);
        Assert.Equal(["Source: web"], metadata.CustomMetadataNames);
        Assert.True(metadata.HasThumbnail);
    }

    [Fact]
    public void ThumbnailRasterizer_DrawsEachTriangleInItsPaletteColour()
    {
        float[] quad = [0, 0, 0, 10, 0, 0, 10, 10, 0, 0, 10, 0];

        // Every triangle has a palette colour, so the Blue argument must not appear in the image.
        var pixels = ThumbnailRasterizer.Render(quad, [0, 1, 2, 0, 2, 3], new TriangleColorMap([Red, Green], [0, 1]), Blue)!;

        Assert.Equal(ThumbnailRasterizer.Width * ThumbnailRasterizer.Height * 4, pixels.Length);
        var bgra = pixels.Chunk(4).ToArray();
        // The corner pixel is the opaque background, in BGRA order.
        Assert.Equal(new byte[] { 27, 21, 18, 255 }, bgra[0]);
        // BGRA order: index 2 is red, 1 green, 0 blue.
        Assert.Contains(bgra, p => p[2] > 2 * p[0] && p[2] > 2 * p[1]);
        Assert.Contains(bgra, p => p[1] > 2 * p[0] && p[1] > 2 * p[2]);
        Assert.DoesNotContain(bgra, p => p[0] > 2 * p[1] && p[0] > 2 * p[2]);
    }

    [Fact]
    public void ThumbnailRasterizer_GivesNothingForTooFewOrUnusableVertices()
    {
        // Fewer than three vertices, or only NaN coordinates, give null rather than an image.
        Assert.Null(ThumbnailRasterizer.Render([0, 0, 0, 1, 1, 1], [0, 1, 0]));
        Assert.Null(ThumbnailRasterizer.Render(Enumerable.Repeat(float.NaN, 9).ToArray(), [0, 1, 2]));
    }

    [Fact]
    public void ScaleAndArrange_PutsModelsSideBySideOnTheBed()
    {
        var scaled = ModelScaling.Scale(Tetra(), 2);
        Assert.Equal(20f, ModelBounds.FromVertices(scaled.Vertices).MaxZ);
        // 1.96, not the plain ratio 200 / 100 = 2.
        Assert.Equal(1.96, ModelScaling.FactorToFit(100, 50, 20, 200, 200, 200)!.Value, 9);
        // 50 / 200 = 0.25.
        Assert.Equal(0.25, ModelScaling.FactorForSize(200, 50));

        ModelBounds[] bounds = [new(0, 0, 5, 20, 20, 25), new(-10, -10, 0, 10, 10, 30)];
        var offsets = PlateArranger.ArrangeSideBySide(bounds).ToArray();
        var placed = bounds.Select((b, i) => new ModelBounds(
            b.MinX + offsets[i].X, b.MinY + offsets[i].Y, b.MinZ + offsets[i].Z,
            b.MaxX + offsets[i].X, b.MaxY + offsets[i].Y, b.MaxZ + offsets[i].Z)).ToArray();
        // Both models are lifted to Z 0, and their footprints must not overlap in X or Y.
        Assert.All(placed, b => Assert.Equal(0f, b.MinZ));
        Assert.True(placed[0].MaxX <= placed[1].MinX || placed[1].MaxX <= placed[0].MinX
                    || placed[0].MaxY <= placed[1].MinY || placed[1].MaxY <= placed[0].MinY);

        Assert.True(PlateArranger.FitOnBed(offsets, bounds, [0, 1], 220, 220));
        // 0.01 allows for float error at the bed edges.
        Assert.All(bounds.Select((b, i) => (b, o: offsets[i])), x =>
            Assert.True(x.b.MinX + x.o.X >= -0.01f && x.b.MaxX + x.o.X <= 220.01f && x.b.MinY + x.o.Y >= -0.01f && x.b.MaxY + x.o.Y <= 220.01f));
    }

    [Fact]
    public void ScalingAndBedFit_RejectOutOfRangeValues()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => ModelScaling.Scale(Tetra(), 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModelScaling.Scale(Tetra(), double.NaN));
        // A target this small relative to the size gives null instead of a near-zero factor.
        Assert.Null(ModelScaling.FactorForSize(200, 0.001));
        Assert.Null(ModelScaling.FactorToFit(10, 10, 10, 0, 200, 200));
        Assert.Null(ModelScaling.FactorToFit(0, 0, 0, 200, 200, 200));
        // 300 mm wide cannot fit a 220 mm bed.
        Assert.False(PlateArranger.FitOnBed([Vector3.Zero], [new ModelBounds(0, 0, 0, 300, 10, 10)], [0], 220, 220));
    }

    [Fact]
    public void MeshSimplifier_ReducesADenseMeshAndLeavesASmallOneAlone()
    {
        // A 41 x 41 grid of 1681 vertices and 3200 triangles. The sine keeps it non-planar so it
        // cannot collapse trivially.
        const int n = 40;
        var positions = new List<float>();
        var indices = new List<int>();
        for (var y = 0; y <= n; y++)
            for (var x = 0; x <= n; x++)
                positions.AddRange([x, y, MathF.Sin(x * 0.3f) * 3]);
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var i = y * (n + 1) + x;
                indices.AddRange([i, i + 1, i + n + 1, i + 1, i + n + 2, i + n + 1]);
            }

        var simplified = MeshSimplifier.Simplify(positions, indices, null, 200);
        var small = MeshSimplifier.Simplify(TestFiles.TetraVertices, TestFiles.TetraIndices, null, 200);

        Assert.InRange(simplified.Indices.Length / 3, 1, 400);
        Assert.All(simplified.Indices, index => Assert.InRange(index, 0, simplified.Positions.Length / 3 - 1));
        // The 4-triangle tetra is under the target of 200, so it must come back unchanged.
        Assert.Equal(TestFiles.TetraIndices, small.Indices);
    }

    [Fact]
    public void PalettedMesh_SplitsSharedVerticesAlongThePaintBoundary()
    {
        var quad = new ModelGeometry([0, 0, 0, 10, 0, 0, 10, 10, 0, 0, 10, 0], [0, 1, 2, 0, 2, 3],
            TriangleColors: new TriangleColorMap([Red, Green], [0, 1]));

        var mesh = PalettedMesh.Build(quad)!;

        // The two corners shared across the paint boundary (0 and 2) are duplicated, so 4 vertices
        // become 6.
        Assert.Equal(6, mesh.Vertices.Length / 3);
        Assert.Empty(mesh.Indices[..3].Intersect(mesh.Indices[3..]));
        // The palette texture puts red in the left half of U and green in the right.
        Assert.All(mesh.Indices[..3], i => Assert.InRange(mesh.TextureCoordinates[i * 2], 0f, 0.5f));
        Assert.All(mesh.Indices[3..], i => Assert.InRange(mesh.TextureCoordinates[i * 2], 0.5f, 1f));
        Assert.Null(PalettedMesh.Build(quad with { TriangleColors = null }));
    }

    [Fact]
    public async Task GroupWriter_WritesAPlateThatLoadsBackWithColoursAndPlaces()
    {
        var path = _dir.File("out/plate.3mf");

        // Returns true when the parts fit the given bed.
        var fitted = ThreeMfGroupWriter.Write(path, [Tetra(), Tetra()], ["#FF0000", "#00FF00"], bedSize: new Vector2(220, 220));
        var parts = await new ThreeMfModelLoader().LoadPartsAsync(path);

        Assert.True(fitted);
        Assert.Equal([Red, Green], parts.Select(part => part.Geometry.Color));
        var placed = parts.Select(part => ModelBounds.FromVertices(part.Geometry.Vertices)).ToArray();
        Assert.True(placed[0].MaxX <= placed[1].MinX || placed[1].MaxX <= placed[0].MinX
                    || placed[0].MaxY <= placed[1].MinY || placed[1].MaxY <= placed[0].MinY);
        Assert.All(placed, b => Assert.True(b.MinZ == 0 && b.MinX >= 0 && b.MaxX <= 220 && b.MinY >= 0 && b.MaxY <= 220));
    }

    [Fact]
    public async Task GroupWriter_KeepsGroupsTogetherAndReportsAPlateThatIsTooSmall()
    {
        var path = _dir.File("grouped.3mf");
        // Geometry with no vertices is refused.
        Assert.Throws<InvalidOperationException>(() => ThreeMfGroupWriter.Write(path, [new ModelGeometry([], [])]));

        ThreeMfGroupWriter.Write(path, [Tetra(), Tetra(15), Tetra()], arrangementGroups: [7, 7, 8]);
        var minX = (await new ThreeMfModelLoader().LoadPartsAsync(path)).Select(part => ModelBounds.FromVertices(part.Geometry.Vertices).MinX).ToArray();
        // Parts in group 7 keep their 15 mm relative offset instead of being spread apart.
        Assert.Equal(15f, minX[1] - minX[0], 3);

        // Too wide for the bed as arranged, so it is re-packed, and the group keeps its spacing.
        var wide = new ModelGeometry([0, 0, 0, 100, 0, 0, 0, 40, 0, 0, 0, 10], TestFiles.TetraIndices);
        // The wide part is 100 mm across a 150 x 50 bed, so the layout is re-packed. The group
        // still keeps its 20 mm spacing.
        Assert.True(ThreeMfGroupWriter.Write(path, [Tetra(), Tetra(20), wide], arrangementGroups: [7, 7, 8], bedSize: new Vector2(150, 50)));
        minX = (await new ThreeMfModelLoader().LoadPartsAsync(path)).Select(part => ModelBounds.FromVertices(part.Geometry.Vertices).MinX).ToArray();
        Assert.Equal(20f, minX[1] - minX[0], 3);
        // Three 10 mm tetras cannot fit a 20 x 20 bed, so Write reports false.
        Assert.False(ThreeMfGroupWriter.Write(path, [Tetra(), Tetra(15), Tetra()], bedSize: new Vector2(20, 20)));
    }
}
