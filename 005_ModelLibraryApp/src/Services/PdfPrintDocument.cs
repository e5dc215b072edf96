/*
 * Prints a PDF by rasterizing its pages on demand. LoadAsync keeps the opened file stream for the
 * document's lifetime, rejects files with no pages, and seeds the page size from the first page.
 * GetPage blocks while a page renders on the thread pool, caches at most two rendered bitmaps, and
 * lets the base class fit the result into the printable area. Disposal clears the cache and closes
 * the source stream.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using WinRuntime = global::Windows;

namespace ModelLibrary.App.Services;

/// <summary>Renders each PDF page through Windows.Data.Pdf, then composes it into a WPF paginator page.</summary>
internal sealed class PdfPrintDocument : PrintDocument
{
    /// <summary>
    /// Rendering aims for 300 DPI, a factor of 300/96 = 3.125 over the page size, unless that would
    /// exceed the pixel cap.
    /// </summary>
    private const double PrintDpi = 300, MaxPixels = 16_000_000;
    private readonly WinRuntime.Data.Pdf.PdfDocument _pdf;
    private readonly WinRuntime.Storage.Streams.IRandomAccessStream _sourceStream;
    private readonly Dictionary<int, BitmapSource> _images = new();
    private int _newestPage = -1;

    private PdfPrintDocument(WinRuntime.Data.Pdf.PdfDocument pdf, WinRuntime.Storage.Streams.IRandomAccessStream sourceStream) : base(GetFirstPageSize(pdf))
    { _pdf = pdf; _sourceStream = sourceStream; }

    public static async Task<PdfPrintDocument> LoadAsync(string filePath)
    {
        var file = await WinRuntime.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(filePath)).AsTask().ConfigureAwait(false);
        // The stream is not in a using block. On success the document owns it and DisposeCore
        // closes it, and the catch closes it on any failure.
        var stream = await file.OpenReadAsync().AsTask().ConfigureAwait(false);
        try
        {
            var document = await WinRuntime.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream).AsTask().ConfigureAwait(false);
            // The empty check must come first because the constructor reads page 0 for its size.
            return document.PageCount == 0 ? throw new InvalidDataException("This PDF contains no printable pages.") : new PdfPrintDocument(document, stream);
        }
        catch { stream.Dispose(); throw; }
    }

    public override int PageCount => checked((int)_pdf.PageCount);
    private static Size GetFirstPageSize(WinRuntime.Data.Pdf.PdfDocument pdf)
    {
        using var page = pdf.GetPage(0);
        return new Size(page.Size.Width, page.Size.Height);
    }

    public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
    {
        ThrowIfDisposed();
        if (pageNumber < 0 || pageNumber >= PageCount) return DocumentPage.Missing;
        using var page = _pdf.GetPage((uint)pageNumber);
        var sourceSize = new Size(page.Size.Width, page.Size.Height);
        if (!_images.TryGetValue(pageNumber, out var image))
        {
            // Render on a background thread and keep only the two most recent page bitmaps.
            image = Task.Run(() => RenderPageAsync(pageNumber)).GetAwaiter().GetResult();
            // Evicts the page other than the newest, keeping at most two bitmaps cached.
            if (_images.Count >= 2) _images.Remove(_images.Keys.First(key => key != _newestPage));
            // For example, with pages 3 and 4 cached and 4 the newest, a request for page 7 evicts
            // 3, stores 7 and marks 7 as the newest.
            _images[pageNumber] = image;
            _newestPage = pageNumber;
        }

        return CreatePage(image, sourceSize);
    }

    private async Task<BitmapSource> RenderPageAsync(int pageNumber)
    {
        var page = _pdf.GetPage((uint)pageNumber);
        try
        {
            // An 816×1056 page at 3.125 becomes 2550×3300, about 8.4M pixels, so the DPI rule
            // wins. A 2000×2000 page would reach 6250² ≈ 39M, so the cap's √(16M/4M) = 2 applies
            // instead and gives 4000×4000.
            var scale = Math.Min(PrintDpi / 96, Math.Sqrt(MaxPixels / (page.Size.Width * page.Size.Height)));
            var options = new WinRuntime.Data.Pdf.PdfPageRenderOptions { DestinationWidth = Math.Max(1, (uint)Math.Ceiling(page.Size.Width * scale)), DestinationHeight = Math.Max(1, (uint)Math.Ceiling(page.Size.Height * scale)) };
            using var stream = new WinRuntime.Storage.Streams.InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, options).AsTask().ConfigureAwait(false);
            // Rendering leaves the position at the end, so the stream is rewound before reading.
            stream.Seek(0);
            using var reader = new WinRuntime.Storage.Streams.DataReader(stream);
            var bytes = new byte[checked((int)stream.Size)];
            await reader.LoadAsync((uint)bytes.Length).AsTask().ConfigureAwait(false);
            reader.ReadBytes(bytes);

            // Materialise while this thread owns the WinRT stream; WPF uses the detached bitmap thereafter.
            using var managed = new MemoryStream(bytes);
            var image = new BitmapImage();
            // OnLoad decodes the whole stream during EndInit, which is why the managed stream can
            // be closed on return.
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = managed; image.EndInit();
            image.Freeze();
            return image;
        }
        finally { page.Dispose(); }
    }

    protected override void DisposeCore() { _images.Clear(); _sourceStream.Dispose(); }
}
