using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace ModelLibrary.Core.Models;



/// <summary>
/// Represents a single 3D model file in our library. Carries the file
/// metadata plus thumbnail and geometry values that may arrive later. The
/// "pending" flags drive placeholder rendering until those values are set.
/// </summary>
public sealed class ModelItem : INotifyPropertyChanged
{
    /// <summary>
    /// Notifies CategoriesSummary on any add, remove or clear, so the summary stays current without
    /// each caller raising it.
    /// </summary>
    public ModelItem()
    {
        Categories.CollectionChanged += (_, _) =>
            OnPropertyChanged(nameof(CategoriesSummary));
    }

    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Name { get; init; }

    public required string FilePath { get; init; }

    public required string Format { get; init; }

    public long FileSizeBytes { get; init; }

    public DateTime ModifiedUtc { get; init; }

    public DateTime DateAddedUtc { get; init; } = DateTime.UtcNow;

    private string? _thumbnailPath;
    public string? ThumbnailPath
    {
        get => _thumbnailPath;
        set => SetField(ref _thumbnailPath, value);
    }

    private bool _isThumbnailPending;
    public bool IsThumbnailPending
    {
        get => _isThumbnailPending;
        set => SetField(ref _isThumbnailPending, value);
    }

    // Dimensions are stored in millimeters. They are optional so the labels
    // keep showing "pending" until values are known.
    private double? _widthMm;
    public double? WidthMm
    {
        get => _widthMm;
        // DimensionsLabel depends on all three axes, so each setter raises it only when its own
        // value actually changed.
        set { if (SetField(ref _widthMm, value)) OnPropertyChanged(nameof(DimensionsLabel)); }
    }

    private double? _depthMm;
    public double? DepthMm
    {
        get => _depthMm;
        set { if (SetField(ref _depthMm, value)) OnPropertyChanged(nameof(DimensionsLabel)); }
    }

    private double? _heightMm;
    public double? HeightMm
    {
        get => _heightMm;
        set { if (SetField(ref _heightMm, value)) OnPropertyChanged(nameof(DimensionsLabel)); }
    }

    private long? _triangleCount;
    public long? TriangleCount
    {
        get => _triangleCount;
        set { if (SetField(ref _triangleCount, value)) OnPropertyChanged(nameof(TriangleLabel)); }
    }

    private bool _isFavorite;
    public bool IsFavorite
    {
        get => _isFavorite;
        set => SetField(ref _isFavorite, value);
    }

    private int _sentToSlicerCount;
    public int SentToSlicerCount
    {
        get => _sentToSlicerCount;
        set
        {
            // Both derived properties are re-notified because HasBeenSentToSlicer reads the count
            // and the label is refreshed alongside it.
            if (SetField(ref _sentToSlicerCount, value))
            {
                OnPropertyChanged(nameof(HasBeenSentToSlicer));
                OnPropertyChanged(nameof(LastSentToSlicerLabel));
            }
        }
    }

    private DateTime? _lastSentToSlicerUtc;
    public DateTime? LastSentToSlicerUtc
    {
        get => _lastSentToSlicerUtc;
        set
        {
            if (SetField(ref _lastSentToSlicerUtc, value))
            {
                OnPropertyChanged(nameof(LastSentToSlicerLabel));
            }
        }
    }

    public bool HasBeenSentToSlicer => SentToSlicerCount > 0;

    public string LastSentToSlicerLabel =>
        LastSentToSlicerUtc is null
            ? "Never sent to slicer"
            : $"Last sent to slicer: {LastSentToSlicerUtc.Value.ToLocalTime():g}";

