/*
 * Code-behind for a WPF window: the constructor loads its XAML layout through InitializeComponent,
 * the close button's handler closes the window, and Button_Click does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenneRia.DeviceProfile
{
    /// <summary>
    /// Interaction logic for Rudder.xaml
    /// </summary>
    public partial class Rudder : Window
    {
        public Rudder()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
