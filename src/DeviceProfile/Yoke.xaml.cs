/*
 * Code-behind for a WPF window: the constructor loads its XAML layout via InitializeComponent, and
 * clicking the close button closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenneRia.DeviceProfile
{
    /// <summary>
    /// Interaction logic for Yoke.xaml
    /// </summary>
    public partial class Yoke : Window
    {
        public Yoke()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