    public string DisplaySize
    {
        get
        {
            // Binary units: 1536 bytes shows as "1.5 KB", 1048576 as "1.0 MB"; anything under 1024
            // is shown in whole bytes.
            const long KB = 1024, MB = KB * 1024, GB = MB * 1024;

            return FileSizeBytes switch
            {
                >= GB => $"{FileSizeBytes / (double)GB:0.0} GB",
                >= MB => $"{FileSizeBytes / (double)MB:0.0} MB",
                >= KB => $"{FileSizeBytes / (double)KB:0.0} KB",
                _ => $"{FileSizeBytes} B"
            };
        }
    }

    // Displayed dimensions are always in millimeters.
    public string DimensionsLabel =>
        WidthMm is not null && DepthMm is not null && HeightMm is not null
            ? $"{WidthMm:0.#} x {DepthMm:0.#} x {HeightMm:0.#} mm"
            : "Dimensions: pending";

    public string FolderPath =>
        Path.GetDirectoryName(FilePath) ?? string.Empty;

    /// <summary>
    /// A default DateTime means the value was never set, so it is shown as "Unknown" rather than as
    /// year one.
    /// </summary>
    public string ModifiedLabel =>
        ModifiedUtc == default ? "Unknown" : ModifiedUtc.ToLocalTime().ToString("g");

    public string DateAddedLabel =>
        DateAddedUtc == default ? "Unknown" : DateAddedUtc.ToLocalTime().ToString("g");

    public string TriangleLabel =>
        TriangleCount is not null
            ? $"Triangles: {TriangleCount:N0}"
            : "Triangles: pending";

    // Changes to the collection raise a CategoriesSummary notification. Up to
    // two names are shown; larger sets get a "+N" suffix.
    public ObservableCollection<Category> Categories { get; } = [];

    public string CategoriesSummary
    {
        get
        {
            if (Categories.Count == 0)
            {
                return string.Empty;
            }

            const int previewCount = 2;
            var preview = string.Join(", ",
                Categories.Take(previewCount).Select(c => c.Name));
            // With three categories A, B, C this gives "A, B +1"; with two or fewer, remaining is
            // zero or negative and no suffix is added.
            var remaining = Categories.Count - previewCount;
            return remaining > 0 ? $"{preview} +{remaining}" : preview;
        }
    }

    /// <summary>
    /// Creates a copy that takes the file and geometry fields from
    /// <paramref name="scanned"/> while keeping the user-mutable state —
    /// Id, DateAddedUtc, favorite, send-to-slicer count and time, and
    /// assigned categories — of this item.
    /// </summary>
    public ModelItem WithRescannedContent(ModelItem scanned)
    {
        // Thumbnail path and pending flag are not copied, so the merged item starts with them
        // unset.
        var merged = new ModelItem
        {
            Id = Id,
            Name = scanned.Name,
            FilePath = scanned.FilePath,
            Format = scanned.Format,
            FileSizeBytes = scanned.FileSizeBytes,
            ModifiedUtc = scanned.ModifiedUtc,
            DateAddedUtc = DateAddedUtc,
            IsFavorite = IsFavorite,
            SentToSlicerCount = SentToSlicerCount,
            LastSentToSlicerUtc = LastSentToSlicerUtc,
            WidthMm = scanned.WidthMm,
            DepthMm = scanned.DepthMm,
            HeightMm = scanned.HeightMm,
            TriangleCount = scanned.TriangleCount
        };

        // Categories has only a getter and cannot be assigned in the initializer, so the same
        // Category instances are added one by one.
        foreach (var category in Categories)
        {
            merged.Categories.Add(category);
        }

        return merged;
    }

    /// <summary>
    /// Whether a fresh scan of this file matches what is already indexed:
    /// same modification time, size, name and format.
    /// </summary>
    public bool HasSameContentAs(ModelItem scanned) =>
        ModifiedUtc == scanned.ModifiedUtc
        && FileSizeBytes == scanned.FileSizeBytes
        && Name == scanned.Name
        && Format == scanned.Format;

    // ---- INotifyPropertyChanged boilerplate -------------------

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the value changed, letting callers raise dependent notifications just
    /// on a real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
