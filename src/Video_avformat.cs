#nullable disable
namespace RenneRia;

/// <summary>
/// The enum values are assigned implicitly by declaration order, starting at 0.
/// </summary>
public enum DisplayRole : int
{
    PFD,
    MFD,
}

/// <summary>
/// None is 0, so it is the default value of the type.
/// </summary>
public enum SimulatorType : int
{
    None,
    MSFS,
    XPlane,
}
