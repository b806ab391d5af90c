/*
 * Calibration window for the throttle whose working action is returning to the device list. The
 * back-button overlay handler opens a new DeviceSection window and closes this one. The save and
 * setting handlers are wired from the markup. None of them reads or stores any calibration data,
 * so opening and closing this window changes no saved settings.
 */
using System.Data.SqlTypes;
using System.IO.Ports;
using System.Management;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

using Microsoft.FlightSimulator.SimConnect;
using System.Windows.Media.Media3D;
using System.Text.Json;
using Microsoft.Win32;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Timers;
using SharpDX;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;


using SharpDX.DirectInput;
using System.Windows.Threading;
using SharpDX;

namespace RenneRia.ClassSettings
{
    /// <summary>
    /// Interaction logic for Throttle.xaml
    /// </summary>
    public partial class ThrottleCalibration : Window
    {
        public ThrottleCalibration()
        {
            InitializeComponent();




        }

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Clicking the overlay, not the Back element, is what leaves this window.
        /// </summary>
        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A new DeviceSection is built on every click and shown before this window closes, so
            // a window stays open throughout.
            DeviceSection window2 = new DeviceSection();
            window2.Show();
            this.Close();
        }

        private void save(object sender, RoutedEventArgs e)
        {
        }

        private void ThrottleSetting(object sender, MouseButtonEventArgs e)
        {


        }
   }
}
