/*
 * Runs a WPF window that calibrates a rudder yaw axis and two brake axes from live readings and
 * stores the results, with the flight limits, in application settings. Readings arrive through the
 * CommandBridge.RudderCalibrationValue event. CalibrationControlValue handles them on the UI
 * thread: it maps each one from raw 0–4095 to an inverted 0–100 scale and feeds it into running
 * minimum and maximum trackers, bound properties and paired display sliders. The same handler
 * keeps raw extremes, passing yaw through the optional swap first. SaveCalibration later writes
 * these extremes to Settings, with defaults for any axis never seen. Swap toggles, flight-only
 * saving and a close notification through CommandBridge complete the flow.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RenneRia.Properties;

namespace RenneRia.ClassSettings
{
    public partial class RudderCalibration : Window, INotifyPropertyChanged
    {
        // ── Private fields ────────────────────────────────────────────────────

        private int rightCalibratedMin;
        /// <summary>
        /// These hold the latest results of the Get helpers, so they are on the inverted 0–100
        /// mapped scale, not raw hardware units.
        /// </summary>
        private int rightCalibratedMax;
        private int leftCalibratedMin;
        private int leftCalibratedMax;
        private int yawCalibratedMin;
        private int yawCalibratedMax;
        private int yawCalibratedCenter;

        /// <summary>
        /// Last effective (post-swap) raw yaw reading. SaveCalibration stores it as the yaw center,
        /// so the pedals must be left centered as the final movement before saving.
        /// </summary>
        private int _yawEffectiveCenter;

        private double _rightMinValue;
        private double _rightMaxValue;
        private double _rightCenterValue;

        private double _leftMinValue;
        private double _leftMaxValue;
        private double _leftCenterValue;

        private double _yawMinValue;
        private double _yawMaxValue;
        private double _yawCenterValue;

        private int _leftControlValue;
        private int _rightControlValue;
        private int _yawControlValue;

        private double _maxLeftValue;
        private double _maxRightValue;
        private double _glRudTrimValue;
        private double _alRudTrimValue;
        private double _maxLandRValue;

        /// <summary>
        /// Running minima start at int.MaxValue so that the first sample passed to a helper always
        /// replaces them.
        /// </summary>
        private int _smallestNumberLMin = int.MaxValue;
        private int _smallestNumberLMax = int.MaxValue;
        private int _smallestNumberRMin = int.MaxValue;
        private int _smallestNumberRMax = int.MaxValue;
        private int _smallestNumberYMin = int.MaxValue;
        private int _smallestNumberYMax = int.MaxValue;

        /// <summary>
        /// Running maxima start at int.MinValue for the same reason: the first sample always wins.
        /// </summary>
        private int _largestNumberL = int.MinValue;
        private int _largestNumberR = int.MinValue;
        private int _largestNumberY = int.MinValue;

        private bool isLocked = false;

        private double _yawCurrentValue;
        private double _leftCurrentValue;
        private double _rightCurrentValue;

        private const double DEADZONE_PERCENT = 5;
        private const double CLAMP_PERCENT = 5;

        // ── Properties ────────────────────────────────────────────────────────

        /// <summary>Current yaw axis value 0–100.</summary>
        public double YawCurrentValue
        {
            // Each setter raises PropertyChanged only when the value actually differs, so repeated
            // identical readings cause no binding refresh.
            get => _yawCurrentValue;
            set { if (_yawCurrentValue != value) { _yawCurrentValue = value; OnPropertyChanged(); } }
        }

        /// <summary>Current left brake value 0–100.</summary>
        public double LeftCurrentValue
        {
            get => _leftCurrentValue;
            set { if (_leftCurrentValue != value) { _leftCurrentValue = value; OnPropertyChanged(); } }
        }

        /// <summary>Current right brake value 0–100.</summary>
        public double RightCurrentValue
        {
            get => _rightCurrentValue;
            set { if (_rightCurrentValue != value) { _rightCurrentValue = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// The Min/Max properties are set by CalibrationControlValue as 100 minus a tracked mapped
        /// extreme, which turns the inverted scale back into a percentage of the raw range.
        /// </summary>
        public double RightMinValue
        {
            get => _rightMinValue;
            set { if (_rightMinValue != value) { _rightMinValue = value; OnPropertyChanged(); } }
        }
        public double RightMaxValue
        {
            get => _rightMaxValue;
            set { if (_rightMaxValue != value) { _rightMaxValue = value; OnPropertyChanged(); } }
        }
        public double RightCenterValue
        {
            get => _rightCenterValue;
            set { if (_rightCenterValue != value) { _rightCenterValue = value; OnPropertyChanged(); } }
        }
        public double LeftMinValue
        {
            get => _leftMinValue;
            set { if (_leftMinValue != value) { _leftMinValue = value; OnPropertyChanged(); } }
        }
        public double LeftMaxValue
        {
            get => _leftMaxValue;
            set { if (_leftMaxValue != value) { _leftMaxValue = value; OnPropertyChanged(); } }
        }
        public double LeftCenterValue
        {
            get => _leftCenterValue;
            set { if (_leftCenterValue != value) { _leftCenterValue = value; OnPropertyChanged(); } }
        }
        public double YawMinValue
        {
            get => _yawMinValue;
            set { if (_yawMinValue != value) { _yawMinValue = value; OnPropertyChanged(); } }
        }
        public double YawMaxValue
        {
            get => _yawMaxValue;
            set { if (_yawMaxValue != value) { _yawMaxValue = value; OnPropertyChanged(); } }
        }
        public double YawCenterValue
        {
            get => _yawCenterValue;
            set { if (_yawCenterValue != value) { _yawCenterValue = value; OnPropertyChanged(); } }
        }

        // ── Min/max tracking helpers ──────────────────────────────────────────

        public int GetSmallestYMIN(int n)
        {
            // Keeps a running minimum across calls and returns it. For example, inputs 40, 30 and
            // 35 return 40, 30 and 30.
            if (n < _smallestNumberYMin) _smallestNumberYMin = n;
            return _smallestNumberYMin;
        }

        public int GetSmallestYMAX(int n)
        {
            if (n < _smallestNumberYMax) _smallestNumberYMax = n;
            return _smallestNumberYMax;
        }

        public int GetLargestY(int n)
        {
            // Running maximum, the mirror of the minimum helpers. For example, inputs 10, 60 and
            // 20 return 10, 60 and 60.
            if (n > _largestNumberY) _largestNumberY = n;
            return _largestNumberY;
        }
        public int GetLargestL(int n)
        {
            if (n > _largestNumberL) _largestNumberL = n;
            return _largestNumberL;
        }

        public int GetLargestR(int n)
        {
            if (n > _largestNumberR) _largestNumberR = n;
            return _largestNumberR;
        }

        public int GetSmallestRMIN(int n)
        {
            if (n < _smallestNumberRMin) _smallestNumberRMin = n;
            return _smallestNumberRMin;
        }

        public int GetSmallestRMAX(int n)
        {
            if (n < _smallestNumberRMax) _smallestNumberRMax = n;
            return _smallestNumberRMax;
        }
        public int GetSmallestLMIN(int n)
        {
            if (n < _smallestNumberLMin) _smallestNumberLMin = n;
            return _smallestNumberLMin;
        }

        public int GetSmallestLMAX(int n)
        {
            if (n < _smallestNumberLMax) _smallestNumberLMax = n;
            return _smallestNumberLMax;
        }

        // ── Effective yaw value ──────────────────────────────────────────────
        // When SwapYawValue is set, the raw value is flipped (4096 - raw);
        // min/max/center calibration is tracked on this effective value.
        private static int RawToEffectiveYaw(int rawValue)
        {
            // The flip makes a pedal pushed the other way read as the same direction. For example,
            // raw 1000 becomes 3096 when SwapYawValue is 1, and any other setting value leaves it
            // unchanged.
            return Properties.Settings.Default.SwapYawValue == 1
                ? 4096 - rawValue
                : rawValue;
        }

        // ── Constructor ───────────────────────────────────────────────────────

        public RudderCalibration()
        {
            InitializeComponent();
            DataContext = this;
            // The subscription is what makes live readings reach CalibrationControlValue. Without
            // it, none of the tracked values or sliders would move.
            CommandBridge.RudderCalibrationValue += CalibrationControlValue;

            // ── Calibration display sliders — reset to neutral ────────────────
            YawSliderA.Value = 100;
            // A value of 100 on both sliders of a pair is the neutral display that
            // UpdateYawSliders and the other slider updaters also use inside their 45–55 band.
            YawSliderB.Value = 100;
            LeftSliderA.Value = 100;
            LeftSliderB.Value = 100;
            RightSliderA.Value = 100;
            RightSliderB.Value = 100;

            // ── Saved flight values ──────────────────────────────────────────
            var s = Properties.Settings.Default;

            // Saved flight values are applied only when the three limits are nonzero; a trim may
            // be 0. A zero limit keeps the XAML defaults of 100 for the limits and sets the trim to 50.
            if (s.GLMaxLeftRudder != 0 && s.GLMaxRightRudder != 0 &&
                s.ALMaxLnR != 0)
            {
                // Each stored limit is clamped into 0–100 before it reaches a slider. A saved 130,
                // for example, shows as 100.
                GLMaxleft.Value = Math.Max(0, Math.Min(100, s.GLMaxLeftRudder));
                GLMaxright.Value = Math.Max(0, Math.Min(100, s.GLMaxRightRudder));
                GLRudtrim.Value = Math.Max(0, Math.Min(100, s.GLRudderTrim));
                ALleftNright.Value = Math.Max(0, Math.Min(100, s.ALMaxLnR));
                // The display properties are assigned directly so they match the sliders even when
                // a slider already held that value and so raised no ValueChanged.
                MaxLeftDisplayValue = GLMaxleft.Value;
                MaxRightDisplayValue = GLMaxright.Value;
                GLRudTrimDisplayValue = GLRudtrim.Value;
                MaxLandRDisplayValue = ALleftNright.Value;
                ALRudTrimDisplayValue = s.ALRudderTrim;
            }
            else
            {
                // First use — neutral trim
                GLRudtrim.Value = 50;
            }
        }

        // ── Linear mapping ────────────────────────────────────────────────────

        public static double MapTo0_100(double value, double min, double max)
        {
            // Equal bounds would divide by zero, so the midpoint 50 is returned instead. Otherwise
            // the mapping is linear and unclamped: value 1024 with min 0 and max 4096 gives 25,
            // and values outside the bounds give results below 0 or above 100.
            if (max == min) return 50;
            return ((value - min) / (max - min)) * 100.0;
        }

        // ── Slider updates ────────────────────────────────────────────────────

        private void UpdateYawSliders()
        {
            // The input is the mapped 0–100 yaw value. Readings of 55 and above drive slider A
            // from 100 down to 0 across 55–95, for example 75 gives 50. Readings of 45 and below
            // drive slider B from 0 up to 100 across 5–45, for example 25 gives 50. Readings in
            // between leave both sliders at 100 as a neutral band.
            double currentValue = _yawControlValue;
            double aStart = 45;
            double bEnd = 55;
            double aEnd = 5;
            double bStart = 95;

            if (currentValue >= bEnd)
            {
                YawSliderB.Value = 100;
                // MapRange extrapolates outside its input range, so the clamp keeps the slider
                // within 0–100. A value of 100, for example, would map to -12.5 and becomes 0.
                YawSliderA.Value = Math.Max(0, Math.Min(100, MapRange(currentValue, bEnd, bStart, 100, 0)));
            }
            else if (currentValue <= aStart)
            {
                YawSliderA.Value = 100;
                YawSliderB.Value = Math.Max(0, Math.Min(100, MapRange(currentValue, aEnd, aStart, 0, 100)));
            }
            else { YawSliderA.Value = 100; YawSliderB.Value = 100; }
        }

        private void UpdateLeftSliders()
        {
            // Uses the same 45/55 neutral band and 5/95 end points as UpdateYawSliders, applied to
            // the mapped left brake value.
            double currentValue = _leftControlValue;
            double aStart = 45;
            double bEnd = 55;
            double aEnd = 5;
            double bStart = 95;

            if (currentValue >= bEnd)
            {
                LeftSliderB.Value = 100;
                LeftSliderA.Value = Math.Max(0, Math.Min(100, MapRange(currentValue, bEnd, bStart, 100, 0)));
            }
            else if (currentValue <= aStart)
            {
                LeftSliderA.Value = 100;
                LeftSliderB.Value = Math.Max(0, Math.Min(100, MapRange(currentValue, aEnd, aStart, 0, 100)));
            }
            else { LeftSliderA.Value = 100; LeftSliderB.Value = 100; }
        }

        private void UpdateRightSliders()
        {
            // Uses the same band logic again, applied to the mapped right brake value.
            double currentValue = _rightControlValue;
            double aStart = 45;
            double bEnd = 55;
            double aEnd = 5;
            double bStart = 95;

            if (currentValue >= bEnd)
            {
                RightSliderB.Value = 100;
                RightSliderA.Value = Math.Max(0, Math.Min(100, MapRange(currentValue, bEnd, bStart, 100, 0)));
            }
            else if (currentValue <= aStart)
            {
                RightSliderA.Value = 100;
                RightSliderB.Value = Math.Max(0, Math.Min(100, MapRange(currentValue, aEnd, aStart, 0, 100)));
            }
            else { RightSliderA.Value = 100; RightSliderB.Value = 100; }
        }

        // ── Slider value changed events ───────────────────────────────────────

        private void GLMaxleft_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => MaxLeftDisplayValue = GLMaxleft.Value;

        private void GLMaxRight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => MaxRightDisplayValue = GLMaxright.Value;

        private void GLRudTrim_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => GLRudTrimDisplayValue = GLRudtrim.Value;

        private void ALMaxLandR_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => MaxLandRDisplayValue = ALleftNright.Value;

        /// <summary>
        /// Unlike the other handlers, this one reads the value from the sender, and any sender that
        /// is not a Slider is ignored.
        /// </summary>
        private void ALRudTrim_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender is Slider s) ALRudTrimDisplayValue = s.Value;
        }

        /// <summary>
        /// These display properties mirror the flight sliders. SaveCalibration and
        /// FlightCalibration read only the AL trim through its property, while the other four are
        /// read straight from the sliders.
        /// </summary>
        public double MaxLeftDisplayValue
        {
            get => _maxLeftValue;
            set { if (_maxLeftValue != value) { _maxLeftValue = value; OnPropertyChanged(); } }
        }
        public double MaxRightDisplayValue
        {
            get => _maxRightValue;
            set { if (_maxRightValue != value) { _maxRightValue = value; OnPropertyChanged(); } }
        }
        public double GLRudTrimDisplayValue
        {
            get => _glRudTrimValue;
            set { if (_glRudTrimValue != value) { _glRudTrimValue = value; OnPropertyChanged(); } }
        }
        public double MaxLandRDisplayValue
        {
            get => _maxLandRValue;
            set { if (_maxLandRValue != value) { _maxLandRValue = value; OnPropertyChanged(); } }
        }
        public double ALRudTrimDisplayValue
        {
            get => _alRudTrimValue;
            set { if (_alRudTrimValue != value) { _alRudTrimValue = value; OnPropertyChanged(); } }
        }

        // ── Command bridge: live axis value updates ───────────────────────────
        // Track raw min/max seen per axis for storage (yaw after the swap)
        private int _yawEffectiveLargest = int.MinValue;
        private int _yawEffectiveSmallest = int.MaxValue;
        /// <summary>
        /// The brake extremes use the unmapped 0–4095 reading and no swap. Their sentinels tell
        /// SaveCalibration whether any sample has arrived.
        /// </summary>
        private int _leftRawMin = int.MaxValue;
        private int _leftRawMax = int.MinValue;
        private int _rightRawMin = int.MaxValue;
        private int _rightRawMax = int.MinValue;

        private void CalibrationControlValue(string control, int value)
        {
            // Invoke runs the body on the UI thread and blocks the caller until it finishes, so
            // bound properties and sliders are changed on the thread that owns them, whatever
            // thread raises the event.
            Application.Current.Dispatcher.Invoke(() =>
            {
                switch (control)
                {
                    // Raw 0 maps to 100 and raw 4095 maps to 0. For example, raw 2048 gives 49.98,
                    // which the int cast truncates to 49. Control names other than these three
                    // change nothing.
                    case "Yaw": _yawControlValue = (int)MapRange(value, 0, 4095, 100, 0); break;
                    case "Left": _leftControlValue = (int)MapRange(value, 0, 4095, 100, 0); break;
                    case "Right": _rightControlValue = (int)MapRange(value, 0, 4095, 100, 0); break;
                }

                if (control == "Yaw")
                {
                    YawCurrentValue = _yawControlValue;
                    // The largest mapped value corresponds to the smallest raw reading, so
                    // YawMinValue becomes 100 minus it. For example, a largest mapped value of 90
                    // gives a YawMinValue of 10.
                    yawCalibratedMin = GetLargestY(_yawControlValue);
                    yawCalibratedMax = GetSmallestYMIN(_yawControlValue);
                    YawMinValue = 100 - yawCalibratedMin;
                    YawMaxValue = 100 - yawCalibratedMax;

                    // Track effective raw max/min for storage
                    int effective = RawToEffectiveYaw(value);
                    if (effective > _yawEffectiveLargest) _yawEffectiveLargest = effective;
                    if (effective < _yawEffectiveSmallest) _yawEffectiveSmallest = effective;
                    _yawEffectiveCenter = effective;

                    UpdateYawSliders();
                }
                else if (control == "Left")
                {
                    LeftCurrentValue = _leftControlValue;
                    // Track raw hardware min/max
                    if (value < _leftRawMin) _leftRawMin = value;
                    if (value > _leftRawMax) _leftRawMax = value;
                    // The left brake pairs its trackers the other way round from yaw and the right
                    // brake: LeftMinValue takes 100 minus the smallest mapped value, and
                    // LeftMaxValue takes 100 minus the largest.
                    leftCalibratedMin = GetLargestL(_leftControlValue);
                    leftCalibratedMax = GetSmallestLMIN(_leftControlValue);
                    LeftMinValue = 100 - leftCalibratedMax;
                    LeftMaxValue = 100 - leftCalibratedMin;
                    UpdateLeftSliders();
                }
                else if (control == "Right")
                {
                    RightCurrentValue = _rightControlValue;
                    // Track raw hardware min/max
                    if (value < _rightRawMin) _rightRawMin = value;
                    if (value > _rightRawMax) _rightRawMax = value;
                    // The right brake pairs its trackers the same way as yaw: RightMinValue is 100
                    // minus the largest mapped value.
                    rightCalibratedMin = GetLargestR(_rightControlValue);
                    rightCalibratedMax = GetSmallestRMIN(_rightControlValue);
                    RightMinValue = 100 - rightCalibratedMin;
                    RightMaxValue = 100 - rightCalibratedMax;
                    UpdateRightSliders();
                }
            });
        }

        // ── Save calibration ──────────────────────────────────────────────────
        // Stores effective (post-swap) raw yaw values and raw brake values.
        private void SaveCalibration(object sender, RoutedEventArgs e)
        {
            yawCalibratedCenter = _yawControlValue;

            // Every value below is written into the shared Settings instance, and nothing reaches
            // storage until s.Save() runs at the end.
            var s = Properties.Settings.Default;

            // Yaw center: the last effective position seen, or the middle of the raw range if none
            s.YawCenter = _yawEffectiveLargest == int.MinValue ? 4095 / 2 : _yawEffectiveCenter;

            // YawLeftRaw  = smallest effective value (far left)
            // YawRightRaw = largest effective value (far right)
            s.YawLeftRaw = _yawEffectiveSmallest == int.MaxValue ? 0 : _yawEffectiveSmallest;
            // The sentinel checks supply full-range defaults when no yaw sample arrived: 0 for the
            // left end and 4095 for the right end.
            s.YawRightRaw = _yawEffectiveLargest == int.MinValue ? 4095 : _yawEffectiveLargest;

            // Also write the generic YawMin / YawMax
            s.YawMin = s.YawLeftRaw;
            s.YawMax = s.YawRightRaw;

            // Left brake: raw hardware min = rest, raw hardware max = pressed
            s.LeftMin = _leftRawMin == int.MaxValue ? 0 : _leftRawMin;
            // Each brake falls back to 0 and 4095 when it was never moved, so an untouched brake
            // saves the full raw range.
            s.LeftMax = _leftRawMax == int.MinValue ? 4095 : _leftRawMax;

            // Right brake: same
            s.RightMin = _rightRawMin == int.MaxValue ? 0 : _rightRawMin;
            s.RightMax = _rightRawMax == int.MinValue ? 4095 : _rightRawMax;

            // Calibration-tab sliders are display-only — not saved.
            // Only the flight slider tabs are committed to Settings.
            s.GLMaxLeftRudder = (int)GLMaxleft.Value;
            // The int casts truncate the slider values. For example, 37.8 is saved as 37.
            s.GLMaxRightRudder = (int)GLMaxright.Value;
            s.GLRudderTrim = (int)GLRudtrim.Value;
            s.ALMaxLnR = (int)ALleftNright.Value;
            s.ALRudderTrim = (int)ALRudTrimDisplayValue;

            Debug.WriteLine("=== RUDDER SAVE CALIBRATION ===");
            Debug.WriteLine($"Yaw eff   → min:{_yawEffectiveSmallest}  max:{_yawEffectiveLargest}  center:{_yawEffectiveCenter}");
            Debug.WriteLine($"Left  raw → min(rest):{s.LeftMin}  max(press):{s.LeftMax}");
            Debug.WriteLine($"Right raw → min(rest):{s.RightMin}  max(press):{s.RightMax}");
            Debug.WriteLine($"GLMaxL:{s.GLMaxLeftRudder}  GLMaxR:{s.GLMaxRightRudder}  GLTrim:{s.GLRudderTrim}  ALLnR:{s.ALMaxLnR}  ALTrim:{s.ALRudderTrim}");

            // Save persists every assignment above together. Without it, the changes would last
            // only for the current session.
            s.Save();
            MessageBox.Show("Calibration saved successfully!", "Success",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ── Flight calibration — saves GL and AL flight-tab sliders ─────────

        private void FlightCalibration(object sender, RoutedEventArgs e)
        {
            // Writes only the five flight values. The stored axis calibration is left untouched.
            var s = Properties.Settings.Default;
            s.GLMaxLeftRudder = (int)GLMaxleft.Value;
            s.GLMaxRightRudder = (int)GLMaxright.Value;
            s.GLRudderTrim = (int)GLRudtrim.Value;
            s.ALMaxLnR = (int)ALleftNright.Value;
            s.ALRudderTrim = (int)ALRudTrimDisplayValue;
            s.Save();
            Debug.WriteLine("=== RUDDER FLIGHT CALIBRATION SAVED ===");
            Debug.WriteLine($"GLMaxL:{s.GLMaxLeftRudder}  GLMaxR:{s.GLMaxRightRudder}  GLTrim:{s.GLRudderTrim}  ALLnR:{s.ALMaxLnR}  ALTrim:{s.ALRudderTrim}");
            MessageBox.Show("Flight Calibration saved successfully!", "Success",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SwapBrake(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;
            // Toggles between 0 and 1. Any stored value other than 0 becomes 0.
            s.SwapYawValue = s.SwapYawValue == 0 ? 1 : 0;
            s.Save();
            // Reset tracked raw extremes so calibration starts fresh for the new axis direction
            _yawEffectiveLargest = int.MinValue;
            _yawEffectiveSmallest = int.MaxValue;
            _yawEffectiveCenter = 0;
            _largestNumberY = int.MinValue;
            _smallestNumberYMin = int.MaxValue;
            _smallestNumberYMax = int.MaxValue;
            MessageBox.Show("Yaw has been swapped.", "Swap Yaw",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SwapYawControl(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;
            // Toggles the brake swap setting. No tracked brake extremes are reset here.
            s.SwapBreakValue = s.SwapBreakValue == 0 ? 1 : 0;
            s.Save();
            MessageBox.Show("Brake axes have been swapped.", "Swap Brakes",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ── Window lifecycle ──────────────────────────────────────────────────

        private void Window_Closing(object sender, CancelEventArgs e)
            => CommandBridge.RudderCalibrationSend("RudderCalibrationHasEnded");

        /// <summary>
        /// Closing this window raises Closing, which sends the end-of-calibration message after
        /// DeviceSection opens.
        /// </summary>
        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            new DeviceSection().Show();
            this.Close();
        }

        private void RudderSetting(object sender, MouseButtonEventArgs e)
            => new RudderAxisCurveSettings().Show();

        private void InFlightButton_Click(object sender, RoutedEventArgs e)
            => new RudderInFlightCalibrationOverlay().Show();

        /// <summary>
        /// The mouse handler reuses SaveCalibration with a new RoutedEventArgs, which
        /// SaveCalibration never reads.
        /// </summary>
        private void MiniSaveCalibration(object sender, MouseButtonEventArgs e)
            => SaveCalibration(sender, new RoutedEventArgs());

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The key is looked up in this window's own resource dictionary, so the storyboard
            // must be declared there.
            var storyboard = (Storyboard)Resources["OpenAnimation"];
            storyboard.Begin(this);
        }

        // ── INotifyPropertyChanged ────────────────────────────────────────────

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters above can call
        /// this method without passing a name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // ── Helpers ───────────────────────────────────────────────────────────

        private static double MapRange(
            double input, double inputMin, double inputMax,
            double outputMin, double outputMax)
            => outputMin + (input - inputMin) * (outputMax - outputMin) / (inputMax - inputMin);
    }
}
