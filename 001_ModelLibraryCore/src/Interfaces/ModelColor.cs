using System.Globalization;

namespace ModelLibrary.Core.Interfaces;

/// <summary>
/// A small RGBA color value. Kept in Core so that loaders (which live in
/// Rendering) can describe colors without depending on any UI type.
/// </summary>
public readonly record struct ModelColor(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>
    /// Parses a hex color string like "#ff8000" or "ff8000", or an
    /// 8-character RRGGBBAA form.
    /// </summary>
    public static bool TryParse(string? text, out ModelColor color)
    {
        // Failure leaves the output at default, which is transparent black.
        color = default;
        var hex = text?.Trim().TrimStart('#');
        // Only 6 or 8 hex digits after trimming and dropping any leading '#'; "fff" or an empty
        // string fails.
        if (hex is not { Length: 6 or 8 } || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        if (hex.Length == 6)
        {
            // A 6-digit value has no alpha, so shift RGB up a byte and append full opacity;
            // "ff8000" becomes 0xFF8000FF.
            value = (value << 8) | 0xFF;
        }

        color = new ModelColor(
            (byte)((value >> 24) & 0xFF),
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF));
        return true;
    }
}
