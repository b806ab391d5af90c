/*
 * Window for tuning a trim wheel, with center and sensitivity sliders whose values are kept in
 * change-notifying properties and saved to the application settings. The constructor loads saved
 * values and subscribes to three CommandBridge events. These carry live trim direction,
 * sensitivity values pushed from outside, and up/down steps. Closing the window unsubscribes them
 * and tells the bridge that calibration has exited. Up/down steps move a servo position in steps
 * of 10 within 600–1110 and send it through MoveTrimServoSend. Sensitivity is stored as 100 minus
 * the slider position.
 */
using Microsoft.Win32;
using RenneRia.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;


namespace RenneRia.ClassSettings
{
    /// <summary>
    /// Interaction logic for TrimWheelCalibration.xaml
    /// </summary>
    public partial class TrimWheelCalibration : Window, INotifyPropertyChanged
    {


        /// <summary>
        /// Marks the active side of the up/down indicators; WhiteIdle is used both for the inactive
        /// side and for the idle state.
        /// </summary>
        private static readonly System.Windows.Media.Color GreenActive = System.Windows.Media.Color.FromRgb(0x00, 0xE5, 0x76);
        private static readonly System.Windows.Media.Color WhiteIdle = System.Windows.Media.Colors.White;


        private int _TRWcenterValue;
        /// <summary>
        /// Raises PropertyChanged only when the value actually differs, so repeated slider values
        /// cause no extra notifications.
        /// </summary>
        public int TRWCenterValue
        {
            get => _TRWcenterValue;
            set
            {
                if (_TRWcenterValue != value)
                {
                    _TRWcenterValue = value;
                    OnPropertyChanged(nameof(TRWCenterValue));
                }
            }
        }

        private int _TRWSensitivityValue;
        /// <summary>
        /// Holds the saved form of sensitivity, which is 100 minus the slider position: a slider at
        /// 30 gives 70.
        /// </summary>
        public int TRWSensitivityValue
        {
            get => _TRWSensitivityValue;
            set
            {
                if (_TRWSensitivityValue != value)
                {
                    _TRWSensitivityValue = value;
                    OnPropertyChanged(nameof(TRWSensitivityValue));
                }
            }
        }

        /// <summary>
        /// Servo position changed by OnUpDownIndicator, starting at 855 and kept between 600 and
        /// 1110.
        /// </summary>
        private int _servoPosition = 855;
        /// <summary>
        /// When 1, values pushed through SensitivitySliderControl move the slider; when 0 they are
        /// ignored.
        /// </summary>
        private int _lockState;
        /// <summary>
        /// 1 inverts the Up/Down meaning in OnLiveDirection; saved as TRWSwapTrim.
        /// </summary>
        private int _swapTrim;
        /// <summary>
        /// One-shot timer that returns the indicators to idle; it is replaced on every live
        /// direction event.
        /// </summary>
        private System.Threading.Timer _directionResetTimer;

        public TrimWheelCalibration()
        {
            InitializeComponent();
            TRWcenterSlider.Value = 0;
            DataContext = this;

            var s = RenneRia.Properties.Settings.Default;
            // A stored 0 counts as not set and leaves the slider where it is, so a real value of 0
            // cannot be restored.
            if (s.TRWCenterValue != 0) TRWcenterSlider.Value = s.TRWCenterValue;
            // Stored sensitivity is inverted back onto the slider: a stored 70 puts the slider at
            // 30.
            if (s.TRWSensitivityValue != 0) TRWSensitivitySlider.Value = 100 - s.TRWSensitivityValue;
            _swapTrim = s.TRWSwapTrim;

            SetIdleIndicators();
            // These handlers are held by the static bridge events until Window_Closing removes
            // them.
            CommandBridge.YOKTrimControl += OnLiveDirection;
            CommandBridge.TRWSensitivityValue += SensitivitySliderControl;
            _lockState = 1;
            CommandBridge.UpDownIndicator += OnUpDownIndicator;
        }

        /// <summary>
        /// Any direction other than "Up" counts as down. Each call moves the servo by 10 and clamps
        /// it: at 1105, Up gives min(1110, 1115) = 1110. The work runs through the Dispatcher
        /// because it touches UI elements.
        /// </summary>
        private void OnUpDownIndicator(string direction)
        {
            Dispatcher.Invoke(() =>
            {
                if (direction == "Up")
                {
                    UpIndicatorFill.Color = GreenActive;
                    UpIndicator.Opacity = 0.9;
                    DownIndicatorFill.Color = WhiteIdle;
                    DownIndicator.Opacity = 0.25;
                    _servoPosition = Math.Min(1110, _servoPosition + 10);
                }
                else
                {
                    DownIndicatorFill.Color = GreenActive;
                    DownIndicator.Opacity = 0.9;
                    UpIndicatorFill.Color = WhiteIdle;
                    UpIndicator.Opacity = 0.25;
                    _servoPosition = Math.Max(600, _servoPosition - 10);
                }

                ServoPositionDisplay.Text = _servoPosition.ToString();
                CommandBridge.MoveTrimServoSend(_servoPosition);
            });
        }

