/*
 * Calibrates a yoke's roll and pitch axes and stores four flight threshold sliders, all kept in
 * the application's user settings. The constructor restores saved values and subscribes to
 * CommandBridge events. Live axis readings then arrive in CalibrationControlValue, which throttles
 * them and posts the work to the UI thread. There each reading is clamped to the saved raw range,
 * mapped to 0-100, folded into running raw and swap-aware "effective" extremes, shown as bound
 * percentages, and passed on to the A/B indicator sliders. SaveCalibration writes the tracked
 * extremes and FlightCalibration writes the thresholds. The swap handlers flip an axis and reset
 * its trackers so that readings from the two orientations never mix.
 */
using SharpDX.DirectInput;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace RenneRia.ClassSettings
{
    public partial class YokeCalibration : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Latest raw reading for each axis. It is stored as the center at save time, so the saved
        /// center is wherever the yoke rests when Save is pressed.
        /// </summary>
        private int _getCenterR;
        private int _getCenterP;

        /// <summary>
        /// Saved thresholds and roll/pitch percentages are restored only as groups of four, and
        /// only when all four are nonzero. A single saved 0 leaves the whole group at its XAML or
        /// field defaults.
        /// </summary>
        public YokeCalibration()
        {
            InitializeComponent();
            DataContext = this;

            var s = Properties.Settings.Default;
            if (s.ClimbValue != 0 && s.DLTValue != 0 && s.DescendValue != 0 && s.FlareValue != 0)
            {
                ClimbSlider.Value = s.ClimbValue;
                DLTSlider.Value = s.DLTValue;
                DescendSlider.Value = s.DescendValue;
                FlareSlider.Value = s.FlareValue;
            }

            if (s.RollMin != 0 && s.RollMax != 0 && s.PitchMin != 0 && s.PitchMax != 0)
            {
                RollMinValue = s.RollMin;
                RollMaxValue = s.RollMax;
                PitchMinValue = s.PitchMin;
                PitchMaxValue = s.PitchMax;
            }

            // Of the three subscriptions, only YokeCalibrationValue reaches
            // CalibrationControlValue, which does all the live updating.
            CommandBridge.YokeRollCalibrationDisplay += YokeRollGameValue;
            CommandBridge.YokePitchCalibrationDisplay += YokePitchGameValue;
            CommandBridge.YokeCalibrationValue += CalibrationControlValue;
        }
        private void YokeRollGameValue(int data) { }
        private void YokePitchGameValue(int data) { }

        /// <summary>
        /// Linear percentage of value within min..max, not clamped, so readings outside the range
        /// give results below 0 or above 100. Equal bounds give 50 instead of dividing by zero.
        /// Example: value 1024, min 0, max 4096 gives 25.
        /// </summary>
        public static double MapTo0_100(double value, double min, double max)
        {
            if (max == min) return 50;
            return ((value - min) / (max - min)) * 100.0;
        }

        /// <summary>
        /// Splits the roll percentage into two half-indicators around a dead band from 45 to 55,
        /// where both sliders stay full. At 55 or above, A falls from 100 at 55 to 0 at 95; for
        /// example 75 gives 100 + 20 * (-100) / 40 = 50. At 45 or below, B rises from 0 at 5 to 100
        /// at 45; for example 25 gives 50. Results beyond 5 or 95 are clamped to 0..100.
        /// </summary>
        private void UpdateRollSliders()
        {
            if (double.IsNaN(_yokeRollGameValue) || double.IsInfinity(_yokeRollGameValue)) return;
            const double deadzoneMax = 45;   // Slider A reaches 100% at 45%
            const double rollCenter = 55;   // neutral center (must match ±5% angle always)
            const double deadzoneMin = 5;   // 5% Angle
            const double rollMax = 95;   // 5% Angle

            if (_yokeRollGameValue >= rollCenter)
            {
                RollSliderB.Value = 100;
                double aValue = MapRange(_yokeRollGameValue, rollCenter, rollMax, 100, 0);
                if (!double.IsNaN(aValue) && !double.IsInfinity(aValue))
                    RollSliderA.Value = Math.Max(0, Math.Min(100, aValue));
            }
            else if (_yokeRollGameValue <= deadzoneMax)
            {
                RollSliderA.Value = 100;
                double bValue = MapRange(_yokeRollGameValue, deadzoneMin, deadzoneMax, 0, 100);
                if (!double.IsNaN(bValue) && !double.IsInfinity(bValue))
                    RollSliderB.Value = Math.Max(0, Math.Min(100, bValue));
            }
            else
            {
                RollSliderA.Value = 100;
                RollSliderB.Value = 100;
            }
        }

        /// <summary>
        /// Same split as the roll version, but it reads _pitchControlValue. That value is already
        /// clamped to the saved raw range and truncated to an integer, while roll reads an
        /// unclamped double.
        /// </summary>
        private void UpdatePitchSliders()
        {
            double pitchControlValue = _pitchControlValue;
            if (double.IsNaN(pitchControlValue) || double.IsInfinity(pitchControlValue)) return;
            const double deadzoneMax = 45;
            const double pitchCenter = 55;
            const double deadzoneMin = 5;
            const double pitchMax = 95;

            if (pitchControlValue >= pitchCenter)
            {
                PitchSliderB.Value = 100;
                double aValue = MapRange(pitchControlValue, pitchCenter, pitchMax, 100, 0);
                if (!double.IsNaN(aValue) && !double.IsInfinity(aValue))
                    PitchSliderA.Value = Math.Max(0, Math.Min(100, aValue));
            }
            else if (pitchControlValue <= deadzoneMax)
            {
                PitchSliderA.Value = 100;
                double bValue = MapRange(pitchControlValue, deadzoneMin, deadzoneMax, 0, 100);
                if (!double.IsNaN(bValue) && !double.IsInfinity(bValue))
                    PitchSliderB.Value = Math.Max(0, Math.Min(100, bValue));
            }
            else
            {
                PitchSliderA.Value = 100;
                PitchSliderB.Value = 100;
            }
        }

        /// <summary>
        /// Raw controller-space extremes. The MinValue/MaxValue sentinels mean no reading yet, and
        /// SaveCalibration relies on largest &lt; smallest to detect that. The swap handlers put
        /// them back to these sentinels.
        /// </summary>
        private int _getLargestP = int.MinValue;
        private int _getLargestR = int.MinValue;
        private int _getSmallestP = int.MaxValue;
        private int _getSmallestR = int.MaxValue;

        // Running minimums and maximums
        private int _smallestNumberPMin = int.MaxValue;
        /// <summary>
        /// Running minimums and maximums in 0-100 control space. The slider handlers and the roll
        /// branch of CalibrationControlValue feed them, and nothing in this window resets them, not
        /// even a swap.
        /// </summary>
        private int _smallestNumberPMax = int.MaxValue;
        private int _smallestNumberRMin = int.MaxValue;
        private int _smallestNumberRMax = int.MaxValue;
        private int _largestNumberP = int.MinValue;
        private int _largestNumberR = int.MinValue;

        // Effective-space tracking (post-swap, used for UI display and min/max readout)
        private int _pitchEffectiveLargest = int.MinValue;
        private int _pitchEffectiveSmallest = int.MaxValue;
        private int _rollEffectiveLargest = int.MinValue;
        private int _rollEffectiveSmallest = int.MaxValue;
        /// <summary>
        /// Roll position as a percentage of the saved raw roll range, computed from the unclamped
        /// reading, so it can fall outside 0..100. It stays 0 until the first roll reading.
        /// </summary>
        private double _yokeRollGameValue = 0;

        /// <summary>
        /// Each tracker keeps only a lower (or higher) value and returns the running result.
        /// Because the fields start at int sentinels, the first call always returns its own
        /// argument.
        /// </summary>
        public int GetSmallestPMIN(int v) { if (v < _smallestNumberPMin) _smallestNumberPMin = v; return _smallestNumberPMin; }

        public int GetSmallestPMAX(int v) { if (v < _smallestNumberPMax) _smallestNumberPMax = v; return _smallestNumberPMax; }

        public int GetLargestP(int v) { if (v > _largestNumberP) _largestNumberP = v; return _largestNumberP; }

        public int GetLargestR(int v) { if (v > _largestNumberR) _largestNumberR = v; return _largestNumberR; }

        public int GetSmallestRMIN(int v) { if (v < _smallestNumberRMin) _smallestNumberRMin = v; return _smallestNumberRMin; }

        public int GetSmallestRMAX(int v) { if (v < _smallestNumberRMax) _smallestNumberRMax = v; return _smallestNumberRMax; }

        /// <summary>
        /// Raw-space trackers that CalibrationControlValue feeds directly with the unclamped
        /// controller value.
        /// </summary>
        public int GetLargestRoll(int v) { if (v > _getLargestR) _getLargestR = v; return _getLargestR; }

        public int GetSmallestRoll(int v) { if (v < _getSmallestR) _getSmallestR = v; return _getSmallestR; }

        public int GetLargestPitch(int v) { if (v > _getLargestP) _getLargestP = v; return _getLargestP; }

        public int GetSmallestPitch(int v) { if (v < _getSmallestP) _getSmallestP = v; return _getSmallestP; }

        // Converts a raw controller value to effective space based on the current swap setting.
        // At display/save time: effective min = min with swap flag, effective max = max with swap flag.
        private static int RawToEffectivePitch(int rawValue) =>
            Properties.Settings.Default.SwapInputPitch == 1 ? 4096 - rawValue : rawValue;

        /// <summary>
        /// Mirrors roll around 4096 when the swap flag is 1; for example, raw 1000 becomes 3096.
        /// Mirroring reverses order, so the raw smallest becomes the effective largest. That is why
        /// effective extremes are tracked on their own.
        /// </summary>
        private static int RawToEffectiveRoll(int rawValue) =>
            Properties.Settings.Default.SwapInputRoll == 1 ? 4096 - rawValue : rawValue;

        /// <summary>
        /// Linear rescale without clamping, and reversed output ranges are allowed. Example:
        /// MapRange(75, 55, 95, 100, 0) = 50. Equal input bounds, or a NaN or infinite result, fall
        /// back to the midpoint of the output range.
        /// </summary>
        private static double MapRange(double input, double inMin, double inMax, double outMin, double outMax)
        {
            if (inMax == inMin) return (outMin + outMax) / 2.0;
            double result = outMin + (input - inMin) * (outMax - outMin) / (inMax - inMin);
            return (double.IsNaN(result) || double.IsInfinity(result)) ? (outMin + outMax) / 2.0 : result;
        }
        /// <summary>
        /// This is the event that the WPF bindings listen on, because DataContext is this window.
        /// The property setters below raise it only when the value actually changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string p = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }


        #region Private Variables
        /// <summary>
        /// Calibrated values in 0-100 control space. Only rollCalibratedCenter is written to
        /// settings, as RollCenter.
        /// </summary>
        private int rollCalibratedMin, rollCalibratedMax;
        private int pitchCalibratedMin, pitchCalibratedMax;
        private int rollCalibratedCenter, pitchCalibratedCenter;
        private int _pitchEffectiveCenter, _rollEffectiveCenter;

        private double _rollMinValue;
        private double _rollMaxValue;
        private double _rollCenterValue;
        private double _pitchMinValue;
        private double _pitchMaxValue;
        private double _pitchCenterValue;
        /// <summary>
        /// Current axis position on a 0-100 scale, truncated toward zero from the mapped double.
        /// For pitch it also drives UpdatePitchSliders and the pitch slider handlers.
        /// </summary>
        private int _pitchControlValue;
        private int _rollControlValue;
        private double _pitchClimbValue;
        private double _doLevelTurnValue;
        private double _pitchDescendValue;
        private double _flareValue;
        private double _rollCurrentValue;
        private double _pitchCurrentValue;

        const double DEADZONE_PERCENT = 5.0;  // “5% Angle” — 5% of the input-data axis range, measured from min
        const double CLAMP_PERCENT = 5.0;   // “5% Angle” at top (min data + 5% of inputdata axis range)
        const int CALIB_UI_INTERVAL_MS = 32;

        #endregion
        /// <summary>
        /// SharedValue raises this separate event, not PropertyChanged. A listener has to subscribe
        /// to PropertyChanged1 itself to see SharedValue change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged1;
        protected void OnPropertyChanged2([CallerMemberName] string name = null)
        {
            PropertyChanged1?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #region Public Variables
        private double _sharedValue;
        public double SharedValue
        {
            get => _sharedValue;
            set { _sharedValue = value; OnPropertyChanged2(); }
        }

        /// <summary>
        /// These setters compare before assigning, so writing the same value twice raises no
        /// notification and causes no redundant re-layout of the bound controls.
        /// </summary>
        public double RollCurrentValue
        {
            get => _rollCurrentValue;
            set { if (_rollCurrentValue != value) { _rollCurrentValue = value; OnPropertyChanged(nameof(RollCurrentValue)); } }
        }

        public double PitchCurrentValue
        {
            get => _pitchCurrentValue;
            set { if (_pitchCurrentValue != value) { _pitchCurrentValue = value; OnPropertyChanged(nameof(PitchCurrentValue)); } }
        }

        public double PitchClimbDisplayValue
        {
            get => _pitchClimbValue;
            set { if (_pitchClimbValue != value) { _pitchClimbValue = value; OnPropertyChanged(nameof(PitchClimbDisplayValue)); } }
        }

        public double DoLevelTurnDisplayValue
        {
            get => _doLevelTurnValue;
            set { if (_doLevelTurnValue != value) { _doLevelTurnValue = value; OnPropertyChanged(nameof(DoLevelTurnDisplayValue)); } }
        }

        public double PitchDescendDisplayValue
        {
            get => _pitchDescendValue;
            set { if (_pitchDescendValue != value) { _pitchDescendValue = value; OnPropertyChanged(nameof(PitchDescendDisplayValue)); } }
        }

        public double FlareDisplayValue
        {
            get => _flareValue;
            set { if (_flareValue != value) { _flareValue = value; OnPropertyChanged(nameof(FlareDisplayValue)); } }
        }

        public double RollMinValue
        {
            get => _rollMinValue;
            set { if (_rollMinValue != value) { _rollMinValue = value; OnPropertyChanged(nameof(RollMinValue)); } }
        }

        public double RollMaxValue
        {
            get => _rollMaxValue;
            set { if (_rollMaxValue != value) { _rollMaxValue = value; OnPropertyChanged(nameof(RollMaxValue)); } }
        }

        public double RollCenterValue
        {
            get => _rollCenterValue;
            set { if (_rollCenterValue != value) { _rollCenterValue = value; OnPropertyChanged(nameof(RollCenterValue)); } }
        }

        public double PitchMinValue
        {
            get => _pitchMinValue;
            set { if (_pitchMinValue != value) { _pitchMinValue = value; OnPropertyChanged(nameof(PitchMinValue)); } }
        }

        public double PitchMaxValue
        {
            get => _pitchMaxValue;
            set { if (_pitchMaxValue != value) { _pitchMaxValue = value; OnPropertyChanged(nameof(PitchMaxValue)); } }
        }

        public double PitchCenterValue
        {
            get => _pitchCenterValue;
            set { if (_pitchCenterValue != value) { _pitchCenterValue = value; OnPropertyChanged(nameof(PitchCenterValue)); } }
        }

        #endregion
        private bool isLocked = false;
        /// <summary>
        /// Per-axis throttle timestamps. Starting at MinValue lets the first reading of each axis
        /// through immediately.
        /// </summary>
        private DateTime _lastCalibUIUpdate = DateTime.MinValue;
        private DateTime _lastRollCalibUIUpdate = DateTime.MinValue;

        /// <summary>
        /// The control argument selects the axis: "pitchValue" or "rollValue". Any other string
        /// still passes the throttle, stamps the pitch timestamp, and queues a dispatcher call
        /// whose body does nothing. The throttle runs on the calling thread, while field and
        /// property updates happen only inside BeginInvoke on the UI thread.
        /// </summary>
        private void CalibrationControlValue(string control, int value)
        {
            var now = DateTime.UtcNow;
            // Throttles input to one UI update per 32 ms per axis; a value arriving inside the
            // window is dropped rather than queued, so the display shows the next value that
            // arrives after the interval, not the latest value received.
            var last = control == "rollValue" ? _lastRollCalibUIUpdate : _lastCalibUIUpdate;
            if ((now - last).TotalMilliseconds < CALIB_UI_INTERVAL_MS) return;
            if (control == "rollValue") _lastRollCalibUIUpdate = now; else _lastCalibUIUpdate = now;

            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var s = Properties.Settings.Default;

                if (control == "pitchValue")
                {
                    // A saved extreme of 0 or less counts as not calibrated, so the full 0..4096
                    // range is used for the smallest and largest bounds.
                    int smallestP = (s.SmallestPitch > 0) ? s.SmallestPitch : 0;
                    int largestP = (s.LargestPitch > 0) ? s.LargestPitch : 4096;

                    // Keeps the value within the saved range. For example, with 500..3500 saved, a
                    // reading of 4000 becomes 3500, giving control 100 and a displayed
                    // PitchCurrentValue of 0.
                    int clampedPitch = Math.Max(smallestP, Math.Min(largestP, value));

                    // Camera display: min at top, max at bottom
                    PitchCurrentValue = 100 - MapRange(clampedPitch, smallestP, largestP, 0, 100);
                    _pitchControlValue = (int)MapRange(clampedPitch, smallestP, largestP, 0, 100);

                    // Running minimums and maximums in raw controller space
                    GetLargestPitch(value);
                    GetSmallestPitch(value);
                    // Raw extremes and the center use the unclamped value, so readings outside the
                    // saved range can still widen the next saved calibration.
                    _getCenterP = value;

                    // Effective space: apply swap-aware min/max so the current-position display
                    // is consistent with the saved calibration values.
                    int effectivePitch = RawToEffectivePitch(value);
                    if (effectivePitch > _pitchEffectiveLargest) _pitchEffectiveLargest = effectivePitch;
                    if (effectivePitch < _pitchEffectiveSmallest) _pitchEffectiveSmallest = effectivePitch;
                    // The center is stored as the effective value of the latest reading and is not
                    // averaged.
                    _pitchEffectiveCenter = RawToEffectivePitch(_getCenterP);

                    // Display as % of 0-4096 full controller range
                    PitchMinValue = Math.Round((_pitchEffectiveSmallest * 100.0 / 4096.0), 1);
                    PitchMaxValue = Math.Round((_pitchEffectiveLargest  * 100.0 / 4096.0), 1);
                    PitchCenterValue = Math.Round((_pitchEffectiveCenter  * 100.0 / 4096.0), 1);

                    UpdatePitchSliders();
                }
                else if (control == "rollValue")
                {
                    int smallestR = (s.SmallestRoll > 0) ? s.SmallestRoll : 0;
                    int largestR = (s.LargestRoll > 0) ? s.LargestRoll : 4096;

                    int clampedRoll = Math.Max(smallestR, Math.Min(largestR, value));

                    RollCurrentValue = 100 - MapRange(clampedRoll, smallestR, largestR, 0, 100);
                    _rollControlValue = (int)MapRange(clampedRoll, smallestR, largestR, 0, 100);

                    // Running minimums and maximums in raw controller space
                    GetLargestRoll(value);
                    GetSmallestRoll(value);
                    _getCenterR = value;

                    // Effective space: apply swap-aware min/max so the current-position display
                    // is consistent with the saved calibration values.
                    int effectiveRoll = RawToEffectiveRoll(value);
                    if (effectiveRoll > _rollEffectiveLargest) _rollEffectiveLargest = effectiveRoll;
                    if (effectiveRoll < _rollEffectiveSmallest) _rollEffectiveSmallest = effectiveRoll;
                    _rollEffectiveCenter = RawToEffectiveRoll(_getCenterR);

                    // GetLargestR feeds the minimum and GetSmallestRMAX feeds the maximum because
                    // the display inverts with 100 minus the value; a control value of 80 shows as
                    // 20.
                    rollCalibratedMin = GetLargestR(_rollControlValue);
                    rollCalibratedMax = GetSmallestRMAX(_rollControlValue);

                    RollMinValue = 100 - rollCalibratedMin;
                    RollMaxValue = 100 - rollCalibratedMax;
                    // The center is the midpoint of the two displayed percentages. Example:
                    // control readings from 20 to 80 give RollMin 20, RollMax 80 and a center of
                    // 50.
                    RollCenterValue = (RollMinValue + RollMaxValue) / 2.0;

                    // Uses the raw value, not clampedRoll, so the result can leave 0..100;
                    // UpdateRollSliders clamps the indicator output.
                    _yokeRollGameValue = (largestR != smallestR) ? MapTo0_100(value, smallestR, largestR) : 50;

                    UpdateRollSliders();
                }
            });
        }

        /// <summary>
        /// Ignores the slider's own value and records the lowest inverted pitch control value seen
        /// so far. Example: control 30 gives 70; a later control of 50 lowers it to 50, and
        /// pitchCalibratedMin becomes 50. The next pitch reading overwrites PitchMinValue with the
        /// effective percentage.
        /// </summary>
        private void MinPitchSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PitchMinValue = GetSmallestPMIN(100 - _pitchControlValue);

            pitchCalibratedMin = 100 - (int)PitchMinValue;
        }
        /// <summary>
        /// Takes the lowest control value seen, through a tracker that starts at the int sentinel,
        /// and shows it inverted. A control of 20 displays as 80.
        /// </summary>
        private void MaxPitchSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PitchMaxValue = 100 - GetSmallestPMAX(_pitchControlValue);

            pitchCalibratedMax = 100 - (int)PitchMaxValue;


        }
        private void CenterPitchSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PitchCenterValue = (PitchMinValue + PitchMaxValue) / 2;
        }

        /// <summary>
        /// Roll counterpart of the pitch minimum handler. Its tracker is separate from the
        /// GetLargestR/GetSmallestRMAX pair used in the live roll branch.
        /// </summary>
        private void MinRollSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RollMinValue = GetSmallestRMIN(100 - _rollControlValue);

            rollCalibratedMin = 100 - (int)RollMinValue;
        }
        /// <summary>
        /// Shares the GetSmallestRMAX tracker with the live roll branch, so values from both paths
        /// feed a single running minimum.
        /// </summary>
        private void MaxRollSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RollMaxValue = 100 - GetSmallestRMAX(_rollControlValue);

            rollCalibratedMax = 100 - (int)RollMaxValue;
        }

        /// <summary>
        /// The threshold sliders only mirror into the bound display properties; nothing is
        /// persisted until FlightCalibration runs.
        /// </summary>
        private void ClimbSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PitchClimbDisplayValue = ClimbSlider.Value;
        }
        private void DLTSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            DoLevelTurnDisplayValue = DLTSlider.Value;
        }

        private void DescendSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PitchDescendDisplayValue = DescendSlider.Value;
        }

        private void FLareSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            FlareDisplayValue = FlareSlider.Value;
        }

        private void MiniSaveCalibration(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Saves the current 0-100 control positions as the calibrated centers, so the yoke should
        /// rest at neutral when Save is pressed.
        /// </summary>
        private void SaveCalibration(object sender, RoutedEventArgs e)
        {
            rollCalibratedCenter = _rollControlValue;
            pitchCalibratedCenter = _pitchControlValue;

            Debug.WriteLine("=== SAVE CALIBRATION ===");
            Debug.WriteLine($"Pitch raw      → min:{_getSmallestP}  max:{_getLargestP}  center:{_getCenterP}");
            Debug.WriteLine($"Pitch effective → min:{_pitchEffectiveSmallest}  max:{_pitchEffectiveLargest}  center:{_pitchEffectiveCenter}");
            Debug.WriteLine($"Roll  raw      → min:{_getSmallestR}  max:{_getLargestR}  center:{_getCenterR}");
            Debug.WriteLine($"Roll  effective → min:{_rollEffectiveSmallest}  max:{_rollEffectiveLargest}  center:{_rollEffectiveCenter}");

            var s = Properties.Settings.Default;

            // Raw controller values. An axis with no reading since the page opened or since its
            // swap keeps its saved values, so the start values of the trackers are never stored.
            bool hasRoll = _getLargestR >= _getSmallestR, hasPitch = _getLargestP >= _getSmallestP;
            s.LargestRoll    = hasRoll ? _getLargestR : s.LargestRoll;
            s.LargestPitch   = hasPitch ? _getLargestP : s.LargestPitch;
            s.SmallestRoll   = hasRoll ? _getSmallestR : s.SmallestRoll;
            s.SmallestPitch  = hasPitch ? _getSmallestP : s.SmallestPitch;

            // Centers and extents in effective space
            s.CenterRoll     = hasRoll ? _rollEffectiveCenter : s.CenterRoll; // effective space — consistent with min/max
            s.RollLeftRaw    = hasRoll ? _rollEffectiveSmallest : s.RollLeftRaw;
            s.RollRightRaw   = hasRoll ? _rollEffectiveLargest : s.RollRightRaw;
            // Written on every save, even when no roll reading has come in; it then stores
            // whatever _rollControlValue last held, 0 at first.
            s.RollCenter     = rollCalibratedCenter;
        s.CenterPitch    = hasPitch ? _pitchEffectiveCenter : s.CenterPitch; // effective space — consistent with min/max
            s.PitchForwardRaw = hasPitch ? _pitchEffectiveSmallest : s.PitchForwardRaw;
            s.PitchBackRaw    = hasPitch ? _pitchEffectiveLargest : s.PitchBackRaw;

            // Percentage values — 0-100 scale
            s.PitchMin       = hasPitch ? (int)Math.Round(_pitchEffectiveSmallest * 100.0 / 4096.0) : s.PitchMin;
            s.PitchMax       = hasPitch ? (int)Math.Round(_pitchEffectiveLargest  * 100.0 / 4096.0) : s.PitchMax;
            // Unlike pitch, these are written on every save, whether or not roll has a reading,
            // and they come from the inverted control-space trackers.
            s.RollMin        = (int)Math.Round(RollMinValue); // already 0-100 scale from display slider
            s.RollMax        = (int)Math.Round(RollMaxValue);

            // A new ground calibration marks the in-flight calibration as not done.
            s.IsInFlightCalibrated = false;
            s.Save();

            MessageBox.Show("Control Mapped Values saved successfully!", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Each slider value is truncated to an int. A stored 0 in any of the four makes the
        /// constructor skip restoring all four next time.
        /// </summary>
        private void FlightCalibration(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;

            s.ClimbValue   = (int)ClimbSlider.Value;
            s.DLTValue     = (int)DLTSlider.Value;
            s.DescendValue = (int)DescendSlider.Value;
            s.FlareValue   = (int)FlareSlider.Value;

            s.Save();

            Debug.WriteLine("=== FLIGHT CALIBRATION SAVED ===");
            Debug.WriteLine($"Climb:{s.ClimbValue}  DLT:{s.DLTValue}  Descend:{s.DescendValue}  Flare:{s.FlareValue}");

            MessageBox.Show("Flight Calibration Values saved successfully!", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void YokeSetting(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            YokeAxisCurveSettings YokeAxisCurveSettingsWindow = new YokeAxisCurveSettings();
            YokeAxisCurveSettingsWindow.Show();
        }

        private void Back_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void InFlightButton_Click(object sender, RoutedEventArgs e)
        {
            var win = new YokeInFlightCalibrationOverlay();
            win.Show();
        }

        /// <summary>
        /// Notifies the other side through CommandBridge that calibration ended; this runs on every
        /// close, including the close from the home button.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
            => CommandBridge.YokeCalibrationSend("YokeCalibrationHasEnded");

        // Home button closes this window
        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The device window is opened before this one closes, so Window_Closing still sends
            // the end-of-calibration message.
            var win = new DeviceSection();
            win.Show();
            this.Close();
        }

        /// <summary>
        /// Any stored value other than 1 toggles to 1. The setting is saved immediately, and the
        /// raw and effective trackers are reset so readings from both orientations are never
        /// combined. Until roll reports again, SaveCalibration keeps the old raw and effective roll
        /// values, while the control-space trackers behind RollMin/RollMax carry on unreset.
        /// </summary>
        private void SwapRoll_Click(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;
            s.SwapInputRoll = s.SwapInputRoll == 1 ? 0 : 1;
            s.Save();
            _rollEffectiveLargest = int.MinValue;
            _rollEffectiveSmallest = int.MaxValue;
            _rollEffectiveCenter = 0;
            _getLargestR = int.MinValue;
            _getSmallestR = int.MaxValue;
            MessageBox.Show("Roll has been swapped. Please recalibrate for the change to take effect.", "Swap Roll", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Pitch counterpart of the roll swap: it toggles and saves the flag, then resets the raw
        /// and effective pitch trackers so the next readings start a fresh range.
        /// </summary>
        private void SwapPitch_Click(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;
            s.SwapInputPitch = s.SwapInputPitch == 1 ? 0 : 1;
            s.Save();
            _pitchEffectiveLargest = int.MinValue;
            _pitchEffectiveSmallest = int.MaxValue;
            _pitchEffectiveCenter = 0;
            _getLargestP = int.MinValue;
            _getSmallestP = int.MaxValue;
            MessageBox.Show("Pitch has been swapped. Please recalibrate for the change to take effect.", "Swap Pitch", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Plays the window's "OpenAnimation" storyboard from its resources once the window has
        /// loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Retrieve the resource and cast it to Storyboard
            var story = (Storyboard)Resources["OpenAnimation"];
            story.Begin(this);
        }

        /// <summary>
        /// The indicator slider handlers only write the current value to the debug output.
        /// </summary>
        private void RollSliderADisplay(object sender, RoutedPropertyChangedEventArgs<double> e)

        {
            Debug.WriteLine("Roll  Slider A: " + RollSliderA.Value.ToString());
        }

        private void RollSliderBDisplay(object sender, RoutedPropertyChangedEventArgs<double> e)

        {
            Debug.WriteLine("Roll  Slider B: " + RollSliderB.Value.ToString());
        }

        private void PitchSliderADisplay(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Debug.WriteLine("Pitch Slider A: " + PitchSliderA.Value.ToString());
        }

        private void PitchSliderBDisplay(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Debug.WriteLine("Pitch Slider B: " + PitchSliderB.Value.ToString());
        }
    }
}
