/*
 * Places an image or Unicode text on the system clipboard and reports whether it succeeded. An
 * image is offered both as a standard bitmap and as PNG bytes under a "PNG" format.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ModelLibrary.App.Services;

internal static class ClipboardWriter
{
    public static bool TrySetImage(BitmapSource image)
    {
        var data = new DataObject();
        data.SetImage(image);

        var pngStream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(pngStream);
        data.SetData("PNG", pngStream, false);
        return TrySet(data);
    }

    public static bool TrySetText(string text)
    {
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        return TrySet(data);
    }

    private static bool TrySet(DataObject data)
    {
        // The clipboard is a machine-wide resource. Another application can
        // transiently hold it, so retry a few times before giving up.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // copy: true asks the clipboard to keep the data after this application exits.
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (ExternalException) when (attempt < 4)
            {
                // Attempts 0 to 3 wait 60 ms and retry, and a failure on attempt 4 reaches the
                // next handler, so there are at most five tries.
                Thread.Sleep(60);
            }
            catch (ExternalException)
            {
                return false;
            }
        }
    }
}
