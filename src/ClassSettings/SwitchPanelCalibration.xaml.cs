/*
 * Calibration window for the switch panel whose working action is navigation back to the device
 * list. The Back handler opens a fresh DeviceSection window and then closes this one.
 */
using System.Data.SqlTypes;
using System.IO.Ports;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;


namespace RenneRia.ClassSettings
{
    /// <summary>
    /// Interaction logic for SwitchPanelCalibration.xaml
    /// </summary>
    public partial class SwitchPanelCalibration : Window
    {
        public SwitchPanelCalibration()
        {
            InitializeComponent();



        }

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A new DeviceSection is created on each click, and it is shown before this window
            // closes so the application is never left without an open window.
            DeviceSection window2 = new DeviceSection();
            window2.Show();
            this.Close();
        }

        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
