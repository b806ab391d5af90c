/*
 * A WPF window guides the user through recording rudder pedal raw readings and saves them to
 * application settings. The readings are a center/rest snapshot, full left and right yaw, and full
 * left and right toe brake. Raw values arrive through CommandBridge.RudderCalibrationValue and are
 * mapped to 0–100 pending targets; a 16 ms render timer eases the displayed values toward those
 * targets and tracks session highs and lows. A 100 ms poll timer watches the active step's
 * reading, waits for it to move and then stay still, and starts a three-second countdown that ends
 * in RecordAndAdvance, after which AdvanceStep and ApplyStepUI set up the next step. First-time
 * calibration runs the sequence twice and averages the center and rest snapshots of both passes
 * before SaveValues, while a recalibration runs it once.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Management;
using System.Windows.Threading;
namespace RenneRia
{
    public partial class RudderInFlightCalibrationOverlay : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Wizard states in the order AdvanceStep walks them; Idle waits for the wizard button,
        /// Done triggers HandleDone, and each state in between samples one reading.
        /// </summary>
        private enum CalibStep
        {
            Idle,
            Center,
            YawLeft,
            YawRight,
            ToeLeft,
            ToeRight,
            Done
        }
        /// <summary>
        /// Raw snapshots of the current pass; the Center step fills _centerYawRaw, _leftRestRaw and
        /// _rightRestRaw together from the last readings of all three controls.
        /// </summary>
        private int _centerYawRaw;
        private int _yawLeftValue;
        private int _yawRightValue;
        private int _toeLeftValue;
        private int _toeRightValue;
        private int _leftRestRaw;
        private int _rightRestRaw;
        /// <summary>
        /// Copies of the pass-1 snapshots kept by HandleDone so that pass 2 of a first-time
        /// calibration can average its center and rest values with them.
        /// </summary>
        private int _p1CenterYaw;
        private int _p1YawLeft;
        private int _p1YawRight;
        private int _p1ToeLeft;
        private int _p1ToeRight;
        private int _p1LeftRest;
        private int _p1RightRest;
        /// <summary>
        /// Latest raw reading of each control, written on the UI thread by OnCalibValue and read by
        /// the poll logic and RecordAndAdvance.
        /// </summary>
        private int _lastYawRaw;
        private int _lastLeftRaw;
        private int _lastRightRaw;
        /// <summary>
        /// Raw-unit distance from the recorded center or rest that counts as the user having moved
        /// away on the yaw and toe steps.
        /// </summary>
        private const int MOVE_THRESHOLD = 150;
        /// <summary>
        /// Largest change between two consecutive poll readings that still counts as holding still.
        /// </summary>
        private const int STILL_SPREAD = 20;
        /// <summary>
        /// Consecutive still poll ticks needed before the countdown starts; at the 100 ms poll
        /// interval, 30 ticks is about three seconds.
        /// </summary>
        private const int STILL_TICKS = 30;
        /// <summary>
        /// Wall-clock start of the countdown; CountdownTimer_Tick derives the remaining seconds
        /// from it rather than by counting ticks.
        /// </summary>
        private DateTime _countdownStart;
        private const int COUNTDOWN_SECS = 3;
        private readonly DispatcherTimer _pollTimer;
        private readonly DispatcherTimer _countdownTimer;
        private readonly DispatcherTimer _renderTimer;
        /// <summary>
        /// Window shown again by BackButton_Click; it is null when the window is opened through the
        /// parameterless constructor.
        /// </summary>
        private readonly Window _previousOverlay;

        /// <summary>
        /// Backing fields for the bound display properties, all on the 0–100 scale after rounding.
        /// </summary>
        private double _yawCur;
        private double _yawMin;
        private double _yawMax;
        private double _lCur;
        private double _lMin;
        private double _lMax;
        private double _rCur;
        private double _rMin;
        private double _rMax;
        private const double UI_DZ = 3.0;
        /// <summary>
        /// Smoothing factor for the render timer's exponential moving average; each 16 ms tick
        /// closes 18 percent of the remaining gap.
        /// </summary>
        private const double EMA_ALPHA = 0.18;

        /// <summary>
        /// Storyboards are looked up from window resources in Window_Loaded and stay null until
        /// then, which is why they are called with the null-conditional operator.
        /// </summary>
        private Storyboard _sbYawL;
        private Storyboard _sbYawR;
        private Storyboard _sbToeL;
        private Storyboard _sbToeR;
        private Storyboard _sbPulse;

        /// <summary>
        /// Wizard state shared by the poll, countdown and UI methods; _waitingForMove stays true
        /// until the user first moves, and _prevRaw holds the previous poll reading for the
        /// stillness test.
        /// </summary>
        private CalibStep _step = CalibStep.Idle;
        private bool _isFirstTime = true;
        private int _currentPass = 1;
        private bool _pass1Complete = false;
        private bool _waitingForMove = true;
        private int _prevRaw = 0;
        private int _stillCount = 0;
        private bool _countingDown = false;
        private int _countdownSeconds = COUNTDOWN_SECS;

        /// <summary>
        /// Session extremes of the smoothed values; they start at opposite sentinels so the first
        /// render tick replaces both.
        /// </summary>
        private double _yawHi = double.MinValue;
        private double _yawLo = double.MaxValue;
        private double _lHi = double.MinValue;
        private double _lLo = double.MaxValue;
        private double _rHi = double.MinValue;
        private double _rLo = double.MaxValue;

        /// <summary>
        /// Smoothed values move toward the pending targets set by the Update*Display methods; yaw
        /// rests at 50, the middle of its scale, and the brakes rest at 0.
        /// </summary>
        private double _smoothYaw = 50;
        private double _smoothLeft = 0;
        private double _smoothRight = 0;
        private double _pendingYawCalib = 50;
        private double _pendingLeftCalib = 0;
        private double _pendingRightCalib = 0;

        /// <summary>
        /// Bound through DataContext = this; each setter raises PropertyChanged with its own name
        /// via CallerMemberName.
        /// </summary>
        public double YawCurrentValue
        {
            get => _yawCur;
            set
            {
                _yawCur = value;
                OnPropertyChanged();
            }
        }
        public double YawMinValue
        {
            get => _yawMin;
            set
            {
                _yawMin = value;
                OnPropertyChanged();
            }
        }
        public double YawMaxValue
        {
            get => _yawMax;
            set
            {
                _yawMax = value;
                OnPropertyChanged();
            }
        }
        public double LeftCurrentValue
        {
            get => _lCur;
            set
            {
                _lCur = value;
                OnPropertyChanged();
            }
        }
        public double LeftMinValue
        {
            get => _lMin;
            set
            {
                _lMin = value;
                OnPropertyChanged();
            }
        }
        public double LeftMaxValue
        {
            get => _lMax;
            set
            {
                _lMax = value;
                OnPropertyChanged();
            }
        }
        public double RightCurrentValue
        {
            get => _rCur;
            set
            {
                _rCur = value;
                OnPropertyChanged();
            }
        }
        public double RightMinValue
        {
            get => _rMin;
            set
            {
                _rMin = value;
                OnPropertyChanged();
            }
        }
        public double RightMaxValue
        {
            get => _rMax;
            set
            {
                _rMax = value;
                OnPropertyChanged();
            }
        }
        public RudderInFlightCalibrationOverlay() : this(null)
        {
        }
        public RudderInFlightCalibrationOverlay(Window previousOverlay)
        {
            InitializeComponent();
            _previousOverlay = previousOverlay;
            DataContext = this;
            // Handlers are attached here and detached in Cleanup; CommandBridge holds them, so
            // Cleanup has to run before the window is dropped.
            CommandBridge.RudderCalibrationValue += OnCalibValue;
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
            // Runs after InitializeComponent because PositionOverlay reads Width and Height.
            PositionOverlay();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _pollTimer.Tick += PollTimer_Tick;

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _countdownTimer.Tick += CountdownTimer_Tick;

            // The render timer runs for the whole life of the window, independent of the wizard
            // step, so the live bars update even while Idle.
            _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _renderTimer.Tick += RenderTimer_Tick;
            _renderTimer.Start();
        }
        /// <summary>
        /// Maps an external "Skip" command to the forward action of the current screen and ignores
        /// other commands; Dispatcher.Invoke runs it on the UI thread and blocks the caller until
        /// it finishes.
        /// </summary>
        private void SkipPanelBox(string command)
        {
            if (command != "Skip") return;
            Dispatcher.Invoke(() =>
            {
                // The checks run in order: the intro panel first, then Done opens the next
                // overlay, Idle starts the wizard, and any sampling step is recorded at once with
                // its current reading, skipping the stillness wait and the countdown.
                if (IntroPanel.Visibility == Visibility.Visible) IntroNo_Click(null, null);
                else if (_step == CalibStep.Done) NextButton_Click(null, null);
                else if (_step == CalibStep.Idle) AdvanceStep();
                else RecordAndAdvance();
            });
        }

        /// <summary>
        /// Same pattern for an external "Back" command, which runs the back button's handler on the
        /// UI thread.
        /// </summary>
        private void BackPanelBox(string command)
        {
            if (command != "Back") return;
            Dispatcher.Invoke(() => BackButton_Click(null, null));
        }
        /// <summary>
        /// Calling this more than once does no harm, because stopping a stopped timer and removing
        /// a handler that is not attached both do nothing; CloseButton_Click and OnClosed both call
        /// it.
        /// </summary>
        private void Cleanup()
        {
            _pollTimer?.Stop();
            _countdownTimer?.Stop();
            _renderTimer?.Stop();
            CommandBridge.RudderCalibrationValue -= OnCalibValue;
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            StopAllAnims();
        }
        /// <summary>
        /// Places the window 20 units from the bottom-right corner of a working area, preferring
        /// the first non-primary screen and falling back to the primary one.
        /// </summary>
        private void PositionOverlay()
        {
            var primary = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { primary = s; break; }

            var wa = primary.WorkingArea;
            // Screen.WorkingArea is in physical pixels, so dividing by the DPI scale converts it
            // to WPF units; at 150% scaling a right edge of 1920 becomes 1280.
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = wa.Right / dpi.DpiScaleX - Width - 20;
            Top = wa.Bottom / dpi.DpiScaleY - Height - 20;
        }
        /// <summary>
        /// Picks the starting panel from saved settings: if no calibration was ever saved, or a
        /// first-time choice is pending, the intro question is shown; otherwise the main panel
        /// opens in recalibrate mode.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["FadeIn"]).Begin(this);
            // The rudder sends its raw values while in calibration mode; OnClosed ends it.
            CommandBridge.RudderCalibrationSend("RudderCalibrationHasStarted");
            _sbYawL = (Storyboard)Resources["AnimYawLeft"];
            _sbYawR = (Storyboard)Resources["AnimYawRight"];
            _sbToeL = (Storyboard)Resources["AnimToeLeft"];
            _sbToeR = (Storyboard)Resources["AnimToeRight"];
            _sbPulse = (Storyboard)Resources["PulseGlow"];
            var s = Properties.Settings.Default;
            if (!s.RudderHasCalibrated)
            {
                _isFirstTime = true;
                ShowIntroPanel();
            }
            else if (s.RudderIsFirstTimeCalib)
            {
                _isFirstTime = true;
                _currentPass = 1;
                _pass1Complete = false;
                ShowIntroPanel();
            }
            else
            {
                _isFirstTime = false;
                _currentPass = 1;
                _pass1Complete = false;
                EnterMainPanel();
            }
        }
        /// <summary>
        /// Shows the intro question, with wording that depends on whether a calibration was ever
        /// saved.
        /// </summary>
        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
            var s = Properties.Settings.Default;
            bool hasCalibrated = s.RudderHasCalibrated;
            if (!hasCalibrated)
            {
                IntroQuestionText.Text = "Is this your first time calibrating your rudder?";
                IntroSubText.Text = "First-time calibration runs a guided 2-pass setup " +
                                    "to ensure accurate axis ranges.";
            }
            else
            {
                IntroQuestionText.Text = "Would you like to run a first-time 2-pass calibration,\nor a standard recalibrate?";
                IntroSubText.Text = "2-pass runs blind first, then shows live data to verify accuracy.";
            }
        }

        /// <summary>
        /// The choice is saved at once, so reopening the window before finishing leads back to the
        /// intro panel through the RudderIsFirstTimeCalib branch of Window_Loaded.
        /// </summary>
        private void IntroYes_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.RudderIsFirstTimeCalib = true;
            Properties.Settings.Default.Save();
            _isFirstTime = true;
            _currentPass = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        /// <summary>
        /// Chooses standard recalibration; saving false makes the next load of an already
        /// calibrated rudder skip the intro.
        /// </summary>
        private void IntroNo_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.RudderIsFirstTimeCalib = false;
            Properties.Settings.Default.Save();
            _isFirstTime = false;
            _currentPass = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        /// <summary>
        /// Switches to the wizard panel in the Idle state, with fresh session extremes and
        /// smoothing.
        /// </summary>
        private void EnterMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            WizardBtn.Content = _isFirstTime ? "▶   CALIBRATE" : "▶   RECALIBRATE";
            // Hide live data on pass 1 of first-time (blind)
            bool showStats = !_isFirstTime || _currentPass == 2;
            SetStatsVisibility(showStats);
            // Hide pass indicator when recalibrating (not first time)
            PassIndicator.Visibility = _isFirstTime
                ? Visibility.Visible : Visibility.Collapsed;
            if (_isFirstTime) UpdatePassPills();
            _step = CalibStep.Idle;
            // Resetting here also recentres the smoothed values, so the bars ease in from neutral
            // rather than from the previous session.
            ResetSessionTrackers();
            ApplyStepUI();
        }

        private void SetStatsVisibility(bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            StatsHeaderRow.Visibility = vis;
            YawRow.Visibility = vis;
            LeftRow.Visibility = vis;
            RightRow.Visibility = vis;
            StatsDivider.Visibility = vis;
        }

        /// <summary>
        /// Pill colours mark the active pass; pass 2 turns the pass 1 pill green and brightens the
        /// pass 2 label.
        /// </summary>
        private void UpdatePassPills()
        {
            if (_currentPass == 1)
            {
                Pass1Bg.Color = (Color)ColorConverter.ConvertFromString("#441565C0");
                Pass2Bg.Color = (Color)ColorConverter.ConvertFromString("#22FFFFFF");
                Pass2Label.Foreground = new SolidColorBrush(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF));
            }
            else
            {
                Pass1Bg.Color = (Color)ColorConverter.ConvertFromString("#444CAF50");
                Pass2Bg.Color = (Color)ColorConverter.ConvertFromString("#441565C0");
                Pass2Label.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
        }

        /// <summary>
        /// Restores the sentinels and neutral targets; readings that arrive after this call
        /// overwrite the pending targets again.
        /// </summary>
        private void ResetSessionTrackers()
        {
            _yawHi = double.MinValue; _yawLo = double.MaxValue;
            _lHi = double.MinValue; _lLo = double.MaxValue;
            _rHi = double.MinValue; _rLo = double.MaxValue;
            _smoothYaw = 50; _pendingYawCalib = 50;
            _smoothLeft = 0; _pendingLeftCalib = 0;
            _smoothRight = 0; _pendingRightCalib = 0;
        }

        /// <summary>
        /// Abandons the wizard at whatever step it is in and returns to the intro question, leaving
        /// the stored settings unchanged.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset wizard and show intro panel
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StopAllAnims();
            HideCountdownUI();
            _step = CalibStep.Idle;
            _currentPass = 1;
            _pass1Complete = false;
            ShowIntroPanel();
        }

        /// <summary>
        /// The update is queued to the application dispatcher with BeginInvoke, so the fields are
        /// written on the UI thread; control names other than Yaw, Left and Right are ignored.
        /// </summary>
        private void OnCalibValue(string control, int raw)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (control)
                {
                    case "Yaw": _lastYawRaw = raw; UpdateYawDisplay(raw); break;
                    case "Left": _lastLeftRaw = raw; UpdateLeftDisplay(raw); break;
                    case "Right": _lastRightRaw = raw; UpdateRightDisplay(raw); break;
                }
            }));
        }

        /// <summary>
        /// Maps the raw yaw reading to 0–100 with 50 at the saved center, choosing the side whose
        /// saved extreme is closer. For example, with center 2000, left 500, right 3500 and raw
        /// 1250, the left side is chosen and the result is 50 + (1250−2000)·(0−50)/(500−2000) = 25.
        /// </summary>
        private void UpdateYawDisplay(int raw)
        {
            var s = Properties.Settings.Default;
            // When both saved extremes are zero there is no stored range, and the reading is
            // spread linearly over 0–4095.
            bool hasRange = s.YawLeftRaw != 0 || s.YawRightRaw != 0;
            if (hasRange)
            {
                bool isLeft = Math.Abs(raw - s.YawLeftRaw) < Math.Abs(raw - s.YawRightRaw);
                _pendingYawCalib = isLeft
                    ? Clamp(Remap(raw, s.YawCenter, s.YawLeftRaw, 50, 0))
                    : Clamp(Remap(raw, s.YawCenter, s.YawRightRaw, 50, 100));
            }
            else
                _pendingYawCalib = Clamp(Remap(raw, 0, 4095, 0, 100));
        }

        /// <summary>
        /// The mapping is chosen in order: the saved rest-to-full range, then this session's rest
        /// snapshot up to 4095, then the full 0–4095 span. For example, with rest 400, a raw 2247.5
        /// gives 50 through the middle branch.
        /// </summary>
        private void UpdateLeftDisplay(int raw)
        {
            var s = Properties.Settings.Default;
            // Requiring LeftMax to differ from LeftMin keeps the Remap divisor from being zero.
            if (s.LeftMax != 0 && s.LeftMax != s.LeftMin)
                _pendingLeftCalib = Clamp(Remap(raw, s.LeftMin, s.LeftMax, 0, 100));
            else if (_leftRestRaw > 0)
                _pendingLeftCalib = Clamp(Remap(raw, _leftRestRaw, 4095, 0, 100));
            else
                _pendingLeftCalib = Clamp(Remap(raw, 0, 4095, 0, 100));
        }

        /// <summary>
        /// Same three-level choice as UpdateLeftDisplay, using the right brake's settings and rest
        /// snapshot.
        /// </summary>
        private void UpdateRightDisplay(int raw)
        {
            var s = Properties.Settings.Default;
            if (s.RightMax != 0 && s.RightMax != s.RightMin)
                _pendingRightCalib = Clamp(Remap(raw, s.RightMin, s.RightMax, 0, 100));
            else if (_rightRestRaw > 0)
                _pendingRightCalib = Clamp(Remap(raw, _rightRestRaw, 4095, 0, 100));
            else
                _pendingRightCalib = Clamp(Remap(raw, 0, 4095, 0, 100));
        }

        /// <summary>
        /// Every 16 ms, each smoothed value moves 18 percent toward its target, the rounded values
        /// are published, the session extremes widen, and the bars are driven. Starting at 50 with
        /// a target of 100, the first tick gives 59 and the second about 66.4.
        /// </summary>
        private void RenderTimer_Tick(object sender, EventArgs e)
        {
            _smoothYaw += EMA_ALPHA * (_pendingYawCalib - _smoothYaw);
            _smoothLeft += EMA_ALPHA * (_pendingLeftCalib - _smoothLeft);
            _smoothRight += EMA_ALPHA * (_pendingRightCalib - _smoothRight);
            YawCurrentValue = Math.Round(_smoothYaw);
            LeftCurrentValue = Math.Round(_smoothLeft);
            RightCurrentValue = Math.Round(_smoothRight);
            // The extremes track smoothed rather than raw values, so a brief spike shows only in
            // part.
            if (_smoothYaw < _yawLo) { _yawLo = _smoothYaw; YawMinValue = Math.Round(_yawLo); }
            if (_smoothYaw > _yawHi) { _yawHi = _smoothYaw; YawMaxValue = Math.Round(_yawHi); }
            if (_smoothLeft < _lLo) { _lLo = _smoothLeft; LeftMinValue = Math.Round(_lLo); }
            if (_smoothLeft > _lHi) { _lHi = _smoothLeft; LeftMaxValue = Math.Round(_lHi); }
            if (_smoothRight < _rLo) { _rLo = _smoothRight; RightMinValue = Math.Round(_rLo); }
            if (_smoothRight > _rHi) { _rHi = _smoothRight; RightMaxValue = Math.Round(_rHi); }
            DriveSymmetricBars(_smoothYaw, YawLeftBar, YawRightBar);
            DriveUnipolarBar(_smoothLeft, LeftBarB);
            DriveUnipolarBar(_smoothRight, RightBarB);
        }

        /// <summary>
        /// Runs every 100 ms while a sampling step is active. The Center step waits for any
        /// tick-to-tick change above STILL_SPREAD, while the other steps wait until the reading is
        /// more than MOVE_THRESHOLD from the recorded center or rest. After that, STILL_TICKS still
        /// ticks start the countdown, and any movement cancels a running countdown and restarts the
        /// count.
        /// </summary>
        private void PollTimer_Tick(object sender, EventArgs e)
        {
            int current = CurrentStepRaw();

            if (_step == CalibStep.Center)
            {
                // _prevRaw is updated on every tick, so the test compares consecutive readings
                // rather than distance from a fixed point; a slow drift of 20 or less per tick
                // still counts as still.
                bool moved = Math.Abs(current - _prevRaw) > STILL_SPREAD;
                _prevRaw = current;
                if (!_waitingForMove)
                {
                    if (moved)
                    {
                        if (_countingDown)
                        {
                            _countdownTimer.Stop();
                            _countingDown = false;
                            _countdownSeconds = COUNTDOWN_SECS;
                            HideCountdownUI();
                        }
                        _stillCount = 0;
                        ShowStatusOnly("Return to center and hold still…");
                    }
                    else
                    {
                        // While the countdown runs, still ticks do nothing, and only movement can
                        // interrupt it.
                        if (_countingDown) return;
                        _stillCount++;
                        if (_stillCount >= STILL_TICKS) StartCountdown();
                    }
                }
                else
                {
                    // Waiting for movement in any direction
                    if (moved) { _waitingForMove = false; _stillCount = 0; ShowStatusOnly("Return to center and hold still…"); }
                }
            }
            else if (_waitingForMove)
            {
                // Distance is measured from the center or rest recorded in the Center step; with a
                // center of 2000, the reading must go below 1850 or above 2150.
                if (Math.Abs(current - CurrentStepCenter()) > MOVE_THRESHOLD)
                {
                    _waitingForMove = false;
                    // Seeding _prevRaw with the current reading makes the next tick's stillness
                    // test start from this point.
                    _prevRaw = current;
                    _stillCount = 0;
                    ShowStatusOnly("Hold still…");
                }
            }
            else
            {
                // Same stillness rules as the Center branch; only the status text differs.
                bool moved = Math.Abs(current - _prevRaw) > STILL_SPREAD;
                _prevRaw = current;
                if (moved)
                {
                    if (_countingDown)
                    {
                        _countdownTimer.Stop();
                        _countingDown = false;
                        _countdownSeconds = COUNTDOWN_SECS;
                        HideCountdownUI();
                    }
                    _stillCount = 0;
                    ShowStatusOnly("Hold still…");
                }
                else
                {
                    if (_countingDown) return;
                    _stillCount++;
                    if (_stillCount >= STILL_TICKS) StartCountdown();
                }
            }
        }

        /// <summary>
        /// Selects which latest raw reading the poll timer watches for the current step; Center and
        /// both yaw steps use yaw.
        /// </summary>
        private int CurrentStepRaw() => _step switch
        {
            CalibStep.YawLeft or CalibStep.YawRight or CalibStep.Center => _lastYawRaw,
            CalibStep.ToeLeft => _lastLeftRaw,
            CalibStep.ToeRight => _lastRightRaw,
            _ => _lastYawRaw
        };

        /// <summary>
        /// Reference point for the move-away test: the yaw center for the yaw steps and each
        /// brake's rest snapshot for the toe steps.
        /// </summary>
        private int CurrentStepCenter() => _step switch
        {
            CalibStep.YawLeft or CalibStep.YawRight => _centerYawRaw,
            CalibStep.ToeLeft => _leftRestRaw,
            CalibStep.ToeRight => _rightRestRaw,
            _ => _centerYawRaw
        };

        /// <summary>
        /// Called once per still period; the _countingDown flag stops PollTimer_Tick from starting
        /// it again.
        /// </summary>
        private void StartCountdown()
        {
            _countingDown = true;
            _countdownSeconds = COUNTDOWN_SECS;
            _countdownStart = DateTime.Now;
            ShowCountdownUI(COUNTDOWN_SECS);
            _countdownTimer.Start();
        }

        /// <summary>
        /// Fires every 100 ms but acts only when the whole-second count changes. For example, 1.2 s
        /// elapsed gives 3 − 1 = 2, which is shown once, and at 3 s the count reaches 0 and the
        /// reading is recorded.
        /// </summary>
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            int elapsed = (int)Math.Floor((DateTime.Now - _countdownStart).TotalSeconds);
            int next = Math.Max(0, COUNTDOWN_SECS - elapsed);
            if (next == _countdownSeconds) return;
            _countdownSeconds = next;
            if (next > 0) ShowCountdownUI(next);
            else { _countdownTimer.Stop(); _countingDown = false; RecordAndAdvance(); }
        }

        /// <summary>
        /// Stores the latest raw reading for the current step and moves on; the Skip command also
        /// reaches this method directly. Idle and Done store nothing.
        /// </summary>
        private void RecordAndAdvance()
        {
            switch (_step)
            {
                case CalibStep.Center:
                    // The Center step captures all three controls at once, so the brakes must be
                    // released at that moment for their rest values to be right.
                    _centerYawRaw = _lastYawRaw;
                    _leftRestRaw = _lastLeftRaw;
                    _rightRestRaw = _lastRightRaw;
                    break;
                case CalibStep.YawLeft: _yawLeftValue = _lastYawRaw; break;
                case CalibStep.YawRight: _yawRightValue = _lastYawRaw; break;
                case CalibStep.ToeLeft:
                    _toeLeftValue = _lastLeftRaw;
                    LeftCheck.Visibility = Visibility.Visible;
                    break;
                case CalibStep.ToeRight:
                    _toeRightValue = _lastRightRaw;
                    RightCheck.Visibility = Visibility.Visible;
                    break;
            }
            // AdvanceStep resets the movement and stillness state, so the next step starts by
            // waiting for movement again.
            AdvanceStep();
        }

        /// <summary>
        /// Clears timers, animations and per-step tracking before switching state, so nothing from
        /// the previous step carries into the next; ApplyStepUI then restarts the poll timer for
        /// sampling steps. Done has no successor and stays Done.
        /// </summary>
        private void AdvanceStep()
        {
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StopAllAnims();
            HideCountdownUI();
            _countingDown = false;
            _waitingForMove = true;
            _stillCount = 0;
            _prevRaw = 0;
            _step = _step switch
            {
                CalibStep.Idle => CalibStep.Center,
                CalibStep.Center => CalibStep.YawLeft,
                CalibStep.YawLeft => CalibStep.YawRight,
                CalibStep.YawRight => CalibStep.ToeLeft,
                CalibStep.ToeLeft => CalibStep.ToeRight,
                CalibStep.ToeRight => CalibStep.Done,
                _ => CalibStep.Done
            };
            ApplyStepUI();
        }

        /// <summary>
        /// Resets the shared visuals, then sets the title, body, button, dots, glow and animation
        /// for the new step. Each sampling step ends by starting the poll timer, Idle leaves it
        /// stopped, and Done hands over to HandleDone.
        /// </summary>
        private void ApplyStepUI()
        {
            ToeLeftArrow.Visibility = Visibility.Collapsed;
            ToeRightArrow.Visibility = Visibility.Collapsed;
            LeftGlow.Opacity = 0;
            RightGlow.Opacity = 0;
            // Only Done gets the green Next-button style; the button itself stays enabled at every
            // step.
            SetNextButtonEnabled(_step == CalibStep.Done);
            switch (_step)
            {
                case CalibStep.Idle:
                    InstructionTitle.Text = "CALIBRATION WIZARD";
                    if (_isFirstTime && _currentPass == 1)
                        InstructionBody.Text = "Pass 1 of 2 — Blind calibration.\nPress START and follow the steps.\nLive data is hidden for this pass.";
                    else if (_isFirstTime && _currentPass == 2)
                        InstructionBody.Text = "Pass 2 of 2 — Verification.\nRepeat the same motions.\nLive data is now visible.";
                    else
                        InstructionBody.Text = "Press RECALIBRATE to begin.\nFollow each step to set the full axis range.";
                    WizardBtn.Content = _isFirstTime
                        ? (_currentPass == 1 ? "▶   CALIBRATE — PASS 1" : "▶   CALIBRATE — PASS 2")
                        : "▶   RECALIBRATE";
                    WizardBtn.IsEnabled = true;
                    SetBtnBlue();
                    ResetDots();
                    LeftCheck.Visibility = Visibility.Collapsed;
                    RightCheck.Visibility = Visibility.Collapsed;
                    // Idle also clears the progress dots and the brake checkmarks, so a new pass
                    // starts from a clean display.
                    StopAllAnims();
                    HideCountdownUI();
                    break;

                case CalibStep.Center:
                    InstructionTitle.Text = "WARM UP — MOVE PEDALS";
                    InstructionBody.Text = "Release brakes fully.\nMove the pedals in any direction,\nthen return to center and hold still.";
                    WizardBtn.Content = "Waiting for movement…";
                    WizardBtn.IsEnabled = false;
                    LeftGlow.Opacity = 0.30;
                    RightGlow.Opacity = 0.30;
                    SetGlow("#1564B5F6");
                    ShowStatusOnly("Release brakes, move pedals freely, then return to center…");
                    _pollTimer.Start();
                    break;

                case CalibStep.YawLeft:
                    InstructionTitle.Text = "STEP 1 — YAW LEFT";
                    InstructionBody.Text = "Push pedals fully to the LEFT,\nthen hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotActive(Dot1);
                    LeftGlow.Opacity = 0.50;
                    RightGlow.Opacity = 0.50;
                    SetGlow("#1564B5F6");
                    // Passing true makes the storyboard controllable, which StopAllAnims needs in
                    // order to stop it later.
                    _sbYawL?.Begin(this, true);
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL LEFT then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.YawRight:
                    InstructionTitle.Text = "STEP 2 — YAW RIGHT";
                    InstructionBody.Text = "Push pedals fully to the RIGHT,\nthen hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotDone(Dot1);
                    SetDotActive(Dot2);
                    LeftGlow.Opacity = 0.50;
                    RightGlow.Opacity = 0.50;
                    SetGlow("#1564B5F6");
                    _sbYawR?.Begin(this, true);
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL RIGHT then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.ToeLeft:
                    InstructionTitle.Text = "STEP 3 — LEFT TOE BRAKE";
                    InstructionBody.Text = "Press the LEFT toe brake FULLY DOWN,\nthen hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotDone(Dot2);
                    SetDotActive(Dot3);
                    ToeLeftArrow.Visibility = Visibility.Visible;
                    LeftGlow.Opacity = 0.45;
                    SetGlow("#1581C784");
                    _sbToeL?.Begin(this, true);
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Press LEFT toe brake fully then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.ToeRight:
                    InstructionTitle.Text = "STEP 4 — RIGHT TOE BRAKE";
                    InstructionBody.Text = "Press the RIGHT toe brake FULLY DOWN,\nthen hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotDone(Dot3);
                    SetDotActive(Dot4);
                    ToeRightArrow.Visibility = Visibility.Visible;
                    RightGlow.Opacity = 0.45;
                    SetGlow("#15FFB74D");
                    _sbToeR?.Begin(this, true);
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Press RIGHT toe brake fully then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.Done:
                    SetDotDone(Dot4);
                    SetDotDone(DotDone);
                    DotDone.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                    HandleDone();
                    break;
            }
        }

        /// <summary>
        /// Pass 1 of a first-time run only keeps its snapshots and leads into pass 2; every other
        /// completion saves the settings. Pass 2 averages its center and rest snapshots with pass
        /// 1, while the yaw and toe extremes come from pass 2 alone.
        /// </summary>
        private void HandleDone()
        {
            if (_isFirstTime && _currentPass == 1)
            {
                // Store pass 1 values, show success then start pass 2
                _p1CenterYaw = _centerYawRaw;
                _p1YawLeft = _yawLeftValue;
                _p1YawRight = _yawRightValue;
                _p1ToeLeft = _toeLeftValue;
                _p1ToeRight = _toeRightValue;
                _p1LeftRest = _leftRestRaw;
                _p1RightRest = _rightRestRaw;
                _pass1Complete = true;
                SuccessTitle.Text = "PASS 1 COMPLETE";
                SuccessBody.Text = "Great! Now repeat the same motions\nwith live data visible.";
                ShowSuccessOverlay(StartPass2);
            }
            else
            {
                // Average with pass1 if first time, then save
                if (_isFirstTime && _pass1Complete)
                {
                    // Integer division truncates, so centers of 2000 and 2011 average to 2005.
                    _centerYawRaw = (_centerYawRaw + _p1CenterYaw) / 2;
                    _leftRestRaw = (_leftRestRaw + _p1LeftRest) / 2;
                    _rightRestRaw = (_rightRestRaw + _p1RightRest) / 2;
                }
                // Saving changes the settings that the Update*Display methods read, so the live
                // bars use the new ranges from the next reading on.
                SaveValues();
                SuccessTitle.Text = "CALIBRATION COMPLETE";
                SuccessBody.Text = "Yaw, Left and Right axes registered.";
                ShowSuccessOverlay(ResetToIdle);
            }
        }

        /// <summary>
        /// Runs after the pass-1 success animation; it resets the step state and shows the live
        /// rows, but keeps _isFirstTime and _pass1Complete so that HandleDone averages with pass 1.
        /// </summary>
        private void StartPass2()
        {
            _currentPass = 2;
            _step = CalibStep.Idle;
            _waitingForMove = true;
            _stillCount = 0;
            _prevRaw = 0;
            LeftCheck.Visibility = Visibility.Collapsed;
            RightCheck.Visibility = Visibility.Collapsed;
            ResetDots();
            StopAllAnims();
            SetStatsVisibility(true); // Show live data on pass 2
            UpdatePassPills();
            ApplyStepUI();
        }

        /// <summary>
        /// Runs after a saved calibration; clearing _isFirstTime makes the next run in this window
        /// a single-pass recalibration.
        /// </summary>
        private void ResetToIdle()
        {
            _step = CalibStep.Idle;
            _currentPass = 1;
            _pass1Complete = false;
            _isFirstTime = false;
            SetStatsVisibility(true);
            if (PassIndicator != null)
                PassIndicator.Visibility = Visibility.Collapsed;
            ApplyStepUI();
        }

        /// <summary>
        /// Yaw min and max take the raw left and right extremes as they are, so YawMin is larger
        /// than YawMax when the left reading is the higher one; for each brake, min is the rest
        /// reading and max the fully pressed reading.
        /// </summary>
        private void SaveValues()
        {
            var s = Properties.Settings.Default;
            s.YawCenter = _centerYawRaw;
            s.YawLeftRaw = _yawLeftValue;
            s.YawRightRaw = _yawRightValue;
            s.YawMin = s.YawLeftRaw;
            s.YawMax = s.YawRightRaw;
            s.LeftMin = _leftRestRaw;
            s.LeftMax = _toeLeftValue;
            s.RightMin = _rightRestRaw;
            s.RightMax = _toeRightValue;
            s.RudderHasCalibrated = true;
            // Clearing the first-time flag makes the next Window_Loaded open straight into
            // recalibration.
            s.RudderIsFirstTimeCalib = false;
            s.Save();
        }

        /// <summary>
        /// Reuses the countdown area for a plain message by hiding its bar, ring and digit.
        /// </summary>
        private void ShowStatusOnly(string message)
        {
            CountdownContainer.Visibility = Visibility.Visible;
            CountdownText.Text = message;
            CountdownBar.Visibility = Visibility.Collapsed;
            CountdownRing.Visibility = Visibility.Collapsed;
            CountdownDigit.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The colour is amber until the final second, when it turns green.
        /// </summary>
        private void ShowCountdownUI(int seconds)
        {
            CountdownContainer.Visibility = Visibility.Visible;
            CountdownDigit.Text = seconds.ToString();
            CountdownText.Text = $"Recording in {seconds}…";
            CountdownBar.Value = seconds;
            CountdownBar.Visibility = Visibility.Visible;
            CountdownRing.Visibility = Visibility.Visible;
            CountdownDigit.Visibility = Visibility.Visible;
            var col = seconds <= 1
                ? Color.FromRgb(0x4C, 0xAF, 0x50)
                : Color.FromRgb(0xFF, 0xC1, 0x07);
            CountdownRing.BorderBrush = new SolidColorBrush(col);
            CountdownDigit.Foreground = new SolidColorBrush(col);
            CountdownBar.Foreground = new SolidColorBrush(col);
        }

        private void HideCountdownUI() => CountdownContainer.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Plays the pop and fade-out storyboards from resources, with the overlay excluded from
        /// hit testing. The handler detaches itself because the fade-out storyboard is a shared
        /// resource and would otherwise run afterAction again on later fades.
        /// </summary>
        private void ShowSuccessOverlay(Action afterAction)
        {
            SuccessOverlay.IsHitTestVisible = false;
            ((Storyboard)Resources["SuccessPop"]).Begin(this);
            var fadeOut = (Storyboard)Resources["SuccessFadeOut"];
            EventHandler handler = null;
            handler = (s, e) =>
            {
                fadeOut.Completed -= handler;
                SuccessOverlay.Opacity = 0;
                // The continuation runs only after the fade completes, so the next pass or the
                // Idle state appears once the overlay is gone.
                afterAction?.Invoke();
            };
            fadeOut.Completed += handler;
            fadeOut.Begin(this);
        }

        /// <summary>
        /// The button acts only from Idle; during sampling it is disabled, and Done handles its own
        /// continuation.
        /// </summary>
        private void WizardActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_step == CalibStep.Idle) AdvanceStep();
        }

        /// <summary>
        /// Cleanup runs first, so no timer tick or bridge callback reaches the window while it
        /// closes; when a previous overlay was given, it is shown and activated before this window
        /// closes.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Cleanup();
            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                Close();
            }
            else Close();
        }

        /// <summary>
        /// Passes this window to the next overlay and hides it rather than closing it, so OnClosed
        /// and its end message do not run here.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // hide this and open next panel.
            Cleanup();
            var next = new FuelTankSelectOverlay(this);
            next.Show();
            Hide();
        }

        /// <summary>
        /// Sets only the style: done selects the green gradient, otherwise the blue one.
        /// </summary>
        private void SetNextButtonEnabled(bool done)
        {
            NextBtn.IsEnabled = true;
            if (done)
            {
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(0x2E, 0x7D, 0x32), Color.FromRgb(0x1B, 0x5E, 0x20), 0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
            else
            {
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(0x15, 0x65, 0xC0), Color.FromRgb(0x0D, 0x47, 0xA1), 0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
            }
        }

        /// <summary>
        /// Besides stopping the storyboards, sets the pedal transforms and the instruction glow
        /// back to their rest values so no leftover pose remains.
        /// </summary>
        private void StopAllAnims()
        {
            _sbYawL?.Stop(this); _sbYawR?.Stop(this);
            _sbToeL?.Stop(this); _sbToeR?.Stop(this);
            _sbPulse?.Stop(this);
            LeftPedalScale.ScaleY = 1.0; LeftPedalScale.ScaleX = 1.0;
            RightPedalScale.ScaleY = 1.0; RightPedalScale.ScaleX = 1.0;
            LeftFaceTY.Y = 0;
            RightFaceTY.Y = 0;
            InstructionGlow.Opacity = 0;
        }

        private void SetBtnBlue()
        {
            WizardBtn.Background = new LinearGradientBrush(
                Color.FromRgb(0x15, 0x65, 0xC0), Color.FromRgb(0x0D, 0x47, 0xA1), 0);
            WizardBtn.IsEnabled = true;
        }

        private void SetGlow(string hex) =>
            GlowBrush.Color = (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// All five dots share one fill brush and one stroke brush; SetDotActive and SetDotDone
        /// give individual dots new brushes, so the shared ones are never changed.
        /// </summary>
        private void ResetDots()
        {
            var idle = new SolidColorBrush(Color.FromArgb(0x2B, 0xFF, 0xFF, 0xFF));
            var idleSt = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
            Dot1.Fill = Dot2.Fill = Dot3.Fill = Dot4.Fill = DotDone.Fill = idle;
            Dot1.Stroke = Dot2.Stroke = Dot3.Stroke = Dot4.Stroke = DotDone.Stroke = idleSt;
        }

        private static void SetDotActive(Ellipse dot) =>
            dot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));

        private static void SetDotDone(Ellipse dot)
        {
            dot.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            dot.Stroke = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
        }

        /// <summary>
        /// Splits a 0–100 value into two bars around a dead zone of 47–53, inside which both bars
        /// stay empty. Below the zone the low bar fills as the value falls toward 0, and above it
        /// the high bar fills as the value rises toward 100; for example, 23.5 sets the low bar to
        /// 50 and 76.5 sets the high bar to 50.
        /// </summary>
        private void DriveSymmetricBars(double game,
            System.Windows.Controls.ProgressBar barLow,
            System.Windows.Controls.ProgressBar barHigh)
        {
            const double DZ_LOW = 47.0, DZ_HIGH = 53.0;
            if (game <= DZ_LOW)
            {
                barHigh.Value = 0;
                barLow.Value = Clamp(Remap(game, 0, DZ_LOW, 100, 0));
            }
            else if (game >= DZ_HIGH)
            {
                barLow.Value = 0;
                barHigh.Value = Clamp(Remap(game, DZ_HIGH, 100, 0, 100));
            }
            else
            {
                barLow.Value = 0;
                barHigh.Value = 0;
            }
        }

        /// <summary>
        /// Values of 3 or less show as empty, so small resting readings draw no sliver.
        /// </summary>
        private void DriveUnipolarBar(double value, System.Windows.Controls.ProgressBar bar) =>
            bar.Value = value <= 3 ? 0 : Clamp(value);

        /// <summary>
        /// Lets the window be dragged from wherever the left button is pressed on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        private void CloseButton_Click(object sender, RoutedEventArgs e) { Cleanup(); Close(); }

        /// <summary>
        /// Tells the rudder to leave calibration mode; running Cleanup here also covers closes that
        /// do not come through the close button.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Cleanup();
            CommandBridge.RudderCalibrationSend("RudderCalibrationHasEnded");
            base.OnClosed(e);
        }

        /// <summary>
        /// Linear map of v from [i0, i1] to [o0, o1] without clamping; an i1 below i0 reverses the
        /// direction, as the yaw-left mapping uses.
        /// </summary>
        private static double Remap(double v, double i0, double i1, double o0, double o1) =>
            o0 + ((v - i0) * (o1 - o0)) / (i1 - i0);

        /// <summary>
        /// Limits a value to 0–100, the scale of every displayed value and bar.
        /// </summary>
        private static double Clamp(double v) => v < 0 ? 0 : v > 100 ? 100 : v;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
