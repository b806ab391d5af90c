/*
 * Code-behind for a WPF window: the constructor loads its XAML layout through InitializeComponent,
 * and the close button's click handler closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenneRia.DeviceProfile
{
    /// <summary>
    /// Interaction logic for FlapsPanel.xaml
    /// </summary>
    public partial class FlapsPanel : Window
    {
        public FlapsPanel()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
