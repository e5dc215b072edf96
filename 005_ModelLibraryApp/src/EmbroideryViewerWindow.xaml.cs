/*
 * Shows one embroidery design as a zoomable, pannable stitch preview, and exports or prints it as
 * a bitmap. The constructor fills the summary texts and then builds one Path per colour-change
 * block on StitchCanvas, scaled from millimetres to canvas units. Fit, ApplyZoom and the mouse
 * handlers share the PreviewScale and PreviewTranslate transforms, so zoom and pan only move the
 * view and never touch the geometry. Export and print read the same canvas Paths back and redraw
 * them onto a white bitmap, ignoring the current pan and zoom.
 */
using ModelLibrary.Embroidery;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ModelLibrary.App.Native;
using Path = System.Windows.Shapes.Path;

namespace ModelLibrary.App;

/// <summary>
/// Full-size viewer for a single embroidery design: pan/zoom preview of every stitch,
/// plus export to PNG and printer printing.
/// </summary>
public partial class EmbroideryViewerWindow : Window
{
    private const double PixelsPerMm = 4.0; // internal canvas resolution before the initial fit

    // Per-section color cycle so the 2D preview reads as a real machine-embroidery
    // simulation: each thread color (the gaps between Color Change stitches) gets
    // its own color instead of the whole design sharing one stroke.
    private static readonly Color[] ColorPalette =
    {
        Color.FromRgb(0x5A, 0xA9, 0xFF), // accent blue
        Color.FromRgb(0xFF, 0x7A, 0x59),
        Color.FromRgb(0x7B, 0xE0, 0xA0),
        Color.FromRgb(0xFF, 0xD1, 0x66),
        Color.FromRgb(0xC7, 0x92, 0xEA),
        Color.FromRgb(0x4F, 0xD1, 0xC5),
        Color.FromRgb(0xF8, 0xA5, 0xC2),
        Color.FromRgb(0xA0, 0xC4, 0xFF)
    };

    private readonly EmbroideryDesign _design;
    private readonly string _fileName;

    /// <summary>
    /// Set after the first automatic fit, so later window resizes keep whatever zoom and pan the
    /// user has chosen.
    /// </summary>
    private bool _hasFitOnce;
    private bool _isPanning;
    /// <summary>
    /// The host-relative mouse position at the last pan step; each move adds only the difference
    /// since this point.
    /// </summary>
    private Point _lastPanScreenPoint;

    internal EmbroideryViewerWindow(EmbroideryDesign design, string fileName)
    {
        InitializeComponent();

        _design = design;
        _fileName = fileName;

        WindowChrome.ApplyDarkTitleBar(this);

        // A missing or whitespace-only label falls back to the file name; Print_Click uses the
        // same rule for its heading.
        TitleText.Text = string.IsNullOrWhiteSpace(design.Label) ? fileName : design.Label;
        SubtitleText.Text = fileName;
        SizeText.Text = $"{design.WidthMm:0.0} x {design.HeightMm:0.0} mm";
        StitchCountText.Text = $"{design.NormalStitchCount:N0}";
        JumpCountText.Text = $"{design.JumpCount:N0}";
        ColorChangeCountText.Text = $"{design.ColorChangeCount:N0}";
        ThreadColorCountText.Text = $"{design.ThreadColorCount:N0}";

        // Runs after InitializeComponent because it fills StitchCanvas and toggles EmptyText, both
        // created by the XAML.
        BuildStitchVisuals();
    }

