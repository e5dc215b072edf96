/*
 * Holds the editable settings for one printer: slicer paths and arguments, connection details,
 * build volume, tool count, filament spools and per-tool assignments. These classes carry no
 * logic. PrinterProfileStore saves them with System.Text.Json's default property naming, so every
 * public settable property is part of the stored format. Renaming a property means values saved
 * under the old name are no longer read back.
 */
namespace ModelLibrary.Printing.Profiles;

public sealed class PrinterProfile {
	public SlicerHandoffMode HandoffMode { get; set; }
	public PrinterConnectionType ConnectionType { get; set; }
	public bool IsDefault { get; set; }
	/// <summary>
	/// Each new instance gets a fresh Guid, but an Id present in loaded JSON replaces it, so a
	/// profile keeps its identity across save and load.
	/// </summary>
	public Guid Id { get; set; } = Guid.NewGuid();
	public string Name { get; set; } = string.Empty;
	public string SlicerName { get; set; } = string.Empty;
	public string SlicerGuiExecutablePath { get; set; } = string.Empty;
	public string SlicerExecutablePath { get; set; } = string.Empty;
	public string SlicerConfigPath { get; set; } = string.Empty;
	public string MachineProfilePath { get; set; } = string.Empty;
	public string ProcessProfilePath { get; set; } = string.Empty;
	public string FilamentConfigPath { get; set; } = string.Empty;
	public string SlicerArgumentsTemplate { get; set; } = string.Empty;
	public bool SnapmakerStableModeEnabled { get; set; } = true;
	public string HostAddress { get; set; } = string.Empty;
	public string ApiKey { get; set; } = string.Empty;
	public double BedWidthMm { get; set; } = 256d;
	public double BedDepthMm { get; set; } = 256d;
	public double BuildHeightMm { get; set; } = 256d;
	public double NozzleDiameterMm { get; set; } = 0.4;
	public int ToolCount { get; set; } = 1;
	/// <summary>
	/// Both lists start empty, but JSON with an explicit null can still set them to null, which is
	/// why PrinterProfileStore.LoadAsync resets them after reading.
	/// </summary>
	public List<FilamentSpoolProfile> FilamentSpools { get; set; } = new();
	public List<ToolSlotAssignment> ToolAssignments { get; set; } = new();
	public bool LiveMonitoringEnabled { get; set; } = true;
	public bool NotificationsEnabled { get; set; } = true;
}

public sealed class FilamentSpoolProfile {
	public double RemainingGrams { get; set; }
	public double CostPerKilogram { get; set; }
	public Guid Id { get; set; } = Guid.NewGuid();
	public string Name { get; set; } = string.Empty;
	public string Material { get; set; } = "PLA";
	public string ColorHex { get; set; } = "#FFFFFF";
	public bool IsActive { get; set; } = true;
}

public sealed class ToolSlotAssignment {
	/// <summary>
	/// Null means no spool is recorded for this tool; the type matches FilamentSpoolProfile.Id.
	/// </summary>
	public Guid? SpoolId { get; set; }
	public int ToolNumber { get; set; } = 1;
	public string Material { get; set; } = string.Empty;
	public string ColorHex { get; set; } = string.Empty;
}
