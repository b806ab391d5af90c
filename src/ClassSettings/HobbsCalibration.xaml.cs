/*
 * Shows the Hobbs calibration window, whose device back button opens a new DeviceSection window
 * and then closes this one.
 */
using System.Windows;
using System.Windows.Input;

namespace RenneRia.ClassSettings
{
    public partial class HobbsCalibration : Window
    {
        public HobbsCalibration()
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
    }
}
