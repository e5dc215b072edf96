using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ModelLibrary.App.Services;

/// <summary>A picture of what a control shows, drawn from its own visual rather than grabbed from the screen.</summary>
internal static class ViewportSnapshot
{
	/// <summary>A frozen bitmap at the control's on-screen resolution, or null when it has no size or cannot be drawn.</summary>
	public static BitmapSource? TryCapture(FrameworkElement element)
	{
		try
		{
			var width = element.ActualWidth;
			var height = element.ActualHeight;
			if (!(width > 0) || !(height > 0))
			{
				return null;
			}

			var dpi = VisualTreeHelper.GetDpi(element);
			// The control is painted through a brush at the origin, so its position inside the
			// window does not shift it in the picture.
			var visual = new DrawingVisual();
			using (var context = visual.RenderOpen())
			{
				context.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, width, height));
			}

			var bitmap = new RenderTargetBitmap(
				(int)Math.Ceiling(width * dpi.DpiScaleX),
				(int)Math.Ceiling(height * dpi.DpiScaleY),
				dpi.PixelsPerInchX,
				dpi.PixelsPerInchY,
				PixelFormats.Pbgra32);
			bitmap.Render(visual);
			bitmap.Freeze();
			return bitmap;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
