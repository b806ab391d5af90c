/*
 * Holds one shared nullable string field, which stays null until code assigns it.
 */
namespace RenneRia
{
    internal class ProfileComboBox
    {
        internal static string? SelectedItem;
    }
}
