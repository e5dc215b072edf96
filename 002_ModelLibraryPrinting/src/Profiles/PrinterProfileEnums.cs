namespace ModelLibrary.Printing.Profiles;

/// <summary>
/// How a profile reaches its printer. None hands the model to a slicer instead of a device.
/// </summary>
public enum PrinterConnectionType
{
    None,
    OctoPrint,
    Moonraker,
    PrusaLink,
    PrusaConnect,
    BambuLan,
    FileTransfer,
    SnapmakerLuban
}

public enum SlicerHandoffMode
{
    SeparateModelsOnPlate,
    OpenProject,
    Automatic
}
