using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;

namespace ModelLibrary.App;

/// <summary>Shows an image or PDF page by page as it will print, and prints it on the paper the user picks.</summary>
public partial class TwoDimensionalPrintPreviewWindow : Window
{
    private readonly PrintDocument _document;
    private readonly string _path;

    /// <param name="document">The loaded pages; the caller disposes it once this dialog closes.</param>
    /// <param name="path">The file the pages come from, which names the print job.</param>
    internal TwoDimensionalPrintPreviewWindow(PrintDocument document, string path)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _document = document;
        _path = path;
        FileText.Text = Path.GetFileName(path);
        PageView.DocumentPaginator = document;
        ShowPage(0);
    }

    private void ShowPage(int pageNumber)
    {
        PageView.PageNumber = Math.Clamp(pageNumber, 0, Math.Max(0, _document.PageCount - 1));
        PageText.Text = $"Page {PageView.PageNumber + 1:N0} of {_document.PageCount:N0}";
        PreviousButton.IsEnabled = PageView.PageNumber > 0;
        NextButton.IsEnabled = PageView.PageNumber < _document.PageCount - 1;
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => ShowPage(PageView.PageNumber - 1);

    private void Next_Click(object sender, RoutedEventArgs e) => ShowPage(PageView.PageNumber + 1);

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog
        {
            UserPageRangeEnabled = _document.PageCount > 1,
            MinPage = 1,
            MaxPage = (uint)_document.PageCount,
            PageRange = new PageRange(1, _document.PageCount)
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The chosen paper in its chosen orientation; the pages are laid out again to fit what
            // the printer can reach on it, which the preview then shows too.
            var paper = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            var printable = new Rect(paper);
            if (dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea is { } area)
            {
                // The printer reports its reach on the portrait sheet.
                var imageable = dialog.PrintTicket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape
                    ? new Rect(area.OriginHeight, area.OriginWidth, area.ExtentHeight, area.ExtentWidth)
                    : new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
                imageable.Intersect(printable);
                if (!imageable.IsEmpty && imageable.Width > 0 && imageable.Height > 0)
                {
                    printable = imageable;
                }
            }

            _document.ConfigurePrint(paper, printable);
            DocumentPaginator pages = dialog.PageRangeSelection == PageRangeSelection.UserPages
                ? new PrintPageRangePaginator(_document, dialog.PageRange.PageFrom, dialog.PageRange.PageTo)
                : _document;
            dialog.PrintDocument(pages, Path.GetFileName(_path));
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Could not print: " + error.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        ShowPage(PageView.PageNumber);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
