/*
 * Code-behind for a WPF window: the constructor loads the XAML layout through InitializeComponent,
 * and the close button's click handler closes the window.
 */
using System.Windows;

namespace RenneRia.DeviceProfile
{
    /// <summary>
    /// Interaction logic for ThrottleSetting.xaml
    /// </summary>
    public partial class ThrottleSetting : Window
    {
        public ThrottleSetting()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
