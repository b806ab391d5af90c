/*
 * Runs a step-by-step yoke calibration wizard in a small draggable window. Raw roll and pitch
 * samples arrive through CommandBridge, are stored, remapped to a 0–100 scale, smoothed on a 16 ms
 * render timer, and shown as values, min/max and bars. A 100 ms poll timer watches the axis the
 * current step needs: it waits for movement, then for stillness, and a 3-second countdown then
 * records the latest raw sample and moves through center, roll left/right and pitch forward/back.
 * First-time mode runs that sequence twice and averages the two center readings before SaveValues
 * writes raw extremes, ranges and pitch percentages to application settings. Timers and bridge
 * subscriptions are released in Cleanup when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class YokeInFlightCalibrationOverlay : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Bound display values. Each setter raises PropertyChanged so bindings against DataContext
        /// (this window) refresh, and RenderTimer_Tick writes all six.
        /// </summary>
        public double RollCurrentValue { get => _rollCur; set { _rollCur = value; OnPropertyChanged(); } }
        public double RollMinValue { get => _rollMin; set { _rollMin = value; OnPropertyChanged(); } }
        public double RollMaxValue { get => _rollMax; set { _rollMax = value; OnPropertyChanged(); } }
        public double PitchCurrentValue { get => _pitchCur; set { _pitchCur = value; OnPropertyChanged(); } }
        public double PitchMinValue { get => _pitchMin; set { _pitchMin = value; OnPropertyChanged(); } }
        public double PitchMaxValue { get => _pitchMax; set { _pitchMax = value; OnPropertyChanged(); } }

        /// <summary>
        /// Raw samples captured by RecordAndAdvance for the current pass, in the units Remap treats
        /// as 0–4095. CurrentStepCenter reads the two centers as the reference point for movement.
        /// </summary>
        int _centerRollRaw, _centerPitchRaw,
            _rollLeftValue, _rollRightValue,
            _pitchForwardValue, _pitchBackValue;
        /// <summary>
        /// Copies of pass-1 results taken in HandleDone; the two centers are averaged with pass 2's
        /// before saving.
        /// </summary>
        int _p1RollLeft, _p1RollRight, _p1PitchFwd, _p1PitchBack, _p1CenterRoll, _p1CenterPitch;
        /// <summary>
        /// Most recent raw sample per axis, written on the UI thread by OnCalibValue; every capture
        /// and movement check reads these.
        /// </summary>
        int _lastRollRaw, _lastPitchRaw;

        /// <summary>
        /// Distance in raw units that the active axis must move from its recorded center before
        /// stillness is watched. For example, a center of 2048 needs a sample above 2198 or below
        /// 1898.
        /// </summary>
        const int MOVE_THRESHOLD = 150;
        /// <summary>
        /// Largest change between two consecutive 100 ms polls that still counts as holding still.
        /// </summary>
        const int STILL_SPREAD = 20;
        /// <summary>
        /// Consecutive still polls needed before the countdown starts; at 100 ms per poll that is
        /// about 3 seconds.
        /// </summary>
        const int STILL_TICKS = 30;
        /// <summary>
        /// Whole seconds counted down before the sample is recorded.
        /// </summary>
        const int COUNTDOWN_SECS = 3;

        /// <summary>
        /// Wizard order. AdvanceStep moves one value forward at a time, and reaching Done triggers
        /// HandleDone.
        /// </summary>
        enum CalibStep { Idle, Center, RollLeft, RollRight, PitchForward, PitchBack, Done }
        CalibStep _step = CalibStep.Idle;
        /// <summary>
        /// True for the guided two-pass flow, false for a single recalibrate pass.
        /// </summary>
        bool _isFirstTime = true;
        int _currentPass = 1;
        /// <summary>
        /// Set once pass 1's results are copied. In pass 2 it enables center averaging in
        /// HandleDone and the range trimming in SaveValues.
        /// </summary>
        bool _pass1Complete = false;

        /// <summary>
        /// Per-step phase flag: true until the axis has moved, then false while stillness is being
        /// counted.
        /// </summary>
        bool _waitingForMove = true;
        /// <summary>
        /// Previous poll sample, used for the consecutive-difference stillness check.
        /// </summary>
        int _prevRaw = 0;
        int _stillCount = 0;
        bool _countingDown = false;
        /// <summary>
        /// Last whole-second value shown by the countdown, so CountdownTimer_Tick only redraws when
        /// it changes.
        /// </summary>
        int _countdownSeconds = 3;
        /// <summary>
        /// Wall-clock start of the countdown. Remaining time is derived from it rather than from
        /// counting ticks, so late timer ticks don't stretch the countdown.
        /// </summary>
        DateTime _countdownStart;

        /// <summary>
        /// Running extremes of the smoothed values. The opposite sentinels make the first render
        /// tick set both min and max.
        /// </summary>
        double _rHi = double.MinValue, _rLo = double.MaxValue;
        double _pHi = double.MinValue, _pLo = double.MaxValue;
        double _rollCur, _rollMin, _rollMax;
        double _pitchCur, _pitchMin, _pitchMax;

        readonly DispatcherTimer _pollTimer;
        readonly DispatcherTimer _countdownTimer;
        readonly DispatcherTimer _renderTimer;

        /// <summary>
        /// Smoothed positions (0–100) shown on screen, and the latest targets they ease toward; 50
        /// is center.
        /// </summary>
        private double _smoothRoll = 50.0;
        private double _smoothPitch = 50.0;
        private double _pendingRollCalib = 50.0;
        private double _pendingPitchCalib = 50.0;
        /// <summary>
        /// Half-width of the neutral band around 50 in which both bars of an axis read zero.
        /// </summary>
        private const double UI_DZ = 3.0;
        private const double CLAMP = 5.0;
        /// <summary>
        /// Fraction of the remaining gap to the target that is closed on each 16 ms render tick.
        /// </summary>
        private const double EMA_ALPHA = 0.18;

        /// <summary>
        /// Storyboards fetched from window resources in Window_Loaded. They are null until then,
        /// hence the null-conditional calls.
        /// </summary>
        Storyboard? _sbRollL, _sbRollR, _sbPitchFwd, _sbPitchBack, _sbPulse;

        private bool _nextNavigated = false;
        /// <summary>
        /// Set by BackButton_Click so that a second click or bridge Back command does not open
        /// another window.
        /// </summary>
        private bool _backNavigated = false;

        public YokeInFlightCalibrationOverlay()
        {
            InitializeComponent();
            // Binds the XAML against this window's own properties.
            DataContext = this;

            // These subscriptions are removed again in Cleanup.
            CommandBridge.YokeCalibrationValue += OnCalibValue;
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;

            PositionOverlay();

            // The poll and countdown timers are started only by ApplyStepUI and StartCountdown.
            // The render timer below runs for the window's whole life.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _pollTimer.Tick += PollTimer_Tick;

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _countdownTimer.Tick += CountdownTimer_Tick;

            // About 60 ticks per second for smoothing and bars.
            _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _renderTimer.Tick += RenderTimer_Tick;
            _renderTimer.Start();
        }

        /// <summary>
        /// Places the window 20 units inside the bottom-right corner of the working area of the
        /// first non-primary screen, or of the primary screen when no other screen is listed. It
        /// relies on Width and Height already having values.
        /// </summary>
        void PositionOverlay()
        {
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }
            var wa = screen!.WorkingArea;
            Left = wa.Right - Width - 20;
            Top = wa.Bottom - Height - 20;
        }

        /// <summary>
        /// Starts the fade-in, caches the step storyboards and picks the entry screen from saved
        /// settings. A never-calibrated setup, or a first-time run that was chosen but not
        /// finished, shows the intro question; otherwise the wizard opens directly in recalibrate
        /// mode.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["FadeIn"]).Begin(this);

            _sbRollL = (Storyboard)Resources["AnimRollLeft"];
            _sbRollR = (Storyboard)Resources["AnimRollRight"];
            _sbPitchFwd = (Storyboard)Resources["AnimPitchForward"];
            _sbPitchBack = (Storyboard)Resources["AnimPitchBack"];
            _sbPulse = (Storyboard)Resources["PulseGlow"];

            var s = Properties.Settings.Default;
            if (!s.HasCalibrated)
            {
                _isFirstTime = true;
                ShowIntroPanel();
            }
            else if (s.IsFirstTimeCalib)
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
        /// Shows the choice between the guided two-pass flow and a plain recalibrate; the wording
        /// depends on whether a calibration was ever saved.
        /// </summary>
        void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;

            bool hasCalibratedBefore = Properties.Settings.Default.HasCalibrated;
            if (!hasCalibratedBefore)
            {
                IntroQuestionText.Text = "Is this your first time calibrating your yoke?";
                IntroSubText.Text = "First-time calibration runs a guided 2-pass setup to ensure accurate axis ranges.";
            }
            else
            {
                IntroQuestionText.Text = "Would you like to run a first-time 2-pass calibration,\nor a standard recalibrate?";
                IntroSubText.Text = "2-pass runs blind first, then shows live data to verify accuracy.";
            }
        }

        /// <summary>
        /// The choice is saved immediately, so reopening the window before finishing returns to the
        /// intro through the IsFirstTimeCalib branch of Window_Loaded.
        /// </summary>
        void IntroYes_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.IsFirstTimeCalib = true;
            Properties.Settings.Default.Save();
            _isFirstTime = true;
            _currentPass = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        /// <summary>
        /// Single-pass recalibrate. A bridge Skip also triggers this while the intro is visible.
        /// </summary>
        void IntroNo_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.IsFirstTimeCalib = false;
            Properties.Settings.Default.Save();
            _isFirstTime = false;
            _currentPass = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        /// <summary>
        /// Switches to the wizard in the Idle step. Live stats are hidden during first-time pass 1
        /// and shown otherwise. Min/max trackers and smoothed values are reset so the new session
        /// starts from center.
        /// </summary>
        void EnterMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            WizardBtn.Content = _isFirstTime ? "▶   CALIBRATE" : "▶   RECALIBRATE";
            bool showStats = !_isFirstTime || _currentPass == 2;
            SetStatsVisibility(showStats);
            PassIndicator.Visibility = _isFirstTime ? Visibility.Visible : Visibility.Collapsed;
            if (_isFirstTime) UpdatePassPills();
            _step = CalibStep.Idle;
            _rHi = double.MinValue; _rLo = double.MaxValue;
            _pHi = double.MinValue; _pLo = double.MaxValue;
            _smoothRoll = 50.0;
            _pendingRollCalib = 50.0;
            _smoothPitch = 50.0;
            _pendingPitchCalib = 50.0;
            ApplyStepUI();
        }

        void SetStatsVisibility(bool visible)
        {
            Visibility v = visible ? Visibility.Visible : Visibility.Collapsed;
            StatsHeaderRow.Visibility = v;
            RollRow.Visibility = v;
            PitchRow.Visibility = v;
            StatsDivider.Visibility = v;
        }

        /// <summary>
        /// Colors the two pass pills: pass 1 highlights the first pill and dims the second label,
        /// and pass 2 recolors the first pill and brings the second pill and label to full
        /// strength.
        /// </summary>
        void UpdatePassPills()
        {
            if (_currentPass == 1)
            {
                Pass1Bg.Color = (Color)ColorConverter.ConvertFromString("#441565C0");
                Pass2Bg.Color = (Color)ColorConverter.ConvertFromString("#22FFFFFF");
                Pass2Label.Foreground = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255));
            }
            else
            {
                Pass1Bg.Color = (Color)ColorConverter.ConvertFromString("#444CAF50");
                Pass2Bg.Color = (Color)ColorConverter.ConvertFromString("#441565C0");
                Pass2Label.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
        }

        /// <summary>
        /// Abandons any running step and returns to the intro question at pass 1; saved settings
        /// are left unchanged.
        /// </summary>
        void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StopAllAnims(resetTransforms: true);
            HideCountdownUI();
            _step = CalibStep.Idle;
            _currentPass = 1;
            _pass1Complete = false;
            ShowIntroPanel();
        }

        /// <summary>
        /// Work is queued onto the application dispatcher so that fields and controls are only
        /// touched on the UI thread. Only "rollValue" and "pitchValue" are handled; other control
        /// names are ignored.
        /// </summary>
        void OnCalibValue(string control, int raw)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Raw 0 gives mapped 100 and game 0, and raw 4095 gives mapped 0 and game 100; the
                // int cast truncates mapped.
                int mapped = (int)Remap(raw, 0, 4095, 100.0, 0.0);
                double game = Remap(raw, 0, 4095, 0.0, 100.0);
                switch (control)
                {
                    case "rollValue": _lastRollRaw = raw; UpdateRollDisplay(mapped, game); break;
                    case "pitchValue": _lastPitchRaw = raw; UpdatePitchDisplay(mapped, game); break;
                }
            });
        }

        /// <summary>
        /// Computes the roll target for the smoother from _lastRollRaw, which OnCalibValue sets
        /// just before calling. With a saved range, the mapping is piecewise so that the saved
        /// center lands at 50. For example, Smallest 500, Center 2000 and Largest 3500 map raw 1250
        /// to 25 and 2750 to 75, clamped to 0–100.
        /// </summary>
        void UpdateRollDisplay(int mapped, double game)
        {
            var s = Properties.Settings.Default;
            // The saved range is used only when Largest exceeds Smallest; otherwise the linear
            // game value is used.
            bool hasLR = s.LargestRoll > s.SmallestRoll;

            double calib;
            if (hasLR)
            {
                int cr = s.CenterRoll;
                double raw = _lastRollRaw;
                calib = raw <= cr
                    ? Clamp(Remap(raw, s.SmallestRoll, cr, 0.0, 50.0))
                    : Clamp(Remap(raw, cr, s.LargestRoll, 50.0, 100.0));
            }
            else
            {
                calib = Clamp(game);
            }

            _pendingRollCalib = calib;
        }

        /// <summary>
        /// Same piecewise mapping as UpdateRollDisplay, using the saved pitch range and center and
        /// _lastPitchRaw.
        /// </summary>
        void UpdatePitchDisplay(int mapped, double game)
        {
            var s = Properties.Settings.Default;
            bool hasLR = s.LargestPitch > s.SmallestPitch;

            double calib;
            if (hasLR)
            {
                int cr = s.CenterPitch;
                double raw = _lastPitchRaw;
                calib = raw <= cr
                    ? Clamp(Remap(raw, s.SmallestPitch, cr, 0.0, 50.0))
                    : Clamp(Remap(raw, cr, s.LargestPitch, 50.0, 100.0));
            }
            else
            {
                calib = Clamp(game);
            }

            _pendingPitchCalib = calib;
        }

        /// <summary>
        /// Eases each smoothed value toward its latest target, publishes the rounded values, tracks
        /// session min/max and drives the bars. With alpha 0.18 and a jump from 50 to 100,
        /// successive ticks give 59, then about 66.4, and reach within 1 of the target after about
        /// 20 ticks (roughly 320 ms).
        /// </summary>
        void RenderTimer_Tick(object? sender, EventArgs e)
        {
            _smoothRoll += EMA_ALPHA * (_pendingRollCalib - _smoothRoll);
            _smoothPitch += EMA_ALPHA * (_pendingPitchCalib - _smoothPitch);

            double displayRoll = Math.Round(_smoothRoll);
            double displayPitch = Math.Round(_smoothPitch);

            RollCurrentValue = displayRoll;
            PitchCurrentValue = displayPitch;

            // Min/max follow the unrounded smoothed value but publish it rounded; they only reset
            // in EnterMainPanel.
            if (_smoothRoll < _rLo) { _rLo = _smoothRoll; RollMinValue = Math.Round(_rLo); }
            if (_smoothRoll > _rHi) { _rHi = _smoothRoll; RollMaxValue = Math.Round(_rHi); }
            if (_smoothPitch < _pLo) { _pLo = _smoothPitch; PitchMinValue = Math.Round(_pLo); }
            if (_smoothPitch > _pHi) { _pHi = _smoothPitch; PitchMaxValue = Math.Round(_pHi); }

            DriveSymmetricBars(_smoothRoll, RollLeftBar, RollRightBar);
            DriveSymmetricBars(_smoothPitch, PitchForwardBar, PitchBackBar);
        }

        /// <summary>
        /// Runs hold detection for the active step every 100 ms. Center has its own branch, which
        /// waits for any change over STILL_SPREAD between polls before counting. Other steps first
        /// wait until the axis is more than MOVE_THRESHOLD from the recorded center. In both,
        /// STILL_TICKS still polls in a row start the countdown, and any movement during it cancels
        /// and resets the count.
        /// </summary>
        void PollTimer_Tick(object? sender, EventArgs e)
        {
            // Roll steps read the roll axis; Center and both pitch steps read pitch.
            int currentRaw = CurrentStepRaw();

            if (_step == CalibStep.Center)
            {
                bool isMoving = Math.Abs(currentRaw - _prevRaw) > STILL_SPREAD;
                _prevRaw = currentRaw;

                if (!_waitingForMove)
                {
                    if (isMoving)
                    {
                        // Movement cancels a running countdown so that the recorded sample comes
                        // from a settled position.
                        if (_countingDown)
                        {
                            _countdownTimer.Stop();
                            _countingDown = false;
                            _countdownSeconds = 3;
                            HideCountdownUI();
                        }
                        _stillCount = 0;
                        ShowStatusOnly("Return to center and hold still…");
                    }
                    else
                    {
                        // While the countdown runs, further still ticks change nothing;
                        // CountdownTimer_Tick finishes the step.
                        if (_countingDown) return;
                        if (++_stillCount >= STILL_TICKS) StartCountdown();
                    }
                    return;
                }

                // In Center, any change larger than STILL_SPREAD since the previous poll ends the
                // wait-for-movement phase.
                if (isMoving) { _waitingForMove = false; _stillCount = 0; ShowStatusOnly("Return to center and hold still…"); }
            }
            else if (_waitingForMove)
            {
                // Movement is measured against the center captured in this pass's Center step.
                // _prevRaw is seeded with the moved position so the first stillness check compares
                // against it.
                int center = CurrentStepCenter();
                if (Math.Abs(currentRaw - center) > MOVE_THRESHOLD)
                {
                    _waitingForMove = false;
                    _prevRaw = currentRaw;
                    _stillCount = 0;
                    ShowStatusOnly("Hold still…");
                }
            }
            else
            {
                bool isMoving = Math.Abs(currentRaw - _prevRaw) > STILL_SPREAD;
                _prevRaw = currentRaw;

                if (isMoving)
                {
                    if (_countingDown)
                    {
                        _countdownTimer.Stop();
                        _countingDown = false;
                        _countdownSeconds = 3;
                        HideCountdownUI();
                        // StartCountdown stopped the guide animation and posed the yoke image, so
                        // cancelling restarts the step's animation. Pitch steps clear the rotation
                        // first.
                        switch (_step)
                        {
                            case CalibStep.RollLeft: _sbRollL?.Begin(this, true); break;
                            case CalibStep.RollRight: _sbRollR?.Begin(this, true); break;
                            case CalibStep.PitchForward: YokeWheelRotate.Angle = 0; _sbPitchFwd?.Begin(this, true); break;
                            case CalibStep.PitchBack: YokeWheelRotate.Angle = 0; _sbPitchBack?.Begin(this, true); break;
                        }
                    }
                    _stillCount = 0;
                    ShowStatusOnly("Hold still…");
                }
                else
                {
                    if (_countingDown) return;
                    if (++_stillCount >= STILL_TICKS) StartCountdown();
                }
            }
        }

        /// <summary>
        /// Roll for the two roll steps and pitch for everything else, including Center.
        /// </summary>
        int CurrentStepRaw() =>
            (_step == CalibStep.RollLeft || _step == CalibStep.RollRight) ? _lastRollRaw : _lastPitchRaw;

        /// <summary>
        /// Center reference for the same axis that CurrentStepRaw reads.
        /// </summary>
        int CurrentStepCenter() =>
            (_step == CalibStep.RollLeft || _step == CalibStep.RollRight) ? _centerRollRaw : _centerPitchRaw;

        /// <summary>
        /// Enters the countdown phase. It stops the guide animation and poses the yoke image at the
        /// target (rotated −90 or 90 for roll, scaled to 0.65 or 1.45 for pitch forward or back),
        /// then shows 3 and starts the 100 ms countdown timer.
        /// </summary>
        void StartCountdown()
        {
            _countingDown = true;
            _countdownSeconds = COUNTDOWN_SECS;
            _countdownStart = DateTime.Now;
            switch (_step)
            {
                case CalibStep.RollLeft: _sbRollL?.Stop(this); YokeWheelRotate.Angle = -90; break;
                case CalibStep.RollRight: _sbRollR?.Stop(this); YokeWheelRotate.Angle = 90; break;
                case CalibStep.PitchForward: _sbPitchFwd?.Stop(this); YokeWheelRotate.Angle = 0; YokeImageScale.ScaleX = 0.65; YokeImageScale.ScaleY = 0.65; break;
                case CalibStep.PitchBack: _sbPitchBack?.Stop(this); YokeWheelRotate.Angle = 0; YokeImageScale.ScaleX = 1.45; YokeImageScale.ScaleY = 1.45; break;
            }
            ShowCountdownUI(COUNTDOWN_SECS);
            _countdownTimer.Start();
        }

        /// <summary>
        /// Derives the remaining whole seconds from wall-clock time and acts only when that value
        /// changes. For example, 1.3 s elapsed gives 3 − 1 = 2; at 3.0 s or later it is 0, which
        /// stops the timer and records the sample.
        /// </summary>
        void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            double elapsed = (DateTime.Now - _countdownStart).TotalSeconds;
            int remaining = Math.Max(0, COUNTDOWN_SECS - (int)Math.Floor(elapsed));

            if (remaining == _countdownSeconds) return;
            _countdownSeconds = remaining;

            if (remaining > 0)
            {
                ShowCountdownUI(remaining);
            }
            else
            {
                _countdownTimer.Stop();
                _countingDown = false;
                RecordAndAdvance();
            }
        }

        /// <summary>
        /// Captures the latest raw sample of the step's axis (both axes at Center) and shows the
        /// roll or pitch check after the first direction of each. It resets the pose after pitch
        /// steps, then advances. A bridge Skip also calls this directly, recording whatever the
        /// axis reads at that moment.
        /// </summary>
        void RecordAndAdvance()
        {
            switch (_step)
            {
                case CalibStep.Center:
                    _centerRollRaw = _lastRollRaw; _centerPitchRaw = _lastPitchRaw; break;
                case CalibStep.RollLeft:
                    _rollLeftValue = _lastRollRaw; RollCheck.Visibility = Visibility.Visible; break;
                case CalibStep.RollRight:
                    _rollRightValue = _lastRollRaw; break;
                case CalibStep.PitchForward:
                    _pitchForwardValue = _lastPitchRaw;
                    YokeImageScale.ScaleX = 1.0; YokeImageScale.ScaleY = 1.0; YokeWheelRotate.Angle = 0;
                    PitchCheck.Visibility = Visibility.Visible;
                    break;
                case CalibStep.PitchBack:
                    _pitchBackValue = _lastPitchRaw;
                    YokeImageScale.ScaleX = 1.0; YokeImageScale.ScaleY = 1.0; YokeWheelRotate.Angle = 0;
                    break;
            }
            AdvanceStep();
        }

        /// <summary>
        /// Stops timers and animations and resets all hold-detection state so nothing from the
        /// previous step carries into the next. It then moves one step forward, and ApplyStepUI
        /// restarts the poll timer where needed. Done, and any other value, stays at Done.
        /// </summary>
        void AdvanceStep()
        {
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StopAllAnims(resetTransforms: false);
            HideCountdownUI();
            _countingDown = false;
            _waitingForMove = true;
            _stillCount = 0;
            _prevRaw = 0;
            _step = _step switch
            {
                CalibStep.Idle => CalibStep.Center,
                CalibStep.Center => CalibStep.RollLeft,
                CalibStep.RollLeft => CalibStep.RollRight,
                CalibStep.RollRight => CalibStep.PitchForward,
                CalibStep.PitchForward => CalibStep.PitchBack,
                CalibStep.PitchBack => CalibStep.Done,
                _ => CalibStep.Done,
            };
            // StopAllAnims above keeps transforms, so without this the roll pose set in
            // StartCountdown would remain when the pitch steps begin.
            if (_step == CalibStep.PitchForward || _step == CalibStep.PitchBack)
            {
                YokeWheelRotate.Angle = 0;
                YokeImageScale.ScaleX = 1.0; YokeImageScale.ScaleY = 1.0;
            }
            ApplyStepUI();
        }

        /// <summary>
        /// Redraws the wizard for the current step. It hides all arrows and styles the Next button,
        /// then sets instruction text, progress dots, glow, animations and status, and starts the
        /// poll timer for every active step. Idle also clears checks, animations and the countdown;
        /// Done hands off to HandleDone.
        /// </summary>
        void ApplyStepUI()
        {
            PitchForwardArrow.Visibility = Visibility.Collapsed;
            PitchBackArrow.Visibility = Visibility.Collapsed;
            RollLeftArrow.Visibility = Visibility.Collapsed;
            RollRightArrow.Visibility = Visibility.Collapsed;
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
                    RollCheck.Visibility = Visibility.Collapsed;
                    PitchCheck.Visibility = Visibility.Collapsed;
                    StopAllAnims(resetTransforms: true);
                    HideCountdownUI();
                    break;

                // Center records both axes but detects movement and stillness on pitch only, as
                // CurrentStepRaw shows.
                case CalibStep.Center:
                    InstructionTitle.Text = "WARM UP — MOVE YOKE";
                    InstructionBody.Text = "Move the yoke in any direction,\nthen return to center and hold still.";
                    WizardBtn.Content = "Waiting for movement…";
                    WizardBtn.IsEnabled = false;
                    SetGlow("#1564B5F6");
                    ShowStatusOnly("Move yoke freely, then return to center…");
                    _pollTimer.Start();
                    break;

                case CalibStep.RollLeft:
                    InstructionTitle.Text = "STEP 1 — ROLL LEFT";
                    InstructionBody.Text = "Push yoke FULL LEFT, then hold still.";
                    WizardBtn.Content = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotActive(Dot1);
                    RollLeftArrow.Visibility = Visibility.Visible;
                    SetGlow("#1564B5F6");
                    _sbRollL?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL LEFT then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.RollRight:
                    InstructionTitle.Text = "STEP 2 — ROLL RIGHT";
                    InstructionBody.Text = "Push yoke FULL RIGHT, then hold still.";
                    WizardBtn.Content = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotDone(Dot1); SetDotActive(Dot2);
                    RollRightArrow.Visibility = Visibility.Visible;
                    SetGlow("#1564B5F6");
                    _sbRollR?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL RIGHT then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.PitchForward:
                    InstructionTitle.Text = "STEP 3 — PITCH FORWARD";
                    InstructionBody.Text = "Push yoke FULL FORWARD, then hold still.";
                    WizardBtn.Content = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotDone(Dot2); SetDotActive(Dot3);
                    RollCheck.Visibility = Visibility.Visible;
                    SetGlow("#15FFB74D");
                    _sbPitchFwd?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL FORWARD then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.PitchBack:
                    InstructionTitle.Text = "STEP 4 — PITCH BACK";
                    InstructionBody.Text = "Pull yoke FULL BACK, then hold still.";
                    WizardBtn.Content = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotDone(Dot3); SetDotActive(Dot4);
                    SetGlow("#15FFB74D");
                    _sbPitchBack?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Pull FULL BACK then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.Done:
                    SetDotDone(Dot4); SetDotDone(DotDone);
                    DotDone.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                    HandleDone();
                    break;
            }
        }

        /// <summary>
        /// After first-time pass 1, copies the results and plays the success overlay, then starts
        /// pass 2 without saving anything. Otherwise it saves; in a completed two-pass run the
        /// saved extremes are pass 2's, and only the centers combine both passes.
        /// </summary>
        void HandleDone()
        {
            if (_isFirstTime && _currentPass == 1)
            {
                _p1RollLeft = _rollLeftValue;
                _p1RollRight = _rollRightValue;
                _p1PitchFwd = _pitchForwardValue;
                _p1PitchBack = _pitchBackValue;
                _p1CenterRoll = _centerRollRaw;
                _p1CenterPitch = _centerPitchRaw;
                _pass1Complete = true;

                SuccessTitle.Text = "PASS 1 COMPLETE";
                SuccessBody.Text = "Great! Now repeat the same motions\nwith live data visible.";
                ShowSuccessOverlay(afterAction: () => StartPass2());
            }
            else
            {
                if (_isFirstTime && _pass1Complete)
                {
                    // Integer average of the two passes, e.g. 2040 and 2055 give 2047.
                    _centerRollRaw = (_centerRollRaw + _p1CenterRoll) / 2;
                    _centerPitchRaw = (_centerPitchRaw + _p1CenterPitch) / 2;
                }

                SaveValues();
                // With HasCalibrated set and IsFirstTimeCalib cleared, Window_Loaded opens
                // straight into recalibrate mode next time.
                Properties.Settings.Default.HasCalibrated = true;
                Properties.Settings.Default.IsFirstTimeCalib = false;
                Properties.Settings.Default.Save();

                SuccessTitle.Text = "CALIBRATION COMPLETE";
                SuccessBody.Text = "Roll and Pitch axes registered.";
                ShowSuccessOverlay(afterAction: () => ResetToIdle());
            }
        }

        /// <summary>
        /// Returns to Idle for pass 2 with stats visible; the pass-1 values stay in the _p1 fields.
        /// </summary>
        void StartPass2()
        {
            _currentPass = 2;
            _step = CalibStep.Idle;
            _waitingForMove = true;
            _stillCount = 0;
            _prevRaw = 0;
            RollCheck.Visibility = Visibility.Collapsed;
            PitchCheck.Visibility = Visibility.Collapsed;
            ResetDots();
            StopAllAnims(resetTransforms: true);
            SetStatsVisibility(true);
            UpdatePassPills();
            ApplyStepUI();
        }

        /// <summary>
        /// After a saved calibration the window drops to recalibrate mode, so pressing the button
        /// again runs a single pass.
        /// </summary>
        void ResetToIdle()
        {
            _step = CalibStep.Idle;
            _currentPass = 1;
            _pass1Complete = false;
            _isFirstTime = false;
            SetStatsVisibility(true);
            if (PassIndicator != null) PassIndicator.Visibility = Visibility.Collapsed;
            ApplyStepUI();
        }

        /// <summary>
        /// Reuses the countdown area as a plain status line by hiding the bar, ring and digit.
        /// </summary>
        void ShowStatusOnly(string message)
        {
            CountdownContainer.Visibility = Visibility.Visible;
            CountdownText.Text = message;
            CountdownBar.Visibility = Visibility.Collapsed;
            CountdownRing.Visibility = Visibility.Collapsed;
            CountdownDigit.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the numeric countdown. The bar value equals the seconds left, and the ring, digit
        /// and bar switch color at the final second.
        /// </summary>
        void ShowCountdownUI(int seconds)
        {
            CountdownContainer.Visibility = Visibility.Visible;
            CountdownDigit.Text = seconds.ToString();
            CountdownText.Text = $"Recording in {seconds}…";
            CountdownBar.Value = seconds;
            CountdownBar.Visibility = Visibility.Visible;
            CountdownRing.Visibility = Visibility.Visible;
            CountdownDigit.Visibility = Visibility.Visible;
            var color = seconds <= 1 ? Color.FromRgb(76, 175, 80) : Color.FromRgb(255, 193, 7);
            CountdownRing.BorderBrush = new SolidColorBrush(color);
            CountdownDigit.Foreground = new SolidColorBrush(color);
            CountdownBar.Foreground = new SolidColorBrush(color);
        }

        void HideCountdownUI() => CountdownContainer.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Stopping each storyboard with this window as container drops its animated values. The
        /// pose set directly in StartCountdown is cleared only when resetTransforms is true, while
        /// arrow and glow opacities are zeroed either way.
        /// </summary>
        void StopAllAnims(bool resetTransforms)
        {
            _sbRollL?.Stop(this);
            _sbRollR?.Stop(this);
            _sbPitchFwd?.Stop(this);
            _sbPitchBack?.Stop(this);
            _sbPulse?.Stop(this);
            if (resetTransforms)
            { YokeWheelRotate.Angle = 0; YokeImageScale.ScaleX = 1.0; YokeImageScale.ScaleY = 1.0; }
            PitchForwardArrowOpacity.Opacity = 0;
            PitchBackArrowOpacity.Opacity = 0;
            InstructionGlow.Opacity = 0;
        }

        /// <summary>
        /// Writes raw extremes and centers, then the smallest and largest per axis regardless of
        /// which direction read higher. After a completed two-pass run each range is pulled in by
        /// 1% of its span at both ends (span 3000 gives 30; any span under 200 gives 1). A sample
        /// at a recorded extreme then falls just outside the range and clamps to 0 or 100 in the
        /// display mapping.
        /// </summary>
        void SaveValues()
        {
            var s = Properties.Settings.Default;
            s.RollLeftRaw = _rollLeftValue; s.RollRightRaw = _rollRightValue; s.CenterRoll = _centerRollRaw;
            s.PitchForwardRaw = _pitchForwardValue; s.PitchBackRaw = _pitchBackValue; s.CenterPitch = _centerPitchRaw;
            s.SmallestRoll = Math.Min(_rollLeftValue, _rollRightValue);
            s.LargestRoll = Math.Max(_rollLeftValue, _rollRightValue);
            s.SmallestPitch = Math.Min(_pitchForwardValue, _pitchBackValue);
            s.LargestPitch = Math.Max(_pitchForwardValue, _pitchBackValue);

            if (_isFirstTime && _pass1Complete)
            {
                int rollSpan = s.LargestRoll - s.SmallestRoll;
                int pitchSpan = s.LargestPitch - s.SmallestPitch;
                int rollDZ = Math.Max(1, rollSpan / 100);
                int pitchDZ = Math.Max(1, pitchSpan / 100);
                s.SmallestRoll += rollDZ;
                s.LargestRoll -= rollDZ;
                s.SmallestPitch += pitchDZ;
                s.LargestPitch -= pitchDZ;
            }

            // Pitch extremes and center are also stored as 0–100 percentages. Their order depends
            // on SwapInputPitch, so Min and Max sort them.
            double px1 = RawToXValue2(_pitchForwardValue);
            double px0 = RawToXValue2(_pitchBackValue);
            s.PitchMin = (int)Math.Round(Math.Min(px1, px0));
            s.PitchMax = (int)Math.Round(Math.Max(px1, px0));
            s.PitchCenter = (int)Math.Round(RawToXValue2(_centerPitchRaw));

            s.Save();
        }

        /// <summary>
        /// Plays the pop and fade-out storyboards and runs afterAction once fade-out completes. The
        /// handler removes itself first because the same storyboard resource is reused, and a
        /// leftover handler would run an earlier action again. The overlay is kept out of hit
        /// testing.
        /// </summary>
        void ShowSuccessOverlay(Action afterAction)
        {
            SuccessOverlay.IsHitTestVisible = false;
            ((Storyboard)Resources["SuccessPop"]).Begin(this);
            var fadeOut = (Storyboard)Resources["SuccessFadeOut"];
            EventHandler? handler = null;
            handler = (s, e) =>
            {
                fadeOut.Completed -= handler;
                SuccessOverlay.Opacity = 0;
                afterAction?.Invoke();
            };
            fadeOut.Completed += handler;
            fadeOut.Begin(this);
        }

        /// <summary>
        /// Only starts a run from Idle; during active steps, progress comes from the poll and
        /// countdown timers.
        /// </summary>
        void WizardActionButton_Click(object sender, RoutedEventArgs e)
        { if (_step == CalibStep.Idle) AdvanceStep(); }

        /// <summary>
        /// Opens the RudderInFlightCalibrationOverlay and closes this window; repeat calls do
        /// nothing.
        /// </summary>
        void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (_backNavigated) return;
            _backNavigated = true;
            var back = new RudderInFlightCalibrationOverlay();
            back.Show();
            Close();
        }

        /// <summary>
        /// Opens the RudderInFlightCalibrationOverlay and closes this window, which runs Cleanup
        /// through OnClosed.
        /// </summary>
        void NextButton_Click(object sender, RoutedEventArgs e)
        {
            var next = new RudderInFlightCalibrationOverlay();
            next.Show();
            Close();
        }

        /// <summary>
        /// Bridge Skip command, run synchronously on this window's dispatcher. It answers the intro
        /// with a plain recalibrate, leaves after Done, starts a run from Idle, and otherwise
        /// records the current sample immediately without waiting for the hold and countdown.
        /// </summary>
        void SkipPanelBox(string command)
        {
            if (command != "Skip") return;

            Dispatcher.Invoke(() =>
            {
                if (IntroPanel.Visibility == Visibility.Visible)
                    IntroNo_Click(null, null);
                else if (_step == CalibStep.Done)
                    NextButton_Click(null, null);
                else if (_step == CalibStep.Idle)
                    AdvanceStep();
                else
                    RecordAndAdvance();
            });
        }

        /// <summary>
        /// Bridge Back command, handled like the Back button on the UI thread.
        /// </summary>
        void BackPanelBox(string command)
        {
            if (command != "Back") return;
            Dispatcher.Invoke(() => BackButton_Click(null, null));
        }

        /// <summary>
        /// Next stays clickable in every step; the flag only switches between the completed and
        /// normal styling.
        /// </summary>
        void SetNextButtonEnabled(bool done)
        {
            NextBtn.IsEnabled = true;
            if (done)
            {
                NextBtn.Background = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32), System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20), 0);
                NextBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            }
            else
            {
                NextBtn.Background = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0), System.Windows.Media.Color.FromRgb(0x0D, 0x47, 0xA1), 0);
                NextBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(179, 255, 255, 255));
            }
        }

        void SetBtnBlue()
        {
            WizardBtn.Background = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0), System.Windows.Media.Color.FromRgb(0x0D, 0x47, 0xA1), 0);
            WizardBtn.IsEnabled = true;
        }

        /// <summary>
        /// Parses a hex color string into the instruction glow brush.
        /// </summary>
        void SetGlow(string hex) => GlowBrush.Color = (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Returns all five progress dots to the neutral fill and outline.
        /// </summary>
        void ResetDots()
        {
            var grey = new SolidColorBrush(Color.FromArgb(0x2B, 0xFF, 0xFF, 0xFF));
            var stroke = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
            Dot1.Fill = Dot2.Fill = Dot3.Fill = Dot4.Fill = DotDone.Fill = grey;
            Dot1.Stroke = Dot2.Stroke = Dot3.Stroke = Dot4.Stroke = DotDone.Stroke = stroke;
        }

        static void SetDotActive(Ellipse dot) => dot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
        /// <summary>
        /// Done dots get the same color for fill and outline; active dots change fill only.
        /// </summary>
        static void SetDotDone(Ellipse dot)
        {
            dot.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            dot.Stroke = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
        }

        /// <summary>
        /// Splits one 0–100 value into two bars around the 47–53 neutral band. Below 47 fills
        /// barLow, reaching 100 at 0; above 53 fills barHigh, reaching 100 at 100. For example,
        /// 23.5 gives barLow 50, 76.5 gives barHigh 50, and 50 leaves both empty.
        /// </summary>
        void DriveSymmetricBars(double game, ProgressBar barLow, ProgressBar barHigh)
        {
            double lo = 50.0 - UI_DZ, hi = 50.0 + UI_DZ;
            if (game <= lo) { barHigh.Value = 0; barLow.Value = Clamp(Remap(game, 0, lo, 100.0, 0.0)); }
            else if (game >= hi) { barLow.Value = 0; barHigh.Value = Clamp(Remap(game, hi, 100.0, 0.0, 100.0)); }
            else { barLow.Value = 0; barHigh.Value = 0; }
        }

        /// <summary>
        /// Linear map of v from [i0, i1] to [o0, o1] without clamping; i1 must differ from i0.
        /// </summary>
        static double Remap(double v, double i0, double i1, double o0, double o1) => o0 + (v - i0) * (o1 - o0) / (i1 - i0);
        /// <summary>
        /// Limits a value to 0–100.
        /// </summary>
        static double Clamp(double v) => v < 0 ? 0 : v > 100 ? 100 : v;
        /// <summary>
        /// Converts a raw pitch sample to a percentage of 4096, inverted when SwapInputPitch is 0.
        /// Raw 1024 gives 75 in that case and 25 otherwise.
        /// </summary>
        static double RawToXValue2(int raw) => Properties.Settings.Default.SwapInputPitch == 0 ? (4096 - raw) * 100.0 / 4096.0 : raw * 100.0 / 4096.0;

        /// <summary>
        /// A left-button press on the window starts a drag move.
        /// </summary>
        void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        void CloseButton_Click(object sender, RoutedEventArgs e) { Cleanup(); Close(); }

        /// <summary>
        /// Closing by any route runs Cleanup, so timers stop and bridge handlers are detached.
        /// </summary>
        protected override void OnClosed(EventArgs e) { Cleanup(); base.OnClosed(e); }

        /// <summary>
        /// Stops all three timers and detaches the bridge handlers, after which no samples or
        /// commands reach this window.
        /// </summary>
        void Cleanup()
        {
            _pollTimer?.Stop();
            _countdownTimer?.Stop();
            _renderTimer?.Stop();
            CommandBridge.YokeCalibrationValue -= OnCalibValue;
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            StopAllAnims(true);
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