    /// <summary>
    /// Builds one Path per *color-change block* so each thread color gets its own
    /// color — a proper machine-embroidery simulation rather than one flat
    /// stroke for the whole design. Jumps / trims / color changes break the
    /// stitch path. Uses a single <see cref="StreamGeometry"/> per block
    /// (built once, then frozen) linked to a per-block StreamGeometryContext, so
    /// even very large designs stay a small, fast visual tree.
    /// </summary>
    private void BuildStitchVisuals()
    {
        StitchCanvas.Children.Clear();

        // An empty design leaves the canvas without children, and both export and print return
        // early for it.
        if (_design.Stitches.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        EmptyText.Visibility = Visibility.Collapsed;
        // Canvas size in units at 4 per mm: a 100 x 50 mm design gives 400 x 200. Math.Max keeps
        // at least 1 so Fit never divides by zero.
        StitchCanvas.Width = Math.Max(1, _design.WidthMm * PixelsPerMm);
        StitchCanvas.Height = Math.Max(1, _design.HeightMm * PixelsPerMm);

        // Shifts the design so its minimum corner lands at 0,0. With MinX = -12.5, a stitch at X =
        // 10 maps to 22.5 mm, which is 90 units.
        double offsetX = -_design.MinX;
        double offsetY = -_design.MinY;

        int colorIndex = 0;
        StreamGeometry? current = null;
        StreamGeometryContext? context = null;
        // True once BeginFigure has set a start point in the current geometry. After a jump, trim
        // or colour change it is false, so the next normal stitch starts a new figure instead of
        // drawing a connecting line.
        bool figureOpen = false;

        void FlushColorBlock()
        {
            if (current is null)
            {
                return;
            }
            // The context is closed before freezing because a StreamGeometry only takes its
            // content once the context is closed. Freezing the geometry and the brush makes them
            // immutable.
            context!.Close();
            current.Freeze();

            // The modulo wraps the palette, so a ninth block reuses the first of the eight
            // colours.
            Brush stroke = new SolidColorBrush(ColorPalette[colorIndex % ColorPalette.Length]);
            stroke.Freeze();

            var path = new Path
            {
                Data = current,
                Stroke = stroke,
                StrokeThickness = 1.1,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            StitchCanvas.Children.Add(path);

            // Clearing these lets the final FlushColorBlock call add nothing when no block is
            // open.
            current = null;
            context = null;
        }

        void StartColorBlock()
        {
            // StartColorBlock always flushes first, so back-to-back colour changes still add a
            // Path each, even with empty geometry.
            FlushColorBlock();
            current = new StreamGeometry();
            context = current.Open();
            figureOpen = false;
        }

        // A block is opened before the loop so that stitches before any colour change have a
        // context to draw into.
        StartColorBlock();
        foreach (Stitch stitch in _design.Stitches)
        {
            var point = new Point((stitch.X + offsetX) * PixelsPerMm, (stitch.Y + offsetY) * PixelsPerMm);

            switch (stitch.Type)
            {
                case StitchType.ColorChange:
                    // A colour change ends the current geometry and opens a new one; its own
                    // coordinate is never drawn.
                    colorIndex++;
                    StartColorBlock();
                    break;
                case StitchType.Jump:
                case StitchType.Trim:
                    figureOpen = false;
                    break;
                case StitchType.Normal:
                    if (!figureOpen)
                    {
                        // The first normal stitch after a break only sets the start point. Lines
                        // appear from the second stitch on.
                        context!.BeginFigure(point, isFilled: false, isClosed: false);
                        figureOpen = true;
                    }
                    else
                    {
                        context!.LineTo(point, isStroked: true, isSmoothJoin: false);
                    }
                    break;
            }
        }
        // Adds the last block, which no colour change has closed.
        FlushColorBlock();
    }

    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Waits until the host has a real size, since Fit divides the host size by the content
        // size.
        if (_hasFitOnce || PreviewHost.ActualWidth <= 0 || PreviewHost.ActualHeight <= 0)
        {
            return;
        }
        _hasFitOnce = true;
        Fit();
    }

    private void Fit()
    {
        double contentWidth = Math.Max(StitchCanvas.Width, 1);
        double contentHeight = Math.Max(StitchCanvas.Height, 1);
        double availableWidth = Math.Max(PreviewHost.ActualWidth, 1);
        double availableHeight = Math.Max(PreviewHost.ActualHeight, 1);

        // Leaves about an 8% margin. Example: a host of 800 x 600 and a canvas of 400 x 200 give
        // min(2, 3) x 0.92 = 1.84, then a translate of (800 - 736) / 2 = 32 and (600 - 368) / 2 =
        // 116.
        double scale = Math.Clamp(
            Math.Min(availableWidth / contentWidth, availableHeight / contentHeight) * 0.92,
            MinScale,
            MaxScale);

        PreviewScale.ScaleX = scale;
        PreviewScale.ScaleY = scale;
        PreviewTranslate.X = (availableWidth - contentWidth * scale) / 2;
        PreviewTranslate.Y = (availableHeight - contentHeight * scale) / 2;
    }

    private void Preview_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Any delta that is not positive, including zero, zooms out.
        double factor = e.Delta > 0 ? 1.15 : 1 / 1.15;
        ApplyZoom(factor, e.GetPosition(PreviewHost));
    }

    /// <summary>
    /// Bounds shared by Fit and ApplyZoom.
    /// </summary>
    private const double MinScale = 0.02;
    private const double MaxScale = 60;

    /// <summary>Zooms the preview by <paramref name="factor"/> around <paramref name="screenAnchor"/> (or the viewport center).</summary>
    private void ApplyZoom(double factor, Point? screenAnchor = null)
    {
        // worldBefore is the canvas point under the anchor. The translate is then reset so that
        // the same point stays under the anchor. Example: anchor 100, translate 20, scale 2 give
        // world 40; at factor 1.25 the scale becomes 2.5 and the translate 100 - 40 x 2.5 = 0.
        Point anchor = screenAnchor ?? new Point(PreviewHost.ActualWidth / 2, PreviewHost.ActualHeight / 2);
        Point worldBefore = new(
            (anchor.X - PreviewTranslate.X) / PreviewScale.ScaleX,
            (anchor.Y - PreviewTranslate.Y) / PreviewScale.ScaleY);

        // At either limit the factor has no effect, and the translate works out the same as
        // before.
        double newScale = Math.Clamp(PreviewScale.ScaleX * factor, MinScale, MaxScale);
        PreviewScale.ScaleX = newScale;
        PreviewScale.ScaleY = newScale;

        PreviewTranslate.X = anchor.X - worldBefore.X * newScale;
        PreviewTranslate.Y = anchor.Y - worldBefore.Y * newScale;
    }

