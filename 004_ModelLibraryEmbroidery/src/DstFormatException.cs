namespace ModelLibrary.Embroidery;

/// <summary>
/// Raised when a buffer cannot be interpreted as a valid DST (Tajima) stitch file.
/// </summary>
public sealed class DstFormatException : Exception
{
    /// <summary>
    /// Used for both a header shorter than 512 bytes and a file whose stitch stream is empty.
    /// </summary>
    public DstFormatException(string message)
        : base(message)
    {
    }
}
