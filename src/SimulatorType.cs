/*
 * Identifies the simulator in use, with None as the zero value.
 */
#nullable disable
namespace RenneRia;

public enum SimulatorType : int
{
    None,
    MSFS,
    XPlane,
}
