namespace ModelLibrary.Printing.Profiles;

/// <summary>
/// How a profile reaches its printer. SlicerOnly hands the model to a slicer instead of a device.
/// </summary>
public enum PrinterConnectionType
{
    SlicerOnly,
    OctoPrint,
    Moonraker,
    PrusaLink,
    PrusaConnect,
    BambuLan,
    NetworkFolderOrUsb,
    SnapmakerLuban
}

public enum SlicerHandoffMode
{
    ImportModels,
    OpenProject
}
