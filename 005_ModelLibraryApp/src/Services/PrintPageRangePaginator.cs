/*
 * Exposes a slice of another paginator and shifts page numbers so that its page 0 is the slice's
 * first page. Page size changes pass through to the wrapped paginator.
 */
using System.Windows;
using System.Windows.Documents;

namespace ModelLibrary.App.Services;

/// <summary>Maps an inclusive one-based page range onto another paginator.</summary>
internal sealed class PrintPageRangePaginator : DocumentPaginator
{
    private readonly DocumentPaginator _source;
    private readonly int _first;

    public PrintPageRangePaginator(DocumentPaginator source, int firstPage, int lastPage)
    {
        if (firstPage < 1 || lastPage < firstPage || lastPage > source.PageCount)
            throw new ArgumentOutOfRangeException(nameof(firstPage), "Select pages within this document.");
        _source = source;
        _first = firstPage - 1;
        PageCount = lastPage - firstPage + 1;
    }

    public override bool IsPageCountValid => true;
    public override int PageCount { get; }
    public override Size PageSize { get => _source.PageSize; set => _source.PageSize = value; }
    public override IDocumentPaginatorSource Source => _source.Source;
    public override DocumentPage GetPage(int pageNumber) =>
        (uint)pageNumber < PageCount ? _source.GetPage(_first + pageNumber) : DocumentPage.Missing;
}
