/*
 * Pairs a slicer's display name with its executable path and a default flag.
 */
namespace ModelLibrary.Printing.Profiles;

public sealed record SlicerProfile(string Name, string ExecutablePath, bool IsDefault = false);
