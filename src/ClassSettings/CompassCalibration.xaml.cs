/*
 * Provides a compass calibration screen where left and right buttons send a move command through
 * CommandBridge. An angle slider and a text box are kept in step, and typed values are held to
 * whole numbers from 1 to 10.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RenneRia.ClassSettings
{
    public partial class CompassCalibration : Window
    {
        public CompassCalibration()
        {
            InitializeComponent();
            AngleSlider.Value = 1;
            AngleInput.Text = "1";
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

        private void LeftClick(object sender, RoutedEventArgs e)
        {

            // Left sends 1 and RightClick sends 0; the angle value is not passed with the command.
            CommandBridge.CMPMoveButtonsSend(1);

        }

        private void RightClick(object sender, RoutedEventArgs e)
        {

            CommandBridge.CMPMoveButtonsSend(0);

        }

        private void AngleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged while InitializeComponent is still building the
            // window, before AngleInput exists.
            if (AngleInput == null) return;

            int angle = (int)Math.Round(AngleSlider.Value);
            AngleInput.Text = angle.ToString();
        }

        private void AngleInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only allow digits
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void AngleInput_LostFocus(object sender, RoutedEventArgs e)
        {
            // Example: typing 25 and leaving the box gives 10 in both controls, and 0 gives 1.
            // Text that does not parse, such as an empty box, is replaced with the slider's
            // rounded value.
            if (int.TryParse(AngleInput.Text, out int value))
            {
                // Clamp between range
                value = Math.Max(1, Math.Min(10, value));
                AngleSlider.Value = value;
                AngleInput.Text = value.ToString();
            }
            else
            {
                // Reset to current slider value if parsing fails
                AngleInput.Text = ((int)Math.Round(AngleSlider.Value)).ToString();
            }
        }
    }
}
