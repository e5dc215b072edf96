/*
 * Turns a raster image file into a one-page printable document, capping the decoded bitmap at
 * about sixteen million pixels. WebP files are decoded with SkiaSharp on the thread pool, and
 * every other extension goes through the Windows Runtime decoder, which also applies EXIF
 * orientation. Both paths end in a frozen premultiplied BGRA bitmap at 96 DPI, and the constructor
 * picks the page orientation from it. GetPage then has the base class fit that bitmap into the
 * printable area.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinRuntime = global::Windows;

namespace ModelLibrary.App.Services;

internal sealed class ImagePrintDocument : PrintDocument
{
    private const double MaxPixels = 16_000_000;
    private BitmapSource _image;
    /// <summary>
    /// Images wider than tall get the landscape page size; square and tall images get portrait,
    /// since the comparison is strict.
    /// </summary>
    private ImagePrintDocument(BitmapSource image)
        : base(image.PixelWidth > image.PixelHeight ? new Size(1056, 816) : new Size(816, 1056)) => _image = image;

    public static async Task<ImagePrintDocument> LoadAsync(string filePath)
    {
        if (Path.GetExtension(filePath).Equals(".webp", StringComparison.OrdinalIgnoreCase))
            return await Task.Run(() => LoadWebP(filePath)).ConfigureAwait(false);

        var file = await WinRuntime.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(filePath)).AsTask().ConfigureAwait(false);
        using var stream = await file.OpenReadAsync().AsTask().ConfigureAwait(false);
        var decoder = await WinRuntime.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask().ConfigureAwait(false);
        // The square root spreads the pixel cap over both axes: for 8000×6000 (48M pixels) the
        // scale is √(1/3) ≈ 0.577, which gives 4618×3464. Images under the cap keep a scale of 1.
        var scale = Math.Min(1, Math.Sqrt(MaxPixels / ((double)decoder.PixelWidth * decoder.PixelHeight)));
        var transform = new WinRuntime.Graphics.Imaging.BitmapTransform { ScaledWidth = Math.Max(1, (uint)(decoder.PixelWidth * scale)), ScaledHeight = Math.Max(1, (uint)(decoder.PixelHeight * scale)) };
        var pixels = await decoder.GetSoftwareBitmapAsync(WinRuntime.Graphics.Imaging.BitmapPixelFormat.Bgra8, WinRuntime.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform, WinRuntime.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, WinRuntime.Graphics.Imaging.ColorManagementMode.DoNotColorManage).AsTask().ConfigureAwait(false);
        using var _ = pixels;
        // Each BGRA pixel takes four bytes, and checked arithmetic makes an oversized image throw
        // OverflowException rather than produce a wrapped length.
        var stride = checked(pixels.PixelWidth * 4);
        var buffer = new WinRuntime.Storage.Streams.Buffer(checked((uint)(stride * pixels.PixelHeight)));
        pixels.CopyToBuffer(buffer);
        using var reader = WinRuntime.Storage.Streams.DataReader.FromBuffer(buffer);
        var bytes = new byte[(int)buffer.Length];
        reader.ReadBytes(bytes);
        var frame = BitmapSource.Create(pixels.PixelWidth, pixels.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, bytes, stride);
        // Freezing lets the bitmap cross threads, because the ConfigureAwait(false) awaits can let
        // this method finish off the UI thread.
        frame.Freeze();
        return new ImagePrintDocument(frame);
    }

    private static ImagePrintDocument LoadWebP(string filePath)
    {
        using var fileStream = File.OpenRead(filePath);
        using var codec = SkiaSharp.SKCodec.Create(fileStream) ?? throw new InvalidDataException("This WebP image could not be decoded.");
        var scale = Math.Min(1, Math.Sqrt(MaxPixels / ((double)codec.Info.Width * codec.Info.Height)));
        // The codec returns a size it can decode near the requested scale, and the bitmap below
        // uses that size rather than the exact product.
        var size = codec.GetScaledDimensions((float)scale);
        var info = new SkiaSharp.SKImageInfo(size.Width, size.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        using var source = new SkiaSharp.SKBitmap(info);
        if (codec.GetPixels(info, source.GetPixels()) != SkiaSharp.SKCodecResult.Success)
            throw new InvalidDataException("This WebP image could not be decoded.");
        // RowBytes sizes the copy instead of width times four because Skia rows may carry padding,
        // and the same value is passed as the stride.
        var bytes = new byte[checked(source.RowBytes * source.Height)];
        System.Runtime.InteropServices.Marshal.Copy(source.GetPixels(), bytes, 0, bytes.Length);
        var frame = BitmapSource.Create(source.Width, source.Height, 96, 96, PixelFormats.Pbgra32, null, bytes, source.RowBytes);
        frame.Freeze();
        return new ImagePrintDocument(frame);
    }

    public override int PageCount => 1;
    public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
    {
        ThrowIfDisposed();
        // Only page 0 exists. The pixel size matters only for its aspect ratio, since FitPage
        // scales it to fill the printable area.
        return pageNumber == 0 ? CreatePage(_image, new Size(_image.PixelWidth, _image.PixelHeight)) : DocumentPage.Missing;
    }

    protected override void DisposeCore() => _image = null!;
}
