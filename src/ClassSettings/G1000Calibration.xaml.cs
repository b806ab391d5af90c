/*
 * Sends G1000 display commands through CommandBridge. Swap_Click alternates between sending 1 and
 * 0, and Version_Click alternates the version string it sends; each is followed by a success
 * message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenneRia.ClassSettings
{
    public partial class G1000Calibration : Window
    {
        /// <summary>
        /// Both toggles live only in this window instance, so each new G1000Calibration starts
        /// again with a swap of 1 and a version of "2.0".
        /// </summary>
        private int counter = 0;
        string currentXFDVersion = "2.0";

        public G1000Calibration()
        {
            InitializeComponent();
        }

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DeviceSection settings = new DeviceSection();
            settings.Show();
            this.Close();
        }

        private void Swap_Click(object sender, RoutedEventArgs e)
        {
            if (counter == 0)
            {
                CommandBridge.XFDSwapSend(1);
                counter = 1;
            }
            else
            {
                CommandBridge.XFDSwapSend(0);
                counter = 0;
            }

            MessageBox.Show("G1000 function has been swapped successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Version_Click(object sender, RoutedEventArgs e)
        {
            // The current value is sent before it is flipped, so successive clicks send "2.0",
            // "1.0", "2.0" in turn.
            CommandBridge.XFDVersionSelectionSend(currentXFDVersion);

            currentXFDVersion = currentXFDVersion == "1.0" ? "2.0" : "1.0";

            MessageBox.Show("G1000 has been calibrated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
