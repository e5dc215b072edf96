/*
 * Produces a PNG thumbnail for a supported file and returns its path, caching under local
 * application data. The cache key is a SHA-256 hash of the path, size and last write time.
 * GenerateAsync picks a branch by extension: a video frame, a downscaled image, a rasterized DST
 * embroidery design, or a mesh loaded by the matching loader and rasterized. Every branch that
 * writes ends in SaveBitmapAsPng. 3MF thumbnails carry a color suffix, which IsCurrent checks so
 * callers can tell a stored 3MF thumbnail made here from one without it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Rendering.Loaders;
using ModelLibrary.Rendering.Thumbnails;
using ModelLibrary.Indexing.FileScanner;
using ModelLibrary.Embroidery;

namespace ModelLibrary.App.Services;

public sealed class StlThumbnailService : IThumbnailService
{
	private readonly StlModelLoader _loader = new();
	private readonly ThreeMfModelLoader _threeMfLoader = new();
	private readonly GlbModelLoader _glbLoader = new();
	private readonly ObjModelLoader _objLoader = new();
	private readonly GltfModelLoader _gltfLoader = new();
	private readonly PlyModelLoader _plyLoader = new();
	private readonly string _cacheDirectory = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"ModelLibrary", "thumbnails");

	/// <summary>
	///	Distinguishes colored renders from the geometry-first placeholders that
	///	many 3MF writers embed; those must be regenerated, not served as-is.
	/// </summary>
	private const string ColorSuffix = "-color";

	/// <summary>
	/// Deletes only top-level PNG files; leftover temporary files stay, and a failed delete
	/// propagates.
	/// </summary>
	public void ClearGeneratedCache()
	{
		if (!Directory.Exists(_cacheDirectory))
		{
			return;
		}

		foreach (var filePath in Directory.EnumerateFiles(_cacheDirectory, "*.png", SearchOption.TopDirectoryOnly))
		{
			File.Delete(filePath);
		}
	}

	/// <summary>
	/// Non-3MF formats are always current. A 3MF thumbnail is current only when its path is given
	/// and its name ends in the suffix, so "abc-color.png" passes while "abc.png" and null do not.
	/// </summary>
	internal static bool IsCurrent(string format, string? thumbnailPath)
		=> !format.Equals("3MF", StringComparison.OrdinalIgnoreCase)
			|| thumbnailPath is not null
				&& Path.GetFileNameWithoutExtension(thumbnailPath).EndsWith(ColorSuffix, StringComparison.OrdinalIgnoreCase);

	public async Task<string?> GenerateAsync(string modelPath, CancellationToken cancellationToken = default)
	{
		var extension = Path.GetExtension(modelPath);
		var isThreeMf = extension.Equals(".3mf", StringComparison.OrdinalIgnoreCase);
		var isGlb = extension.Equals(".glb", StringComparison.OrdinalIgnoreCase);
		var isObj = extension.Equals(".obj", StringComparison.OrdinalIgnoreCase);
		var isGltf = extension.Equals(".gltf", StringComparison.OrdinalIgnoreCase);
		var isPly = extension.Equals(".ply", StringComparison.OrdinalIgnoreCase);
		var isDst = extension.Equals(".dst", StringComparison.OrdinalIgnoreCase);
		var isImage = extension.ToUpperInvariant() is ".JPG" or ".JPEG" or ".GIF" or ".PNG" or ".BMP";
		var isVideo = VideoFileScanner.IsSupportedFormat(extension);
		// A missing file or an unrecognized extension returns null rather than throwing.
		if (!File.Exists(modelPath) ||
			(!extension.Equals(".stl", StringComparison.OrdinalIgnoreCase) && !isThreeMf && !isGlb && !isObj && !isGltf && !isPly
				&& !isDst && !isImage && !isVideo))
		{
			return null;
		}

		var fileInfo = new FileInfo(modelPath);
		// Resizing or rewriting the file changes the key, so a stale thumbnail is never returned;
		// older PNGs are left in the folder. A moved file also gets a new key because the path is
		// part of it.
		var keySource = $"{modelPath}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";
		var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keySource))).ToLowerInvariant();
		var outputPath = Path.Combine(
			_cacheDirectory,
			key + (isThreeMf ? ColorSuffix : string.Empty) + ".png");
		// A cache hit returns the existing file without reading or checking it.
		if (File.Exists(outputPath))
		{
			return outputPath;
		}

		if (isVideo)
		{
			var frame = await VideoThumbnailExtractor.ExtractAsync(modelPath, cancellationToken);
			if (frame is null)
			{
				return null;
			}

			cancellationToken.ThrowIfCancellationRequested();
			return await Task.Run(() => SaveBitmapAsPng(frame, key, outputPath), cancellationToken);
		}

		if (isImage)
		{
			return await Task.Run(() =>
			{
				cancellationToken.ThrowIfCancellationRequested();
				using var stream = File.OpenRead(modelPath);
				var source = new BitmapImage();
				source.BeginInit();
				// OnLoad decodes the whole image during EndInit, so the stream can be disposed
				// when the lambda ends. Freeze lets the bitmap be used from another thread.
				source.CacheOption = BitmapCacheOption.OnLoad;
				// Only the width is set, so the height scales with the aspect ratio.
				source.DecodePixelWidth = 256;
				source.StreamSource = stream;
				source.EndInit();
				source.Freeze();
				cancellationToken.ThrowIfCancellationRequested();
				return SaveBitmapAsPng(source, key, outputPath);
			}, cancellationToken);
		}

		if (isDst)
		{
			return await Task.Run(() =>
			{
				EmbroideryDesign design;
				try
				{
					// An invalid DST file yields null; other exceptions propagate.
					design = DstReader.Read(modelPath);
				}
				catch (DstFormatException)
				{
					return null;
				}

				cancellationToken.ThrowIfCancellationRequested();
				var pixels = EmbroideryThumbnailRasterizer.Render(design);
				return pixels is null ? null : SavePixelsAsPng(pixels, EmbroideryThumbnailRasterizer.Width, EmbroideryThumbnailRasterizer.Height, key, outputPath);
			}, cancellationToken);
		}

		ModelGeometry geometry;
		if (isThreeMf)
		{
			geometry = await _threeMfLoader.LoadAsync(modelPath, cancellationToken);
		}
		else if (isGlb)
		{
			geometry = await _glbLoader.LoadAsync(modelPath, cancellationToken);
		}
		else if (isObj)
		{
			geometry = await _objLoader.LoadAsync(modelPath, cancellationToken);
		}
		else if (isGltf)
		{
			geometry = await _gltfLoader.LoadAsync(modelPath, cancellationToken);
		}
		else if (isPly)
		{
			geometry = await _plyLoader.LoadAsync(modelPath, cancellationToken);
		}
		else
		{
			// STL is the only extension left at this point, since the other formats returned
			// earlier.
			geometry = await _loader.LoadAsync(modelPath, cancellationToken);
		}

		if (geometry.Vertices.Count < 9)
		{
			return null;
		}

		return await Task.Run(() =>
		{
			var pixels = ThumbnailRasterizer.Render(geometry.Vertices, geometry.Indices, geometry.TriangleColors, geometry.Color, cancellationToken);
			if (pixels is null)
			{
				return null;
			}

			cancellationToken.ThrowIfCancellationRequested();
			return SavePixelsAsPng(pixels, ThumbnailRasterizer.Width, ThumbnailRasterizer.Height, key, outputPath);
		}, cancellationToken);
	}

	private string SavePixelsAsPng(byte[] pixels, int width, int height, string key, string outputPath)
	{
		// Bgra32 uses four bytes per pixel, so the stride is width * 4 and a 100 × 100 buffer must
		// hold 40,000 bytes.
		var bitmap = BitmapSource.Create(
			width, height,
			96, 96,
			System.Windows.Media.PixelFormats.Bgra32,
			null,
			pixels,
			width * 4);
		bitmap.Freeze();
		return SaveBitmapAsPng(bitmap, key, outputPath);
	}

	private string SaveBitmapAsPng(BitmapSource bitmap, string key, string outputPath)
	{
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(bitmap));
		Directory.CreateDirectory(_cacheDirectory);
		// The thread id in the temporary name keeps two threads writing the same key from sharing
		// a file. Writing first and then moving over the target means the output path only ever
		// receives a completed PNG.
		var temporaryPath = Path.Combine(
			_cacheDirectory,
			$"{key}.{Environment.CurrentManagedThreadId}.tmp");
		try
		{
			using (var output = File.Create(temporaryPath))
			{
				encoder.Save(output);
			}

			File.Move(temporaryPath, outputPath, overwrite: true);
		}
		catch
		{
			try
			{
				File.Delete(temporaryPath);
			}
			catch (IOException)
			{
			}

			throw;
		}

		return outputPath;
	}

}
