/*
 * Base paginator for documents drawn as one bitmap per page; it serves as its own paginator source
 * and always reports its page count as valid. Subclasses supply pages and DisposeCore, and they
 * call CreatePage to draw the bitmap on white paper, scaled uniformly and centred in the printable
 * area. ConfigurePrint replaces the paper size and printable area and raises PagesChanged for all
 * pages. Setting PageSize does the same, with the whole page as the printable area.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ModelLibrary.App.Services;

/// <summary>WPF paginator wrapper for native document backends such as PDF and WebP.</summary>
internal abstract class PrintDocument : DocumentPaginator, IDocumentPaginatorSource, IDisposable
{
    private Size _pageSize;
    private Rect _printableArea;
    private bool _disposed;
    protected abstract void DisposeCore();
    protected PrintDocument(Size pageSize) { _pageSize = pageSize; _printableArea = new Rect(pageSize); }
    public override bool IsPageCountValid => true;
    public override IDocumentPaginatorSource Source => this;
    public DocumentPaginator DocumentPaginator => this;
    public override Size PageSize { get => _pageSize; set => ConfigurePrint(value, new Rect(value)); }
    public void ConfigurePrint(Size paperSize, Rect printableArea)
    {
        ThrowIfDisposed();
        if (!IsValid(paperSize) || printableArea.IsEmpty || !IsValid(printableArea.Size))
            throw new ArgumentOutOfRangeException(nameof(paperSize), "The printer reported an invalid page size.");

        _pageSize = paperSize;
        _printableArea = printableArea;
        // Raising PagesChanged from page 0 across every page tells consumers to fetch the pages
        // again with the new layout.
        OnPagesChanged(new PagesChangedEventArgs(0, PageCount));
    }

    protected DocumentPage CreatePage(BitmapSource image, Size sourceSize)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(_pageSize));
            dc.DrawImage(image, FitPage(sourceSize, _printableArea));
        }
        return new DocumentPage(visual, _pageSize, new Rect(_pageSize), _printableArea);
    }

    internal static Rect FitPage(Size sourceSize, Rect printableArea)
    {
        if (!IsValid(sourceSize) || printableArea.IsEmpty || !IsValid(printableArea.Size))
            throw new ArgumentOutOfRangeException(nameof(sourceSize));

        // For a 1000×500 source in a printable area at (36,36) sized 744×984, the scale is
        // min(0.744, 1.968) = 0.744. That gives a 744×372 image placed at (36,342).
        var scale = Math.Min(printableArea.Width / sourceSize.Width, printableArea.Height / sourceSize.Height);
        var width = sourceSize.Width * scale;
        var height = sourceSize.Height * scale;
        return new Rect(printableArea.X + ((printableArea.Width - width) / 2), printableArea.Y + ((printableArea.Height - height) / 2), width, height);
    }

    /// <summary>Accepts only sizes with finite, positive width and height.</summary>
    private static bool IsValid(Size size) => double.IsFinite(size.Width) && double.IsFinite(size.Height) && size.Width > 0 && size.Height > 0;

    protected void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        // Repeated Dispose calls return here, so DisposeCore runs only once.
        if (_disposed) return;
        _disposed = true;
        DisposeCore();
    }
}
