/*
 * Lets the user switch between a circuit breaker panel mode and an ignition panel mode. It shows
 * the matching panel image and bolds the button for the active mode. On open, the saved image path
 * decides what is shown. A confirmed switch writes the mode number, then UpdateImageFromSetting
 * derives the image path from that number, stores it, refreshes the view and saves settings.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RenneRia.ClassSettings
{
    public partial class CircuitBreakerCalibration : Window
    {
        /// <summary>
        /// Both paths are pack URIs to application resources. LoadSavedImage compares the stored
        /// setting with CBPImagePath as an exact string, so the stored value must match it exactly
        /// to count as breaker mode.
        /// </summary>
        private const string CBPImagePath = "pack://application:,,,/Assets/Images/cbpImage3.png";
        private const string IGPImagePath = "pack://application:,,,/Assets/Images/IGPImage.png";

        public CircuitBreakerCalibration()
        {
            InitializeComponent();
            LoadSavedImage();
        }

        /// <summary>
        /// Reads only the stored image path, not BreakerPanelMode, so what shows on open is
        /// whatever UpdateImageFromSetting last saved.
        /// </summary>
        private void LoadSavedImage()
        {
            string imagePath = Properties.Settings.Default.BreakerPanelImage;

            if (string.IsNullOrEmpty(imagePath))
                imagePath = CBPImagePath; // Default to mode 0

            ProductImage.Source = new BitmapImage(new Uri(imagePath));

            // Update button styling based on current mode
            if (imagePath == CBPImagePath)
            {
                BRKButton.FontWeight = FontWeights.Bold;
                IGPButton.FontWeight = FontWeights.Normal;
            }
            else
            {
                // Any stored path other than the breaker image lands here and marks ignition mode
                // as active, not just IGPImagePath.
                IGPButton.FontWeight = FontWeights.Bold;
                BRKButton.FontWeight = FontWeights.Normal;
            }
        }
        /// <summary>
        /// Mode 0 selects the breaker image, and every other mode value, not only 1, selects the
        /// ignition image. The path is written back to BreakerPanelImage before Save so the next
        /// LoadSavedImage shows the same panel.
        /// </summary>
        private void UpdateImageFromSetting()
        {
            if (Properties.Settings.Default.BreakerPanelMode == 0)
            {
                Properties.Settings.Default.BreakerPanelImage = CBPImagePath;
                ProductImage.Source = new BitmapImage(new Uri(CBPImagePath));
                BRKButton.FontWeight = FontWeights.Bold;
                IGPButton.FontWeight = FontWeights.Normal;
            }
            else
            {
                Properties.Settings.Default.BreakerPanelImage = IGPImagePath;
                ProductImage.Source = new BitmapImage(new Uri(IGPImagePath));
                IGPButton.FontWeight = FontWeights.Bold;
                BRKButton.FontWeight = FontWeights.Normal;
            }

            Properties.Settings.Default.Save();
        }

        private void CircuitBreakerSwap(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Switch to Circuit Breaker Mode?", "Confirm Mode Switch",
                                                      MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The mode must be set before UpdateImageFromSetting runs, since that method reads
                // it to pick the image. Declining the prompt leaves both settings untouched.
                Properties.Settings.Default.BreakerPanelMode = 0;
                UpdateImageFromSetting();
            }
        }

        private void IgnitionPanelSwap(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Switch to Ignition Panel Mode?", "Confirm Mode Switch",
                                                      MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                Properties.Settings.Default.BreakerPanelMode = 1;
                UpdateImageFromSetting();
            }
        }

        private void FailureOverlay(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Failure Overlay is currently only available for Circuit Breaker Panel (CBP) mode.\n\n" +
                "Support for additional modes will be added in a future update.",
                "Feature Notice", MessageBoxButton.OK, MessageBoxImage.Information);

            // The overlay window opens once the notice is dismissed, whichever mode is active.
            var overlay = new FailureNotificationOverlay();
            overlay.Show();
        }
        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