        private void OnLiveDirection(string direction)
        {
            // With swap on, "Down" lights the Up indicator and "Up" lights Down; any other string
            // lights Down.
            bool swapped = _swapTrim == 1;
            bool isUp = (direction == "Up" && !swapped) || (direction == "Down" && swapped);

            Dispatcher.Invoke(() =>
            {
                if (isUp)
                {
                    UpIndicatorFill.Color = GreenActive;
                    UpIndicator.Opacity = 0.9;
                    DownIndicatorFill.Color = WhiteIdle;
                    DownIndicator.Opacity = 0.25;
                }
                else
                {
                    DownIndicatorFill.Color = GreenActive;
                    DownIndicator.Opacity = 0.9;
                    UpIndicatorFill.Color = WhiteIdle;
                    UpIndicator.Opacity = 0.25;
                }
            });

            // Reset to idle after 400ms of no signal
            _directionResetTimer?.Dispose();
            // The Infinite period makes the timer fire only once. Each new event disposes the
            // previous timer, so steady events keep postponing the reset. The callback runs off
            // the UI thread, hence the Dispatcher.
            _directionResetTimer = new System.Threading.Timer(_ =>
            {
                Dispatcher.Invoke(SetIdleIndicators);
            }, null, 400, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Idle shows both sides at 0.35 opacity, distinct from the 0.25 of the inactive side while
        /// a direction is active.
        /// </summary>
        private void SetIdleIndicators()
        {
            UpIndicatorFill.Color = WhiteIdle;
            UpIndicator.Opacity = 0.35;
            DownIndicatorFill.Color = WhiteIdle;
            DownIndicator.Opacity = 0.35;
        }

        private void UpdateSwapIndicator()
        {

        }
        /// <summary>
        /// The pushed value is inverted onto the slider. Its ValueChanged handler inverts it back,
        /// so a pushed 70 moves the slider to 30 and TRWSensitivityValue becomes 70.
        /// </summary>
        public void SensitivitySliderControl(int value)
        {
            if (_lockState == 1)
            {
                Dispatcher.Invoke(() => { TRWSensitivitySlider.Value = 100 - value; });
            }
        }
        // INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers pass nameof explicitly, so the CallerMemberName default is not relied on.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Disposing the timer here stops a pending reset from touching a closed window. The exit
        /// message is sent after all handlers are removed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CommandBridge.YOKTrimControl -= OnLiveDirection;
            CommandBridge.TRWSensitivityValue -= SensitivitySliderControl;
            CommandBridge.UpDownIndicator -= OnUpDownIndicator;
            _directionResetTimer?.Dispose();
            CommandBridge.TRWCalibrationSend("TRWCalibrationHasExited");
        }

        /// <summary>
        /// Toggling Topmost brings the window to the front on activation without leaving it always
        /// on top.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            this.Topmost = true;
            this.Activate();
            this.Topmost = false;
        }

        private void TRWcenterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates toward zero, so 42.9 becomes 42.
            TRWCenterValue = (int)e.NewValue;
        }

        private void TRWSensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TRWSensitivityValue = 100 - (int)e.NewValue;
        }

        /// <summary>
        /// This handler disables the slider and stops pushed values; LockHover re-enables both.
        /// </summary>
        private void UnlockHover_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.TRWSensitivitySlider.IsEnabled = false;
            _lockState = 0;
        }

        private void LockHover_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.TRWSensitivitySlider.IsEnabled = true;
            _lockState = 1;
        }

        private void LockToggleButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Writes center, sensitivity and swap to settings and persists them without any
        /// confirmation.
        /// </summary>
        private void SaveCalibration(object sender, MouseButtonEventArgs e)
        {
            Properties.Settings.Default.TRWCenterValue = TRWCenterValue;
            Properties.Settings.Default.TRWSensitivityValue = TRWSensitivityValue;
            Properties.Settings.Default.TRWSwapTrim = _swapTrim;
            System.Diagnostics.Debug.WriteLine("TRW Sensitivity Value: " + TRWSensitivityValue);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Same save as SaveCalibration, but shows a confirmation box, and Save runs only after the
        /// box is dismissed.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.TRWCenterValue = TRWCenterValue;
            Properties.Settings.Default.TRWSensitivityValue = TRWSensitivityValue;
            Properties.Settings.Default.TRWSwapTrim = _swapTrim;
            System.Diagnostics.Debug.WriteLine("TRW Sensitivity Value: " + TRWSensitivityValue);
            System.Windows.MessageBox.Show("Trim sensitivity value has been saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            Properties.Settings.Default.Save();
        }

        private void SwapTrim_Click(object sender, RoutedEventArgs e)
        {
            // Flips between 0 and 1 and saves immediately, independent of the save buttons.
            _swapTrim = _swapTrim == 0 ? 1 : 0;
            Properties.Settings.Default.TRWSwapTrim = _swapTrim;
            Properties.Settings.Default.Save();
            UpdateSwapIndicator();
            System.Diagnostics.Debug.WriteLine("TRW Swap Trim: " + _swapTrim);
        }

        private void TRWServoSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This path sends the slider position without clamping and does not update
            // _servoPosition, so later up/down steps continue from _servoPosition.
            int servoPosition = (int)e.NewValue;
            ServoPositionDisplay.Text = servoPosition.ToString();
            CommandBridge.MoveTrimServoSend(servoPosition);
        }

        private void moveTrimIndicator2(int value)
        {
            // Clamps to the servo range: 1200 becomes 1110 and 500 becomes 600.
            int servoValue = Math.Max(600, Math.Min(1110, value));
            Task.Delay(200);
            CommandBridge.MoveTrimServoSend(servoValue);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => this.Close();

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closing here runs Window_Closing, which removes the bridge subscriptions.
            DeviceSection window2 = new DeviceSection();
            window2.Show();
            this.Close();
        }

        private void TrimWheelSetting(object sender, MouseButtonEventArgs e)
        {


        }

        // Maps a value from one range to another
        private static double MapRange(double input, double inputMin, double inputMax,
    double outputMin, double outputMax)
        {
            // Linear interpolation: mapping 50 from 0–100 onto 600–1110 gives 600 + 50 × 510 / 100
            // = 855. Equal inputMin and inputMax divide by zero, which in double arithmetic yields
            // infinity or NaN.
            return outputMin + (input - inputMin) * (outputMax - outputMin) / (inputMax - inputMin);
        }
    }
}
