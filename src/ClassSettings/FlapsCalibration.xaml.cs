/*
 * Holds the flap positions for the 10 and 20 degree settings in two notifying properties that are
 * driven by sliders and bound from XAML. On open, stored positions are loaded into both the
 * properties and the sliders. Moving a slider truncates its value to an int and updates its
 * property. SaveFlaps copies both properties into application settings and writes them to disk,
 * and debug output echoes the stored positions on open and after saving.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenneRia.ClassSettings
{
    public partial class FlapsCalibration : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Both backing fields start at 0 and stay 0 unless the constructor finds both stored
        /// positions nonzero.
        /// </summary>
        private int _tenDegreesValue;
        private int _twentyDegreesValue;
        public int TenDegreesValue
        {
            get => _tenDegreesValue;
            set
            {
                // PropertyChanged is raised only on a real change, so a slider moving from 10.2 to
                // 10.8 truncates to 10 both times and notifies nothing.
                if (_tenDegreesValue != value)
                {
                    _tenDegreesValue = value;
                    OnPropertyChanged(nameof(TenDegreesValue));
                }
            }
        }

        public int TwentyDegreesValue
        {
            get => _twentyDegreesValue;
            set
            {
                if (_twentyDegreesValue != value)
                {
                    _twentyDegreesValue = value;
                    OnPropertyChanged(nameof(TwentyDegreesValue));
                }
            }
        }
        public FlapsCalibration()
        {
            InitializeComponent();
            // Pointing DataContext at the window lets XAML bindings resolve TenDegreesValue and
            // TwentyDegreesValue against this instance.
            this.DataContext = this;

            var settings = Properties.Settings.Default;

            System.Diagnostics.Debug.WriteLine("Flap 10 Position: " + RenneRia.Properties.Settings.Default.Flap10Position.ToString());
            System.Diagnostics.Debug.WriteLine("Flap 20 Position: " + RenneRia.Properties.Settings.Default.Flap20Position.ToString());

            // Load saved values if they exist
            if (settings.Flap10Position != 0 && settings.Flap20Position != 0)
            {
                // Loading is all or nothing: if either stored position is 0, neither is applied
                // and both sliders keep their initial values.
                TenDegreesValue = settings.Flap10Position;
                TenDegreesSlider.Value = settings.Flap10Position;

                TwentyDegreesValue = settings.Flap20Position;
                TwentyDegreesSlider.Value = settings.Flap20Position;
            }
        }

        private void TenDegreesSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates toward zero, so 14.9 becomes 14.
            TenDegreesValue = (int)e.NewValue;
        }

        private void TwentyDegreesSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TwentyDegreesValue = (int)e.NewValue;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void FlapsSetting(object sender, MouseButtonEventArgs e)
        {
           
        }

        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DeviceSection settings = new DeviceSection();
            settings.Show();
            this.Close();
        }

        /// <summary>
        /// Saves whatever the properties hold, including 0. A saved 0 in either slot means the next
        /// open skips loading both positions.
        /// </summary>
        private void SaveFlaps(object sender, RoutedEventArgs e)
        {
            // Save to persistent settings
            RenneRia.Properties.Settings.Default.Flap10Position = TenDegreesValue;
            RenneRia.Properties.Settings.Default.Flap20Position = TwentyDegreesValue;
 
            // Write to disk
            RenneRia.Properties.Settings.Default.Save();

            System.Diagnostics.Debug.WriteLine("Flap 10 Position: " + RenneRia.Properties.Settings.Default.Flap10Position.ToString());
            System.Diagnostics.Debug.WriteLine("Flap 20 Position: " + RenneRia.Properties.Settings.Default.Flap20Position.ToString());
        }
    }
}
