/*
 * Two display roles, PFD and MFD, backed by the ints 0 and 1.
 */
#nullable disable
namespace RenneRia;

public enum DisplayRole : int
{
    PFD,
    MFD,
}
