/*
 * Handles the two-dimensional print button. SVG files go to the WebView2 browser print dialog,
 * while PDFs and other files are loaded into a print document and shown in a modal preview. The
 * path is captured before the awaits and compared afterwards, so a file switched during loading is
 * neither previewed nor given its button state.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ModelLibrary.App.Services;

namespace ModelLibrary.App;

public partial class MainWindow : ILibraryManagerHost
{
    /// <summary>Opens a print preview for the loaded image or PDF, or the browser print UI for SVG drawings.</summary>
    private async void PrintTwoDimensional_Click(object sender, RoutedEventArgs e)
    {
        if (_loadedPdfPath == null)
        {
            _viewModel.StatusText = "Select an image or PDF before printing.";
            return;
        }
        var path = _loadedPdfPath;
        try
        {
            if (Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                PdfView.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                return;
            }
            // Disabled while loading so repeated clicks cannot start a second load; the finally
            // block restores it.
            PrintTwoDimensionalButton.IsEnabled = false;
            using PrintDocument document = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? await PdfPrintDocument.LoadAsync(path)
                : await ImagePrintDocument.LoadAsync(path);
            // Another file may have been loaded during the await, so a stale document is dropped
            // and disposed by the using instead of shown.
            if (!string.Equals(path, _loadedPdfPath, StringComparison.OrdinalIgnoreCase)) return;
            new TwoDimensionalPrintPreviewWindow(document, path) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            _viewModel.StatusText = "Could not open the print preview: " + ex.Message;
        }
        finally
        {
            // Only the still-current file's load restores the button, and only while the WebView2
            // core exists.
            if (string.Equals(path, _loadedPdfPath, StringComparison.OrdinalIgnoreCase))
                PrintTwoDimensionalButton.IsEnabled = PdfView.CoreWebView2 != null;
        }
    }
}
