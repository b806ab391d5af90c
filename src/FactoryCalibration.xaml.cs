using System.Windows;
using System.Windows.Input;

namespace RenneRia
{
    /// <summary>
    /// Factory calibration hub: one card per ClassSettings calibration page. CalibrationSection
    /// tracks this window and comes back when it closes.
    /// </summary>
    public partial class FactoryCalibration : Window
    {
        public FactoryCalibration()
        {
            InitializeComponent();
        }

        private void Card_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement card && card.Tag is string tag)
                DeveloperSection.OpenCalibrationPage(tag);
        }

        private void BackButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Close();
    }
}
