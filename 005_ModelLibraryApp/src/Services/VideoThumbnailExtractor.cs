using System.IO;
using System.Windows.Media.Imaging;
using WinRuntime = global::Windows;

namespace ModelLibrary.App.Services;

/// <summary>A still frame of a video, taken from the thumbnail Windows itself keeps for video files.</summary>
internal static class VideoThumbnailExtractor
{
	private const uint RequestedSize = 256;

	/// <summary>
	/// A frozen frame that other threads can encode, or null when Windows has no frame for the file
	/// (only a file-type icon, an unknown codec, or a file it cannot read).
	/// </summary>
	public static async Task<BitmapSource?> ExtractAsync(string path, CancellationToken cancellationToken)
	{
		try
		{
			var file = await WinRuntime.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask(cancellationToken).ConfigureAwait(false);
			using var thumbnail = await file.GetThumbnailAsync(
				WinRuntime.Storage.FileProperties.ThumbnailMode.VideosView,
				RequestedSize,
				WinRuntime.Storage.FileProperties.ThumbnailOptions.ResizeThumbnail).AsTask(cancellationToken).ConfigureAwait(false);
			// An icon instead of an image means the system could not decode a frame.
			if (thumbnail is null || thumbnail.Size == 0 || thumbnail.Type != WinRuntime.Storage.FileProperties.ThumbnailType.Image)
			{
				return null;
			}

			using var stream = thumbnail.AsStreamForRead();
			var frame = new BitmapImage();
			frame.BeginInit();
			frame.CacheOption = BitmapCacheOption.OnLoad;
			frame.StreamSource = stream;
			frame.EndInit();
			frame.Freeze();
			return frame;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return null;
		}
	}
}
