/*
 * A WPF overlay walks the user through yoke calibration in three steps: roll range, pitch range,
 * then center position. Raw readings arrive through CommandBridge.YokeCalibrationValue and update
 * running min/max and latest-value fields on the UI thread. Each Next click copies the current
 * step's values into the captured fields before moving on. The Center step writes everything to
 * Settings.Default, converting raw readings to a 0–100 scale. Cleanup, reached from both the close
 * button and OnClosed, detaches the event and stops the storyboards.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using RenneRia.Properties;

namespace RenneRia
{
    public partial class YokeMappingOverlay : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// StartButton and NextButton move the steps forward in declared order, and nothing moves
        /// them back; UpdateStepUI has no case for Welcome or Complete.
        /// </summary>
        private enum MappingStep { Welcome, Roll, Pitch, Center, Complete }
        private MappingStep _currentStep = MappingStep.Welcome;

        // Captured values
        private int _rollMin = int.MaxValue;
        /// <summary>
        /// Each min starts at int.MaxValue and each max at int.MinValue, so the first reading sets
        /// both; if no reading arrives, min stays greater than max, and NextButton_Click uses that
        /// to fall back to stored settings.
        /// </summary>
        private int _rollMax = int.MinValue;
        private int _pitchMin = int.MaxValue;
        private int _pitchMax = int.MinValue;
        /// <summary>
        /// 2048 is half of the 0–4096 raw scale used in SaveMapping and is kept only if that axis
        /// never reports.
        /// </summary>
        private int _centerRoll = 2048;
        private int _centerPitch = 2048;

        // Saved at completion
        private int _capturedRollMin, _capturedRollMax;
        /// <summary>
        /// These snapshots are frozen at each Next click; OnCalibrationValue keeps widening the
        /// roll range during later steps, but only these copies are saved.
        /// </summary>
        private int _capturedPitchMin, _capturedPitchMax;
        private int _capturedCenterRoll, _capturedCenterPitch;

        // Animations
        private Storyboard _sbRoll;
        private Storyboard _sbPitchForward;
        private Storyboard _sbPitchBack;
        private Storyboard _sbCenter;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public YokeMappingOverlay()
        {
            InitializeComponent();
            DataContext = this;
            // Cleanup removes this handler again, so the handler cannot keep firing after the
            // window closes.
            CommandBridge.YokeCalibrationValue += OnCalibrationValue;
            PositionOverlay();
        }

        private void PositionOverlay()
        {
            // Uses the first non-primary screen if there is one, otherwise the primary.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                if (!s.Primary) { screen = s; break; }
            }
            var wa = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in device pixels, so dividing by the DPI scale converts to WPF units;
            // for example, a 1920-wide area at 1.5 scale gives 1280, and a 400-wide window then
            // gets Left = 860.
            Left = wa.Right / dpi.DpiScaleX - Width - 20;
            Top = wa.Bottom / dpi.DpiScaleY - Height - 20;
        }

        /// <summary>
        /// Caching happens here rather than in the constructor, so UpdateStepUI, which only runs
        /// after a button click, finds the storyboards set.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Play entrance fade
            ((Storyboard)Resources["FadeIn"]).Begin(this);

            // Cache animation references
            _sbRoll = (Storyboard)Resources["AnimRoll"];
            _sbPitchForward = (Storyboard)Resources["AnimPitchForward"];
            _sbPitchBack = (Storyboard)Resources["AnimPitchBack"];
            _sbCenter = (Storyboard)Resources["AnimCenter"];

            GuidelineTitle.Text = "WELCOME";
            GuidelineText.Text = "Let's map your yoke for the first time.\nFollow the 3 simple steps below.";
        }

        private void OnCalibrationValue(string control, int raw)
        {
            // Invoke runs the update on the UI thread and blocks the raising thread until it
            // finishes, so these fields change on the same thread that the button handlers read
            // them from.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Other control names are ignored, and center takes every reading, so the saved
                // center is simply the last value seen for that axis.
                if (control == "rollValue")
                {
                    if (raw < _rollMin) _rollMin = raw;
                    if (raw > _rollMax) _rollMax = raw;
                    _centerRoll = raw;
                }
                else if (control == "pitchValue")
                {
                    if (raw < _pitchMin) _pitchMin = raw;
                    if (raw > _pitchMax) _pitchMax = raw;
                    _centerPitch = raw;
                }
            });
        }

        // ── Button Handlers ──

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            StartButton.Visibility = Visibility.Collapsed;
            NextButton.Visibility = Visibility.Visible;
            _currentStep = MappingStep.Roll;
            UpdateStepUI();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllAnimations();

            switch (_currentStep)
            {
                case MappingStep.Roll:
                    // The min <= max test means at least one roll reading arrived; for example,
                    // readings of 300 and 3800 give the range 300–3800, and with no readings the
                    // previously saved range is kept.
                    _capturedRollMin = _rollMin <= _rollMax ? _rollMin : Settings.Default.SmallestRoll;
                    _capturedRollMax = _rollMin <= _rollMax ? _rollMax : Settings.Default.LargestRoll;
                    _currentStep = MappingStep.Pitch;
                    break;

                case MappingStep.Pitch:
                    _capturedPitchMin = _pitchMin <= _pitchMax ? _pitchMin : Settings.Default.SmallestPitch;
                    _capturedPitchMax = _pitchMin <= _pitchMax ? _pitchMax : Settings.Default.LargestPitch;
                    _currentStep = MappingStep.Center;
                    break;

                // Returns before UpdateStepUI because Complete has no UI case; the success
                // animation and auto-close take over instead.
                case MappingStep.Center:
                    _capturedCenterRoll = _centerRoll;
                    _capturedCenterPitch = _centerPitch;
                    _currentStep = MappingStep.Complete;
                    SaveMapping();
                    ShowSuccess();
                    NextButton.Visibility = Visibility.Collapsed;
                    return;
            }

            UpdateStepUI();
        }

        // ── Step UI Update ──

        private void UpdateStepUI()
        {
            // Hides every step's indicators and dims every dot first, so only the current step's
            // visuals are switched back on.
            RollIndicators.Visibility = Visibility.Collapsed;
            PitchIndicators.Visibility = Visibility.Collapsed;
            CenterIndicators.Visibility = Visibility.Collapsed;

            ResetDots();

            switch (_currentStep)
            {
                case MappingStep.Roll:
                    GuidelineTitle.Text = "STEP 1 — ROLL MOVEMENT";
                    GuidelineText.Text = "Move the yoke FULLY LEFT and RIGHT.\nWe'll capture the full range.";
                    NextButton.Content = "NEXT → PITCH";
                    RollIndicators.Visibility = Visibility.Visible;
                    SetDotActive(Step1Dot);
                    // The true argument makes the storyboard controllable, which StopAllAnimations
                    // needs for Stop(this) to halt it.
                    _sbRoll.Begin(this, true);
                    break;

                case MappingStep.Pitch:
                    GuidelineTitle.Text = "STEP 2 — PITCH MOVEMENT";
                    GuidelineText.Text = "Move the yoke FULLY FORWARD and BACK.\nWe'll capture the full range.";
                    NextButton.Content = "NEXT → CENTER";
                    SetDotDone(Step1Dot);
                    SetDotActive(Step2Dot);
                    PitchIndicators.Visibility = Visibility.Visible;
                    _sbPitchForward.Begin(this, true);
                    _sbPitchBack.Begin(this, true);
                    break;

                case MappingStep.Center:
                    GuidelineTitle.Text = "STEP 3 — CENTER POSITION";
                    GuidelineText.Text = "HANDS OFF THE YOKE.\nWe'll capture the center position.";
                    NextButton.Content = "COMPLETE MAPPING";
                    SetDotDone(Step1Dot);
                    SetDotDone(Step2Dot);
                    SetDotActive(Step3Dot);
                    CenterIndicators.Visibility = Visibility.Visible;
                    _sbCenter.Begin(this, true);
                    break;
            }
        }

        // ── Save Mapping ──

        private void SaveMapping()
        {
            var s = Settings.Default;

            // Smallest/Largest — sorted
            s.SmallestRoll = Math.Min(_capturedRollMin, _capturedRollMax);
            // Math.Min and Math.Max put each pair in order whether the values came from readings
            // or from the settings fallback.
            s.LargestRoll = Math.Max(_capturedRollMin, _capturedRollMax);
            s.CenterRoll = _capturedCenterRoll;

            s.SmallestPitch = Math.Min(_capturedPitchMin, _capturedPitchMax);
            s.LargestPitch = Math.Max(_capturedPitchMin, _capturedPitchMax);
            s.CenterPitch = _capturedCenterPitch;

            // RollMin measures from the low end and RollMax from the high end; for example, 300
            // maps to 7.32, which rounds to 7, and 3800 maps to 100 − 92.77 = 7.23, which also
            // rounds to 7.
            s.RollMin = (int)Math.Round(MapValue(s.SmallestRoll, 0, 4096, 0, 100));
            s.RollMax = (int)Math.Round(MapValue(s.LargestRoll, 0, 4096, 100, 0));

            // Pitch uses its own mapping (with swap support)
            s.PitchMin = (int)Math.Round(MapToXValue(s.SmallestPitch));
            s.PitchMax = (int)Math.Round(MapToXValue(s.LargestPitch));
            // With the inverted mapping, PitchMin, taken from the smallest raw value, comes out
            // larger than PitchMax.
            s.PitchCenter = (int)Math.Round(MapToXValue(_capturedCenterPitch));

            s.Save();

            Debug.WriteLine($"=== YOKE MAPPING SAVED ===");
        }

        /// <summary>
        /// SwapInputPitch 0 inverts the scale; for example, raw 1000 gives (4096 − 1000) × 100 /
        /// 4096 = 75.59, while any other value gives 24.41.
        /// </summary>
        private double MapToXValue(int rawValue)
        {
            if (Settings.Default.SwapInputPitch == 0)
                return (4096 - rawValue) * 100.0 / 4096.0;
            else
                return rawValue * 100.0 / 4096.0;
        }

        /// <summary>
        /// Linear interpolation; swapping toMin and toMax reverses the direction, as RollMax does.
        /// </summary>
        private double MapValue(double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }

        // ── Success ──

        private void ShowSuccess()
        {
            ((Storyboard)Resources["SuccessPop"]).Begin(this);

            // Auto-close after 3 seconds
            var timer = new System.Windows.Threading.DispatcherTimer();
            // The timer stops itself before closing, so it fires only once; Close then triggers
            // OnClosed, which runs Cleanup.
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += (s, e) => { timer.Stop(); Close(); };
            timer.Start();
        }

        // ── Animation Helpers ──

        private void StopAllAnimations()
        {
            // The null checks cover Cleanup being called before Window_Loaded has cached the
            // storyboards.
            _sbRoll?.Stop(this);
            _sbPitchForward?.Stop(this);
            _sbPitchBack?.Stop(this);
            _sbCenter?.Stop(this);

            // Reset transforms
            YokeRotate.Angle = 0;
            YokeScale.ScaleX = 1;
            YokeScale.ScaleY = 1;
            CenterGlow.Opacity = 0;
        }

        // ── Dot Helpers ──

        private void ResetDots()
        {
            // Alpha values of 43 and 68 out of 255 give faint translucent white for dots that are
            // not yet reached.
            var dimFill = new SolidColorBrush(Color.FromArgb(43, 255, 255, 255));
            var dimStroke = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));

            Step1Dot.Fill = Step2Dot.Fill = Step3Dot.Fill = dimFill;
            Step1Dot.Stroke = Step2Dot.Stroke = Step3Dot.Stroke = dimStroke;
        }

        private void SetDotActive(Ellipse dot)
        {
            dot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)); // amber
        }

        private void SetDotDone(Ellipse dot)
        {
            dot.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)); // green
            dot.Stroke = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
        }

        // ── Window Controls ──

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();

        /// <summary>
        /// Close also raises OnClosed, so Cleanup runs twice; removing a handler that is no longer
        /// attached is a no-op in C#.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) { Cleanup(); Close(); }

        protected override void OnClosed(EventArgs e) { Cleanup(); base.OnClosed(e); }

        private void Cleanup()
        {
            CommandBridge.YokeCalibrationValue -= OnCalibrationValue;
            StopAllAnimations();
        }
    }
}
