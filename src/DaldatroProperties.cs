/*
 * Holds one process-wide boolean flag that any code can read or set; it starts false.
 */
namespace RenneRia
{
    public static class DaldatroProperties
    {
        public static bool PanelSkipEnabled { get; set; }
    }
}
