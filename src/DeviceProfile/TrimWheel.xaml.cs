/*
 * Code-behind for a WPF window: InitializeComponent in the constructor loads the XAML layout, and
 * the close button's click handler closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenneRia.DeviceProfile
{
    /// <summary>
    /// Interaction logic for TrimWheel.xaml
    /// </summary>
    public partial class TrimWheel : Window
    {
        public TrimWheel()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