    private void Preview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isPanning = true;
        _lastPanScreenPoint = e.GetPosition(PreviewHost);
        // Capture keeps move and button-up events arriving while the pointer is outside the host,
        // so a drag can always end.
        PreviewHost.CaptureMouse();
    }

    private void Preview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isPanning = false;
        PreviewHost.ReleaseMouseCapture();
    }

    private void Preview_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }

        Point current = e.GetPosition(PreviewHost);
        // The view moves by the raw screen difference, so the pan speed is the same at every zoom
        // level.
        PreviewTranslate.X += current.X - _lastPanScreenPoint.X;
        PreviewTranslate.Y += current.Y - _lastPanScreenPoint.Y;
        _lastPanScreenPoint = current;
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(1.25);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(1 / 1.25);

    private void Fit_Click(object sender, RoutedEventArgs e) => Fit();

    /// <summary>Renders the fully-detailed design (ignoring pan/zoom) to an in-memory bitmap.</summary>
    private RenderTargetBitmap RenderDesignBitmap(double extraScale)
    {
        // The output size is the canvas size times extraScale; a 400-unit canvas at 6 gives 2400
        // pixels.
        double width = Math.Max(1, StitchCanvas.Width) * extraScale;
        double height = Math.Max(1, StitchCanvas.Height) * extraScale;

        var drawingVisual = new DrawingVisual();
        using (DrawingContext context = drawingVisual.RenderOpen())
        {
            // Fills the background first; without it the Pbgra32 bitmap would be transparent
            // behind the strokes.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            // The scale also widens the pen, so the stroke thickness grows with the geometry. Pop
            // below undoes this push.
            context.PushTransform(new ScaleTransform(extraScale, extraScale));

            // Re-draw each color-block path with its own stroke and thickness on a
            // white background, independent of the on-screen pan/zoom.
            foreach (Path path in StitchCanvas.Children.OfType<Path>())
            {
                // The geometry is drawn directly rather than through the Path element, so the
                // Path's stroke settings are copied onto a new Pen.
                var pen = new Pen(path.Stroke, path.StrokeThickness)
                {
                    LineJoin = PenLineJoin.Round,
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                context.DrawGeometry(null, pen, path.Data);
            }

            context.Pop();
        }

        // Rounds up to whole pixels at 96 DPI, so each device-independent unit becomes one pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawingVisual);
        return bitmap;
    }

    private void ExportPng_Click(object sender, RoutedEventArgs e)
    {
        if (_design.Stitches.Count == 0)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export embroidery design as PNG",
            Filter = "PNG image (*.png)|*.png",
            FileName = System.IO.Path.GetFileNameWithoutExtension(_fileName) + ".png"
        };

        // ShowDialog returns a nullable bool, so both cancel and null abort.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // A factor of 6 gives 24 pixels per mm.
            RenderTargetBitmap bitmap = RenderDesignBitmap(6);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream fileStream = File.Create(dialog.FileName);
            encoder.Save(fileStream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here; any other exception propagates.
            MessageBox.Show($"The image could not be saved: {ex.Message}", "Export PNG", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_design.Stitches.Count == 0)
        {
            return;
        }

        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() != true)
        {
            return;
        }

        // Print renders at 4x, which is 16 pixels per mm.
        RenderTargetBitmap bitmap = RenderDesignBitmap(4);
        string title = string.IsNullOrWhiteSpace(_design.Label) ? _fileName : _design.Label;

        var panel = new StackPanel
        {
            Width = printDialog.PrintableAreaWidth,
            Background = Brushes.White
        };

        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.Black,
            Margin = new Thickness(24, 24, 24, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"{_design.WidthMm:0.0} x {_design.HeightMm:0.0} mm  ·  {_design.NormalStitchCount:N0} stitches  ·  {_design.ColorChangeCount:N0} color change(s)  ·  {_design.ThreadColorCount:N0} thread color(s) (simulated)",
            FontSize = 12,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(24, 0, 24, 20)
        });
        // Uniform stretch keeps the aspect ratio inside MaxWidth, which is the printable width
        // less the 24-unit margin on each side.
        panel.Children.Add(new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = System.Windows.Media.Stretch.Uniform,
            MaxWidth = printDialog.PrintableAreaWidth - 48,
            MaxHeight = printDialog.PrintableAreaHeight - 140,
            Margin = new Thickness(24, 0, 24, 24)
        });

        // The panel never joins a window's visual tree, so Measure and Arrange must lay it out by
        // hand before PrintVisual.
        panel.Measure(new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight));
        panel.Arrange(new Rect(new Point(0, 0), panel.DesiredSize));

        printDialog.PrintVisual(panel, title);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
