/*
 * Writes DST designs from TestFiles.Dst into temporary files and checks the decoded stitches,
 * counts, size, label and thumbnail pixels, along with the refusal of truncated files.
 */
using ModelLibrary.Embroidery;

namespace ModelLibrary.Tests;

public sealed class EmbroideryTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void DstReader_DecodesStitchesAndTheThumbnailDrawsThem()
    {
        var design = DstReader.Read(_dir.File("flower.dst", TestFiles.Dst()));

        Assert.Equal("Flower", design.Label);
        // Six stitch positions, with (10, 10) repeated; the counts below split them by kind.
        Assert.Equal([(0, 0), (10, 0), (10, 10), (10, 10), (10, 10), (10, 10)], design.Stitches.Select(s => (s.X, s.Y)));
        Assert.Equal((4, 1, 0, 1, 2), (design.NormalStitchCount, design.JumpCount, design.SequinCount, design.ColorChangeCount, design.ThreadColorCount));
        Assert.Equal((10, 10), (design.WidthMm, design.HeightMm));

        var pixels = EmbroideryThumbnailRasterizer.Render(design)!;

        // Four bytes per pixel at the rasterizer's fixed width and height.
        Assert.Equal(EmbroideryThumbnailRasterizer.Width * EmbroideryThumbnailRasterizer.Height * 4, pixels.Length);
        // At least one pixel differs from 27, 21, 18 in its first three bytes, so the render is
        // not a single fill of that value.
        Assert.Contains(pixels.Chunk(4), p => p[0] != 27 || p[1] != 21 || p[2] != 18);
    }

    [Theory]
    [InlineData(100)]
    [InlineData(512)]
    public void DstReader_RejectsAFileWithoutHeaderOrStitches(int length)
    {
        // The file is cut to 100 or 512 bytes.
        var path = _dir.File("broken.dst", TestFiles.Dst("")[..length]);

        Assert.Throws<DstFormatException>(() => DstReader.Read(path));
    }

    [Fact]
    public void DstReader_UsesTheFileNameWhenTheHeaderHasNoLabel()
    {
        // The header's label is blank, so the file name without its extension is used.
        Assert.Equal("rose", DstReader.Read(_dir.File("rose.dst", TestFiles.Dst("LA:   "))).Label);
    }
}
