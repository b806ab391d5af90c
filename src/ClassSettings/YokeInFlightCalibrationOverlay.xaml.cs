/*
 * Runs a guided yoke calibration wizard in a small overlay window. Raw 0–4095 roll and pitch
 * samples arrive through CommandBridge events and are marshalled onto the UI thread, where they
 * become 0–100 values that a 16 ms render timer smooths, tracks and draws as bars. A 100 ms poll
 * timer drives a step machine (Center, roll left, roll right, pitch forward, pitch back, Done): it
 * waits for movement, then for a steady hold, then for a 3-second countdown, and records the
 * step's raw value. The mode and pass counters decide whether live stats are hidden, whether a
 * second pass follows, and whether centers are averaged and a pad applied when results go to
 * Settings.Default. Skip and Back commands from the bridge drive the same flow, and closing stops
 * the timers, detaches the handlers and signals the yoke.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenneRia;
using RenneRia.Properties;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Screen = System.Windows.Forms.Screen;

namespace RenneRia.ClassSettings
{
    /// <summary>
    /// In-Flight Yoke Calibration Overlay — v3 CenterFirst Flow
    /// ─────────────────────────────────────────────────────────────────────────
    /// FIRST TIME (2-pass):
    ///   Pass 1 (blind)    : Center → Roll L/R → Pitch F/B
    ///                       Live stats hidden to prevent reference seeking
    ///   Pass 2 (visible)  : Repeat same motions with live stats shown
    ///   Final save        : averages Pass 1 + Pass 2 center values
    ///
    /// RECALIBRATE (1-pass):
    ///   1 pass only       : Center → Roll L/R → Pitch F/B
    ///   Live stats shown
    /// ─────────────────────────────────────────────────────────────────────────
    /// Save order:
    ///   Roll   : smallestRoll / largestRoll / centerRoll
    ///   Pitch  : smallestPitch / largestPitch / centerPitch
    ///            (+/- 1% safety pad on both axes, first time only)
    /// ─────────────────────────────────────────────────────────────────────────
    /// </summary>
    public partial class YokeInFlightCalibrationOverlay : Window, INotifyPropertyChanged
    {
        // ── Roll ─────────────────────────────────────────────────────────────
        public double RollCurrentValue
        {
            // Each setter raises PropertyChanged, even when the value is unchanged, so the XAML
            // bindings reached through DataContext = this redraw. RenderTimer_Tick writes these
            // about 60 times a second.
            get => _rollCur;
            set { _rollCur = value; OnPropertyChanged(nameof(RollCurrentValue)); }
        }
        /// <summary>
        /// Lowest rounded smoothed roll seen since the last EnterMainPanel. It only moves downward,
        /// in RenderTimer_Tick.
        /// </summary>
        public double RollMinValue
        {
            get => _rollMin;
            set { _rollMin = value; OnPropertyChanged(nameof(RollMinValue)); }
        }
        /// <summary>
        /// Highest rounded smoothed roll seen since the last EnterMainPanel. It only moves upward.
        /// </summary>
        public double RollMaxValue
        {
            get => _rollMax;
            set { _rollMax = value; OnPropertyChanged(nameof(RollMaxValue)); }
        }

        // ── Pitch ─────────────────────────────────────────────────────────────
        public double PitchCurrentValue
        {
            get => _pitchCur;
            set { _pitchCur = value; OnPropertyChanged(nameof(PitchCurrentValue)); }
        }
        /// <summary>
        /// Lowest rounded smoothed pitch seen since the last EnterMainPanel.
        /// </summary>
        public double PitchMinValue
        {
            get => _pitchMin;
            set { _pitchMin = value; OnPropertyChanged(nameof(PitchMinValue)); }
        }
        /// <summary>
        /// Highest rounded smoothed pitch seen since the last EnterMainPanel.
        /// </summary>
        public double PitchMaxValue
        {
            get => _pitchMax;
            set { _pitchMax = value; OnPropertyChanged(nameof(PitchMaxValue)); }
        }

        // ── Fields ───────────────────────────────────────────────────────────

        private enum CalibStep { Idle, Center, RollLeft, RollRight, PitchForward, PitchBack, Done }
        /// <summary>
        /// Current wizard step. AdvanceStep moves it forward one step at a time, and
        /// HelpButton_Click, StartPass2 and ResetToIdle set it back to Idle.
        /// </summary>
        private CalibStep _step    = CalibStep.Idle;
        /// <summary>
        /// True selects the two-pass flow, with blind stats in pass 1. False selects the single
        /// recalibrate pass.
        /// </summary>
        private bool      _isFirstTime = true;
        private int        _currentPass = 1;
        /// <summary>
        /// Set when pass 1 finishes. HandleDone and SaveValues read it to decide whether to average
        /// centers and pad the ranges.
        /// </summary>
        private bool       _pass1Complete = false;

        /// <summary>
        /// Raw center readings recorded at the Center step. The roll and pitch move steps measure
        /// their "moved away" distance from these.
        /// </summary>
        private int    _centerRollRaw, _centerPitchRaw;
        private int    _rollLeftValue, _rollRightValue;
        private int    _pitchForwardValue, _pitchBackValue;
        /// <summary>
        /// Pass 1 results are copied here before pass 2 overwrites the working fields. Only the two
        /// center values are read back, for averaging.
        /// </summary>
        private int    _p1RollLeft, _p1RollRight, _p1PitchFwd, _p1PitchBack;
        private int    _p1CenterRoll, _p1CenterPitch;

        /// <summary>
        /// True while a step still waits for its first movement. Once movement is seen, the poll
        /// logic switches to watching for a steady hold.
        /// </summary>
        private bool _waitingForMove = true;
        private int  _lastRollRaw, _lastPitchRaw;
        /// <summary>
        /// Previous poll sample of the watched axis, compared with the current one to detect
        /// tick-to-tick motion. AdvanceStep resets it to 0.
        /// </summary>
        private int  _prevRaw = 0;
        private int  _stillCount = 0;
        /// <summary>
        /// Raw distance from the recorded center that a roll or pitch step needs before its hold
        /// phase begins.
        /// </summary>
        private const int MOVE_THRESHOLD = 150;
        /// <summary>
        /// Largest change between two 100 ms polls that still counts as holding steady.
        /// </summary>
        private const int STILL_SPREAD   = 20;
        /// <summary>
        /// Consecutive steady polls needed before the countdown starts. At 100 ms per poll, 30
        /// ticks is about 3 seconds of holding.
        /// </summary>
        private const int STILL_TICKS    = 30;

        private bool     _countingDown     = false;
        private DateTime _countdownStart;
        /// <summary>
        /// Last whole-second value shown. CountdownTimer_Tick uses it so the UI changes only when
        /// the second rolls over.
        /// </summary>
        private int      _countdownSeconds = 3;
        private const int COUNTDOWN_SECS   = 3;

        private readonly DispatcherTimer _pollTimer;
        private readonly DispatcherTimer _countdownTimer;
        private readonly DispatcherTimer _renderTimer;

        /// <summary>
        /// Backing fields for the bound display properties, already rounded to whole numbers.
        /// </summary>
        private double _rollCur,  _rollMin, _rollMax;
        private double _pitchCur, _pitchMin, _pitchMax;
        /// <summary>
        /// Unrounded smoothed extremes. They start at the opposite sentinels, so the first render
        /// tick sets both the minimum and the maximum.
        /// </summary>
        private double _rHi = double.MinValue, _rLo = double.MaxValue;
        private double _pHi = double.MinValue, _pLo = double.MaxValue;
        private const double UI_DZ      = 3.0;
        private const double CLAMP      = 5.0;
        private const double EMA_ALPHA  = 0.18;
        /// <summary>
        /// Exponential moving average state. It starts at 50, the display midpoint, and eases
        /// toward the pending target on each render tick.
        /// </summary>
        private double _smoothRoll  = 50.0;
        private double _smoothPitch = 50.0;
        /// <summary>
        /// Latest 0–100 target computed from the incoming raw sample. The render timer reads it,
        /// while only the Update*Display methods write it.
        /// </summary>
        private double _pendingRollCalib  = 50.0;
        private double _pendingPitchCalib = 50.0;

        /// <summary>
        /// Guide animations taken from window resources in Window_Loaded. They stay null until
        /// then, hence the null-conditional calls.
        /// </summary>
        private Storyboard? _sbRollL, _sbRollR, _sbPitchFwd, _sbPitchBack, _sbPulse;
        /// <summary>
        /// Guards BackButton_Click so a click and a bridge Back command cannot both open a new
        /// overlay.
        /// </summary>
        private bool _nextNavigated = false;
        private bool _backNavigated = false;

        // ── Constructor ───────────────────────────────────────────────────────

        public YokeInFlightCalibrationOverlay()
        {
            // InitializeComponent must run first so the named elements exist. The render timer
            // starts at once so smoothing runs even on the intro panel, while the poll and
            // countdown timers start only from the steps. The bridge handlers attached here are
            // detached in Cleanup.
            InitializeComponent();
            DataContext = this;
            CommandBridge.YokeCalibrationValue += OnCalibValue;
            CommandBridge.SkipPanelCheckBox    += SkipPanelBox;
            CommandBridge.BackPanelCheckBox    += BackPanelBox;
            PositionOverlay();

            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _pollTimer.Tick += PollTimer_Tick;

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _countdownTimer.Tick += CountdownTimer_Tick;

            _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _renderTimer.Tick += RenderTimer_Tick;
            _renderTimer.Start();
        }

        private void PositionOverlay()
        {
            // Picks the first non-primary screen if one exists, otherwise the primary screen. The
            // window is placed 20 units from that screen's bottom-right working-area corner.
            // Screen coordinates are device pixels, so they are divided by this window's DPI scale
            // to get WPF units.
            var screen = Screen.PrimaryScreen;
            foreach (var s in Screen.AllScreens) { if (!s.Primary) { screen = s; break; } }
            var area = screen!.WorkingArea;
            var dpi  = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            Left = area.Right  / dpi.DpiScaleX - Width  - 20;
            Top  = area.Bottom / dpi.DpiScaleY - Height - 20;
        }

        // ── Window_Loaded ─────────────────────────────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["FadeIn"]).Begin(this);
            // The yoke sends its raw values while in calibration mode; OnClosed ends it.
            CommandBridge.YokeCalibrationSend("YokeCalibrationHasStarted");
            // The storyboards are cached once here. Later steps and StopAllAnims reuse these same
            // instances.
            _sbRollL     = (Storyboard)Resources["AnimRollLeft"];
            _sbRollR     = (Storyboard)Resources["AnimRollRight"];
            _sbPitchFwd  = (Storyboard)Resources["AnimPitchForward"];
            _sbPitchBack = (Storyboard)Resources["AnimPitchBack"];
            _sbPulse     = (Storyboard)Resources["PulseGlow"];

            // There are three entry paths. A user who has never calibrated sees the intro. An
            // unfinished first-time choice, stored as IsFirstTimeCalib, also returns to the intro
            // with pass 1 reset. Otherwise the overlay goes straight into single-pass recalibrate
            // mode.
            var s = Settings.Default;
            if (!s.HasCalibrated)
            {
                _isFirstTime = true;
                ShowIntroPanel();
            }
            else if (s.IsFirstTimeCalib)
            {
                _isFirstTime   = true;
                _currentPass   = 1;
                _pass1Complete = false;
                ShowIntroPanel();
            }
            else
            {
                _isFirstTime   = false;
                _currentPass   = 1;
                _pass1Complete = false;
                EnterMainPanel();
            }
        }

        // ── Intro Panel ───────────────────────────────────────────────────────

        private void ShowIntroPanel()
        {
            // The question text depends only on HasCalibrated. The first wording appears before
            // any calibration has been saved, and the second appears after one.
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility  = Visibility.Collapsed;

            bool hasCalibrated = Settings.Default.HasCalibrated;

            if (!hasCalibrated)
            {
                IntroQuestionText.Text = "Is this your first time calibrating your yoke?";
                IntroSubText.Text      = "First-time calibration runs a guided 2-pass setup to ensure accurate axis ranges.";
            }
            else
            {
                IntroQuestionText.Text = "Would you like to run a first-time 2-pass calibration,\nor a standard recalibrate?";
                IntroSubText.Text      = "2-pass runs blind first, then shows live data to verify accuracy.";
            }
        }

        private void IntroYes_Click(object sender, RoutedEventArgs e)
        {
            // The choice is persisted before entering the wizard, so reopening the overlay
            // mid-flow brings back the first-time path through Window_Loaded.
            Settings.Default.IsFirstTimeCalib = true;
            Settings.Default.Save();
            _isFirstTime   = true;
            _currentPass   = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        private void IntroNo_Click(object sender, RoutedEventArgs e)
        {
            // Persisting false here means that a later open of an already calibrated setup skips
            // the intro and goes straight to recalibrate.
            Settings.Default.IsFirstTimeCalib = false;
            Settings.Default.Save();
            _isFirstTime   = false;
            _currentPass   = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        // ── Enter Main Panel ──────────────────────────────────────────────────

        private void EnterMainPanel()
        {
            // The stats rows are hidden only in first-time pass 1, the blind pass. The min/max
            // trackers and smoothing are then reset, so ranges shown afterwards come only from
            // this run.
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility  = Visibility.Visible;
            WizardBtn.Content     = _isFirstTime ? "▶   CALIBRATE" : "▶   RECALIBRATE";

            // This is true in recalibrate mode and in pass 2, and false only for first-time pass
            // 1.
            bool showVisibleStats = !_isFirstTime || _currentPass == 2;
            SetStatsVisibility(showVisibleStats);

            PassIndicator.Visibility = _isFirstTime ? Visibility.Visible : Visibility.Collapsed;
            if (_isFirstTime) UpdatePassPills();

            // Reset all state
            _step             = CalibStep.Idle;
            _rHi = _pHi = double.MinValue;
            _rLo = _pLo = double.MaxValue;
            _smoothRoll  = _pendingRollCalib  = 50.0;
            _smoothPitch = _pendingPitchCalib = 50.0;


            ApplyStepUI();
        }

        private void SetStatsVisibility(bool visible)
        {
            // All four stats elements share one visibility, so the header and divider never show
            // without the rows.
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            StatsHeaderRow.Visibility = vis;
            RollRow.Visibility        = vis;
            PitchRow.Visibility       = vis;
            StatsDivider.Visibility   = vis;
        }

        private void UpdatePassPills()
        {
            // Highlights the pill of the active pass. In pass 2, both pills are restyled and the
            // Pass 2 label is brought to full opacity.
            if (_currentPass == 1)
            {
                Pass1Bg.Color = (Color)ColorConverter.ConvertFromString("#441565C0");
                Pass2Bg.Color = (Color)ColorConverter.ConvertFromString("#22FFFFFF");
                Pass2Label.Foreground = new System.Windows.Media.SolidColorBrush(
                    Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF));
            }
            else
            {
                Pass1Bg.Color = (Color)ColorConverter.ConvertFromString("#444CAF50");
                Pass2Bg.Color = (Color)ColorConverter.ConvertFromString("#441565C0");
                Pass2Label.Foreground = new System.Windows.Media.SolidColorBrush(
                    Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
        }

        // ── Help / Restart ────────────────────────────────────────────────────

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Halts polling and countdown, clears the pose and status, and returns to the intro at
            // pass 1. _isFirstTime is left alone because the intro buttons set it again.
            _pollTimer.Stop(); _countdownTimer.Stop();
            StopAllAnims(true);
            HideCountdownUI();
            _step          = CalibStep.Idle;
            _currentPass   = 1;
            _pass1Complete = false;
            ShowIntroPanel();
        }

        // ── Calibration data ──────────────────────────────────────────────────

        private void OnCalibValue(string control, int raw)
        {
            // BeginInvoke queues the work on the UI thread, since bridge events may arrive on
            // another thread. The game value is raw scaled linearly from 0–4095 to 0–100, so raw
            // 2048 becomes about 50.01. Samples for other control names are ignored.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                int    mapped = (int)Remap(raw, 0, 4095, 100, 0);
                double game   = Remap(raw, 0, 4095, 0, 100);
                switch (control)
                {
                    case "rollValue":  _lastRollRaw  = raw; UpdateRollDisplay(mapped, game);  break;
                    case "pitchValue": _lastPitchRaw = raw; UpdatePitchDisplay(mapped, game); break;
                }
            });
        }

        private void UpdateRollDisplay(int mapped, double game)
        {
            var s = Settings.Default;
            // A saved range exists only when LargestRoll is above SmallestRoll, which is the case
            // after a save with distinct left and right readings. Without it, the plain linear
            // game value is shown.
            bool hasRange = s.LargestRoll > s.SmallestRoll;
            double calib;
            if (hasRange)
            {
                int center = s.CenterRoll; double raw = _lastRollRaw;
                // This is a piecewise map that pins the saved center to 50. Example: with
                // SmallestRoll 500, CenterRoll 2000 and LargestRoll 3600, raw 1250 gives 25 and
                // raw 2800 gives 50 + 800·50/1600 = 75. Readings beyond the saved ends clamp to 0
                // or 100.
                calib = raw <= center
                    ? Clamp(Remap(raw, s.SmallestRoll, center, 0, 50))
                    : Clamp(Remap(raw, center, s.LargestRoll, 50, 100));
            }
            else { calib = Clamp(game); }
            _pendingRollCalib = calib;
        }


        private void UpdatePitchDisplay(int mapped, double game)
        {
            var s = Settings.Default;
            // Same rule as roll, using the saved pitch range and center.
            bool hasRange = s.LargestPitch > s.SmallestPitch;
            double calib;
            if (hasRange)
            {
                int center = s.CenterPitch; double raw = _lastPitchRaw;
                // Example: with SmallestPitch 400, CenterPitch 2100 and LargestPitch 3800, raw
                // 2950 gives 50 + 850·50/1700 = 75.
                calib = raw <= center
                    ? Clamp(Remap(raw, s.SmallestPitch, center, 0, 50))
                    : Clamp(Remap(raw, center, s.LargestPitch, 50, 100));
            }
            else { calib = Clamp(game); }
            _pendingPitchCalib = calib;
        }

        // ── Render timer ──────────────────────────────────────────────────────

        private void RenderTimer_Tick(object? sender, EventArgs e)
        {
            // With alpha 0.18, each tick moves 18% of the remaining gap. Example: from 50 toward a
            // target of 100, the values are 59, then 66.38, and so on, which settles in well under
            // a second at 16 ms ticks.
            _smoothRoll  += EMA_ALPHA * (_pendingRollCalib  - _smoothRoll);
            _smoothPitch += EMA_ALPHA * (_pendingPitchCalib - _smoothPitch);

            double rv = Math.Round(_smoothRoll), pv = Math.Round(_smoothPitch);
            RollCurrentValue  = rv; PitchCurrentValue = pv;

            // Extremes are tracked from the smoothed values, not the raw targets, so brief spikes
            // that smoothing absorbs never widen the shown range.
            if (_smoothRoll  < _rLo) { _rLo = _smoothRoll;  RollMinValue  = Math.Round(_rLo); }
            if (_smoothRoll  > _rHi) { _rHi = _smoothRoll;  RollMaxValue  = Math.Round(_rHi); }
            if (_smoothPitch < _pLo) { _pLo = _smoothPitch; PitchMinValue = Math.Round(_pLo); }
            if (_smoothPitch > _pHi) { _pHi = _smoothPitch; PitchMaxValue = Math.Round(_pHi); }

            // Each axis drives a pair of bars, with one side for values below center and the other
            // for values above.
            DriveSymmetricBars(_smoothRoll,  RollLeftBar,   RollRightBar);
            DriveSymmetricBars(_smoothPitch, PitchForwardBar, PitchBackBar);
        }

        // ── Poll timer ────────────────────────────────────────────────────────

        private void PollTimer_Tick(object? sender, EventArgs e)
        {
            // CurrentStepRaw returns roll during the two roll steps and pitch in every other step,
            // Center included, so the Center step watches pitch movement.
            int tickRaw = CurrentStepRaw();

            if (_step == CalibStep.Center)
            {
                // A change above STILL_SPREAD between two ticks counts as activity
                // and cancels the hold. The countdown only fires after STILL_TICKS
                // consecutive stable ticks.
                bool active = Math.Abs(tickRaw - _prevRaw) > STILL_SPREAD;
                // _prevRaw is updated on every tick, so activity always means a jump between
                // consecutive 100 ms samples, not drift from a reference point.
                _prevRaw = tickRaw;

                if (!_waitingForMove)
                {
                    // Activity already seen — current hold phase
                    if (active)
                    {
                        // Motion during the countdown cancels it and restores the full 3 seconds,
                        // so the recorded value always comes after an unbroken hold.
                        if (_countingDown)
                        {
                            _countdownTimer.Stop(); _countingDown = false;
                            _countdownSeconds = COUNTDOWN_SECS; HideCountdownUI();
                        }
                        _stillCount = 0;
                        ShowStatusOnly("Return to center and hold still…");
                    }
                    else
                    {
                        // Once counting down, steady ticks are ignored, and CountdownTimer_Tick
                        // alone decides when recording happens.
                        if (_countingDown) return;
                        _stillCount++;
                        // StartCountdown runs on the 30th consecutive steady tick, about 3
                        // seconds, and the countdown itself adds about 3 more.
                        if (_stillCount >= STILL_TICKS) StartCountdown();
                    }
                }
                else
                {
                    // Phase 1: waiting for the first activity
                    if (active)
                    {
                        _waitingForMove = false;
                        _stillCount     = 0; // reset so phase 2 hold starts fresh
                        ShowStatusOnly("Return to center and hold still…");
                    }
                }
            }
            else if (_waitingForMove)
            {
                // A move step begins its hold phase only after the axis leaves the recorded center
                // by more than 150 raw units. Example: with center 2000, a reading of 2151
                // qualifies and 2140 does not.
                int centerRaw = CurrentStepCenter();
                if (Math.Abs(tickRaw - centerRaw) > MOVE_THRESHOLD)
                {
                    _waitingForMove = false;
                    // Seeding _prevRaw with the current sample stops the first hold comparison
                    // from seeing a jump against a stale value.
                    _prevRaw = tickRaw;
                    _stillCount = 0;
                    ShowStatusOnly("Hold still…");
                }
            }
            else
            {
                bool moving = Math.Abs(tickRaw - _prevRaw) > STILL_SPREAD;
                _prevRaw = tickRaw;

                if (moving)
                {
                    if (_countingDown)
                    {
                        _countdownTimer.Stop(); _countingDown = false;
                        _countdownSeconds = COUNTDOWN_SECS; HideCountdownUI();
                        // Restart wing animation so the user sees the movement guide again
                        switch (_step)
                        {
                            // Begin with the second argument true makes the storyboard
                            // controllable, so the matching Stop(this) calls can halt it.
                            case CalibStep.RollLeft:   _sbRollL?.Begin(this, true);    break;
                            case CalibStep.RollRight:  _sbRollR?.Begin(this, true);    break;
                            case CalibStep.PitchForward: YokeWheelRotate.Angle = 0; _sbPitchFwd?.Begin(this, true); break;
                            case CalibStep.PitchBack:    YokeWheelRotate.Angle = 0; _sbPitchBack?.Begin(this, true); break;
                        }
                    }
                    _stillCount = 0; ShowStatusOnly("Hold still…");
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
        /// Roll steps read the roll sample. Every other step, including Center and Idle, reads the
        /// pitch sample.
        /// </summary>
        private int CurrentStepRaw()  => (_step == CalibStep.RollLeft || _step == CalibStep.RollRight) ? _lastRollRaw : _lastPitchRaw;
        private int CurrentStepCenter() => (_step == CalibStep.RollLeft || _step == CalibStep.RollRight) ? _centerRollRaw : _centerPitchRaw;

        // ── Countdown ─────────────────────────────────────────────────────────

        private void StartCountdown()
        {
            // Start time is taken from the wall clock, so the countdown length does not depend on
            // how regularly the 100 ms timer fires.
            _countingDown = true; _countdownSeconds = COUNTDOWN_SECS; _countdownStart = DateTime.Now;
            switch (_step)
            {
                // The looping guide animation is stopped and the yoke image is frozen in the
                // target pose: rotated ±90 for roll, or scaled down or up for pitch forward and
                // back.
                case CalibStep.RollLeft:   _sbRollL?.Stop(this);    YokeWheelRotate.Angle = -90; break;
                case CalibStep.RollRight:  _sbRollR?.Stop(this);    YokeWheelRotate.Angle =  90; break;
                case CalibStep.PitchForward:
                    _sbPitchFwd?.Stop(this);
                    YokeWheelRotate.Angle    = 0;
                    YokeImageScale.ScaleX    = YokeImageScale.ScaleY = 0.65;
                    break;
                case CalibStep.PitchBack:
                    _sbPitchBack?.Stop(this);
                    YokeWheelRotate.Angle    = 0;
                    YokeImageScale.ScaleX    = YokeImageScale.ScaleY = 1.45;
                    break;
            }
            ShowCountdownUI(COUNTDOWN_SECS); _countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            // Whole seconds are floored from the start time. Example: after 1.4 s, elapsed is 1
            // and remaining is 2. The UI updates only when that number changes, and at 0 the step
            // is recorded.
            int elapsed   = (int)Math.Floor((DateTime.Now - _countdownStart).TotalSeconds);
            int remaining = Math.Max(0, COUNTDOWN_SECS - elapsed);
            if (remaining == _countdownSeconds) return;
            _countdownSeconds = remaining;
            if (remaining > 0) ShowCountdownUI(remaining);
            else { _countdownTimer.Stop(); _countingDown = false; RecordAndAdvance(); }
        }

        // ── Record ────────────────────────────────────────────────────────────

        private void RecordAndAdvance()
        {
            // Stores the most recent raw sample of the current step's axis. The Center step stores
            // both axes at once, and those values become the references for the move steps.
            switch (_step)
            {
                case CalibStep.Center:
                    _centerRollRaw  = _lastRollRaw;
                    _centerPitchRaw = _lastPitchRaw;
                    break;
                case CalibStep.RollLeft:
                    _rollLeftValue   = _lastRollRaw;
                    RollCheck.Visibility = Visibility.Visible;
                    break;
                case CalibStep.RollRight:
                    _rollRightValue  = _lastRollRaw;
                    break;
                case CalibStep.PitchForward:
                    _pitchForwardValue = _lastPitchRaw;
                    // Pitch steps undo the frozen scale and rotation from StartCountdown, so the
                    // next step starts from the neutral pose.
                    YokeImageScale.ScaleX = YokeImageScale.ScaleY = 1;
                    YokeWheelRotate.Angle = 0;
                    PitchCheck.Visibility = Visibility.Visible;
                    break;
                case CalibStep.PitchBack:
                    _pitchBackValue    = _lastPitchRaw;
                    YokeImageScale.ScaleX = YokeImageScale.ScaleY = 1;
                    YokeWheelRotate.Angle = 0;
                    break;
            }
            AdvanceStep();
        }

        private void AdvanceStep()
        {
            // Every detector flag is reset before the step changes, so the next step starts
            // waiting for movement with no leftover count or countdown. Animations stop without
            // resetting the pose, and pitch steps reset it below.
            _pollTimer.Stop(); _countdownTimer.Stop(); StopAllAnims(false); HideCountdownUI();
            _countingDown = false; _waitingForMove = true; _stillCount = 0; _prevRaw = 0;

            // Steps advance one at a time. Done and any other value stay at Done.
            _step = _step switch
            {
                CalibStep.Idle          => CalibStep.Center,
                CalibStep.Center        => CalibStep.RollLeft,
                CalibStep.RollLeft      => CalibStep.RollRight,
                CalibStep.RollRight     => CalibStep.PitchForward,
                CalibStep.PitchForward  => CalibStep.PitchBack,
                CalibStep.PitchBack     => CalibStep.Done,
                _                       => CalibStep.Done,
            };

            if (_step == CalibStep.PitchForward || _step == CalibStep.PitchBack)
            {
                YokeWheelRotate.Angle = 0; YokeImageScale.ScaleX = YokeImageScale.ScaleY = 1;
            }
            ApplyStepUI();
        }

        // ── Step UI ───────────────────────────────────────────────────────────

        private void ApplyStepUI()
        {
            // All direction arrows are hidden first, and each step case shows only the arrow it
            // needs.
            PitchForwardArrow.Visibility = PitchBackArrow.Visibility =
                RollLeftArrow.Visibility  = RollRightArrow.Visibility = Visibility.Collapsed;

            // Next is always enabled. Only its style changes, to the finished look once the step
            // is Done.
            SetNextButtonEnabled(_step == CalibStep.Done);

            switch (_step)
            {
                case CalibStep.Idle:
                    InstructionTitle.Text = "CALIBRATION WIZARD";
                        // Idle wording depends on mode and pass. The other steps share the same
                        // wording in every mode.
                        if (_isFirstTime && _currentPass == 1)
                            InstructionBody.Text = "Pass 1 of 2 — Blind calibration.\nPress START and follow the steps.\nLive data is hidden for this pass.";
                        else if (_isFirstTime && _currentPass == 2)
                            InstructionBody.Text = "Pass 2 of 2 — Verification.\nRepeat the same motions.\nLive data is now visible.";
                        else
                            InstructionBody.Text = "Press RECALIBRATE to begin.\nFollow each step to set the full axis range.";

                    WizardBtn.Content = _isFirstTime
                        ? (_currentPass == 1 ? "▶   CALIBRATE — PASS 1" : "▶   CALIBRATE — PASS 2")
                        : "▶   RECALIBRATE";
                    // SetBtnBlue also enables the button, which is the only way the wizard can be
                    // started with a click.
                    WizardBtn.IsEnabled = true; SetBtnBlue();
                    ResetDots();
                    RollCheck.Visibility = PitchCheck.Visibility = Visibility.Collapsed;
                    StopAllAnims(true); HideCountdownUI();
                    break;

                // The Center step starts polling. The first detected movement switches it into
                // waiting for a steady hold, and the recording captures both axes.
                case CalibStep.Center:
                    InstructionTitle.Text = "WARM UP — MOVE YOKE";
                    InstructionBody.Text  = "Move the yoke in any direction,\nthen return to center and hold still.";
                    WizardBtn.Content  = "Waiting for movement…";
                    WizardBtn.IsEnabled = false; SetGlow("#1564B5F6");
                    ShowStatusOnly("Move yoke freely, then return to center…");
                    _pollTimer.Start();
                    break;

                case CalibStep.RollLeft:
                    InstructionTitle.Text = "STEP 1 — ROLL LEFT";
                    InstructionBody.Text  = "Push yoke FULL LEFT, then hold still.";
                    WizardBtn.Content  = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotActive(Dot1);
                    RollLeftArrow.Visibility = Visibility.Visible;
                    SetGlow("#1564B5F6"); _sbRollL?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL LEFT then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.RollRight:
                    InstructionTitle.Text = "STEP 2 — ROLL RIGHT";
                    InstructionBody.Text  = "Push yoke FULL RIGHT, then hold still.";
                    WizardBtn.Content  = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotDone(Dot1); SetDotActive(Dot2);
                    RollRightArrow.Visibility = Visibility.Visible;
                    SetGlow("#1564B5F6"); _sbRollR?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL RIGHT then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.PitchForward:
                    InstructionTitle.Text = "STEP 3 — PITCH FORWARD";
                    InstructionBody.Text  = "Push yoke FULL FORWARD, then hold still.";
                    WizardBtn.Content  = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotDone(Dot2); SetDotActive(Dot3);
                    // The roll check is shown again here, so it stays visible through both pitch
                    // steps.
                    RollCheck.Visibility = Visibility.Visible;
                    SetGlow("#15FFB74D"); _sbPitchFwd?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push FULL FORWARD then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.PitchBack:
                    InstructionTitle.Text = "STEP 4 — PITCH BACK";
                    InstructionBody.Text  = "Pull yoke FULL BACK, then hold still.";
                    WizardBtn.Content  = "Waiting…"; WizardBtn.IsEnabled = false;
                    SetDotDone(Dot3); SetDotActive(Dot4);
                    SetGlow("#15FFB74D"); _sbPitchBack?.Begin(this, true); _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Pull FULL BACK then hold still…");
                    _pollTimer.Start();
                    break;

                // Done shows all progress dots as finished and hands off to HandleDone, which
                // either starts pass 2 or saves.
                case CalibStep.Done:
                    SetDotDone(Dot4); SetDotDone(DotDone);
                    DotDone.Fill = new System.Windows.Media.SolidColorBrush(
                        Color.FromRgb(0x4C, 0xAF, 0x50));
                    HandleDone();
                    break;
            }
        }

        // ── Done handling ─────────────────────────────────────────────────────

        private void HandleDone()
        {
            // After first-time pass 1, the readings are kept in the _p1 fields and nothing is
            // saved yet. The success animation then starts pass 2.
            if (_isFirstTime && _currentPass == 1)
            {
                _p1RollLeft   = _rollLeftValue;
                _p1RollRight  = _rollRightValue;
                _p1PitchFwd   = _pitchForwardValue;
                _p1PitchBack  = _pitchBackValue;
                _p1CenterRoll   = _centerRollRaw;
                _p1CenterPitch  = _centerPitchRaw;
                _pass1Complete = true;
                SuccessTitle.Text = "PASS 1 COMPLETE";
                SuccessBody.Text  = "Great! Now repeat the same motions\nwith live data visible.";
                ShowSuccessOverlay(() => StartPass2());
            }
            else
            {
                // Only the centers are averaged across the two passes, using integer division that
                // truncates: (2001 + 2004) / 2 = 2002. Extremes come from the final pass alone.
                if (_isFirstTime && _pass1Complete)
                {
                    _centerRollRaw  = (_centerRollRaw  + _p1CenterRoll)  / 2;
                    _centerPitchRaw = (_centerPitchRaw + _p1CenterPitch) / 2;
                }
                // SaveValues saves once, and the flags set after it are saved again. This leaves
                // HasCalibrated true and returns later opens to recalibrate mode.
                SaveValues();
                Settings.Default.HasCalibrated    = true;
                Settings.Default.IsFirstTimeCalib = false;
                Settings.Default.Save();
                SuccessTitle.Text = "CALIBRATION COMPLETE";
                SuccessBody.Text  = "Roll and Pitch axes registered.";
                ShowSuccessOverlay(() => ResetToIdle());
            }
        }

        /// <summary>
        /// Pass 2 keeps _isFirstTime and _pass1Complete set, so its Done leads to averaging and
        /// padding. The stats become visible for verification.
        /// </summary>
        private void StartPass2()
        {
            _currentPass = 2;
            _step = CalibStep.Idle; _waitingForMove = true;
            _stillCount = 0; _prevRaw = 0;
            RollCheck.Visibility = PitchCheck.Visibility = Visibility.Collapsed;
            ResetDots(); StopAllAnims(true);
            SetStatsVisibility(true);
            UpdatePassPills();
            ApplyStepUI();
        }

        /// <summary>
        /// After a finished calibration, the window switches into recalibrate mode, so another run
        /// is single-pass and unpadded.
        /// </summary>
        private void ResetToIdle()
        {
            _step = CalibStep.Idle; _currentPass = 1; _pass1Complete = false;
            _isFirstTime = false;
            SetStatsVisibility(true);
            if (PassIndicator != null) PassIndicator.Visibility = Visibility.Collapsed;
            ApplyStepUI();
        }

        // ── Countdown UI ──────────────────────────────────────────────────────

        private void ShowStatusOnly(string message)
        {
            // Reuses the countdown container for plain status text, with the ring, digit and bar
            // hidden.
            CountdownContainer.Visibility = Visibility.Visible;
            CountdownText.Text = message;
            CountdownBar.Visibility = CountdownRing.Visibility = CountdownDigit.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The bar value is in seconds, so it shrinks 3, 2, 1. The color switches at the final
        /// second.
        /// </summary>
        private void ShowCountdownUI(int seconds)
        {
            CountdownContainer.Visibility = Visibility.Visible;
            CountdownDigit.Text = seconds.ToString();
            CountdownText.Text  = $"Recording in {seconds}…";
            CountdownBar.Value  = seconds;
            CountdownBar.Visibility = CountdownRing.Visibility = CountdownDigit.Visibility = Visibility.Visible;
            var c = seconds <= 1 ? Color.FromRgb(0x4C, 0xAF, 0x50) : Color.FromRgb(0xFF, 0xC1, 0x07);
            CountdownRing.BorderBrush  = new System.Windows.Media.SolidColorBrush(c);
            CountdownDigit.Foreground  = new System.Windows.Media.SolidColorBrush(c);
            CountdownBar.Foreground    = new System.Windows.Media.SolidColorBrush(c);
        }

        private void HideCountdownUI() => CountdownContainer.Visibility = Visibility.Collapsed;

        // ── Anim / save / helpers ─────────────────────────────────────────────

        private void StopAllAnims(bool resetTransforms)
        {
            // All five storyboards stop together. When resetTransforms is true, the yoke image
            // also returns to zero rotation and unit scale. The arrow opacity and glow are cleared
            // in either case.
            _sbRollL?.Stop(this); _sbRollR?.Stop(this);
            _sbPitchFwd?.Stop(this); _sbPitchBack?.Stop(this); _sbPulse?.Stop(this);
            if (resetTransforms) { YokeWheelRotate.Angle = 0; YokeImageScale.ScaleX = YokeImageScale.ScaleY = 1; }
            PitchForwardArrowOpacity.Opacity = PitchBackArrowOpacity.Opacity = 0;
            InstructionGlow.Opacity = 0;
        }

        private void SaveValues()
        {
            var s = Settings.Default;

            // Raw endpoints and centers are stored exactly as recorded, while the Smallest/Largest
            // pairs are ordered so that either direction of travel works.
            s.RollLeftRaw   = _rollLeftValue;
            s.RollRightRaw  = _rollRightValue;
            s.CenterRoll    = _centerRollRaw;
            s.PitchForwardRaw = _pitchForwardValue;
            s.PitchBackRaw    = _pitchBackValue;
            s.CenterPitch     = _centerPitchRaw;

            s.SmallestRoll  = Math.Min(_rollLeftValue,  _rollRightValue);
            s.LargestRoll   = Math.Max(_rollLeftValue,  _rollRightValue);
            s.SmallestPitch = Math.Min(_pitchForwardValue, _pitchBackValue);
            s.LargestPitch  = Math.Max(_pitchForwardValue, _pitchBackValue);

            // A pad of range/100, but at least 1, shrinks both ends inward after a first-time
            // two-pass run. Example: a range of 400–3700 (span 3300) gets a pad of 33 and becomes
            // 433–3667, so full deflection safely reaches 0 or 100 on display.
            if (_isFirstTime && _pass1Complete)
            {
                int rl = s.LargestRoll  - s.SmallestRoll;
                int pr = s.LargestPitch - s.SmallestPitch;
                int pad1 = Math.Max(1, rl / 100);
                int pad2 = Math.Max(1, pr / 100);
                s.SmallestRoll  += pad1; s.LargestRoll   -= pad1;
                s.SmallestPitch += pad2; s.LargestPitch  -= pad2;
            }

            // The pitch percentages come from the unpadded raw readings, ordered so that PitchMin
            // is never above PitchMax.
            double xFwd  = RawToXValue2(_pitchForwardValue);
            double xBack = RawToXValue2(_pitchBackValue);
            s.PitchMin    = (int)Math.Round(Math.Min(xFwd, xBack));
            s.PitchMax    = (int)Math.Round(Math.Max(xFwd, xBack));
            s.PitchCenter = (int)Math.Round(RawToXValue2(_centerPitchRaw));

            // ── Flag this as a yoke in-flight calibration ─
            s.IsInFlightCalibrated = true;

            s.Save();

            Debug.WriteLine($"=== IN-FLIGHT CALIBRATION SAVED ===");
            Debug.WriteLine($"Roll  → left:{_rollLeftValue}  right:{_rollRightValue}  center:{_centerRollRaw}");
            Debug.WriteLine($"Pitch → fwd:{_pitchForwardValue}  back:{_pitchBackValue}  center:{_centerPitchRaw}");
            Debug.WriteLine($"IsInFlightCalibrated = true  (swap bypassed in YOK_STD)");
        }

        private void ShowSuccessOverlay(Action afterAction)
        {
            // The overlay stops taking hits, so it cannot block clicks while it animates.
            SuccessOverlay.IsHitTestVisible = false;
            ((Storyboard)Resources["SuccessPop"]).Begin(this);
            // The fade-out storyboard is a shared resource. The handler removes itself on first
            // completion, so later calls never stack handlers or run an older afterAction twice.
            var fadeOut = (Storyboard)Resources["SuccessFadeOut"];
            EventHandler handler = null!;
            handler = (s, e) => { fadeOut.Completed -= handler; SuccessOverlay.Opacity = 0; afterAction?.Invoke(); };
            fadeOut.Completed += handler;
            fadeOut.Begin(this);
        }

        // ── Button handlers ───────────────────────────────────────────────────

        private void WizardActionButton_Click(object sender, RoutedEventArgs e)
        {
            // The button acts only at Idle. The move steps advance through polling, or through
            // Skip from the bridge.
            if (_step == CalibStep.Idle) AdvanceStep();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the first Back request opens the rudder overlay. A repeat from the button or
            // the bridge returns early.
            if (_backNavigated) return;
            _backNavigated = true;
            new RudderInFlightCalibrationOverlay().Show();
            Close();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the rudder calibration overlay and closes this one, and OnClosed then signals
            // the yoke.
            var w = new RudderInFlightCalibrationOverlay();
            w.Show();
            Close();
        }

        /// <summary>
        /// Dispatcher.Invoke runs this on the UI thread. Skip answers the intro as "recalibrate",
        /// moves on from Done, starts the wizard from Idle, and in any other step records the
        /// latest raw value at once, bypassing the hold and countdown.
        /// </summary>
        private void SkipPanelBox(string command)
        {
            if (command != "Skip") return;
            Dispatcher.Invoke(() =>
            {
                if (IntroPanel.Visibility == Visibility.Visible)
                    IntroNo_Click(null!, null!);
                else if (_step == CalibStep.Done)
                    NextButton_Click(null!, null!);
                else if (_step == CalibStep.Idle)
                    AdvanceStep();
                else
                    RecordAndAdvance();
            });
        }

        /// <summary>
        /// Bridge Back requests are marshalled to the UI thread and go through the same guarded
        /// handler as the button.
        /// </summary>
        private void BackPanelBox(string command)
        {
            if (command != "Back") return;
            Dispatcher.Invoke(() => BackButton_Click(null!, null!));
        }

        private void SetNextButtonEnabled(bool done)
        {
            // Only the finished state gets the green style, while the non-finished state uses the
            // same blue as the wizard button.
            NextBtn.IsEnabled = true;
            if (done)
            {
                NextBtn.Background  = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32), System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20), 0);
                NextBtn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255));
                NextBtn.Foreground  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            }
            else
            {
                NextBtn.Background  = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0), System.Windows.Media.Color.FromRgb(0x0D, 0x47, 0xA1), 0);
                NextBtn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255));
                NextBtn.Foreground  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(179, 255, 255, 255));
            }
        }

        private void SetBtnBlue()
        {
            WizardBtn.Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0), System.Windows.Media.Color.FromRgb(0x0D, 0x47, 0xA1), 0);
            WizardBtn.IsEnabled  = true;
        }

        /// <summary>
        /// Any hex color string that WPF's ColorConverter can parse is accepted.
        /// </summary>
        private void SetGlow(string hex) =>
            GlowBrush.Color = (Color)ColorConverter.ConvertFromString(hex);

        private void ResetDots()
        {
            // Fill and stroke go back to the dim inactive style on all five dots.
            var inactive = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0x2B, 0xFF, 0xFF, 0xFF));
            var iStroke  = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
            Dot1.Fill = Dot2.Fill = Dot3.Fill = Dot4.Fill = DotDone.Fill = inactive;
            Dot1.Stroke = Dot2.Stroke = Dot3.Stroke = Dot4.Stroke = DotDone.Stroke = iStroke;
        }

        private static void SetDotActive(System.Windows.Shapes.Ellipse dot) =>
            dot.Fill = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));

        private static void SetDotDone(System.Windows.Shapes.Ellipse dot)
        {
            dot.Fill   = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            dot.Stroke = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
        }

        /// <summary>
        /// Maps raw 0–4096 to a 0–100 percentage, inverted when SwapInputPitch is 0. Example: with
        /// swap 0, raw 1024 gives 3072·100/4096 = 75, and otherwise it gives 25.
        /// </summary>
        private static double RawToXValue2(int raw) =>
            Properties.Settings.Default.SwapInputPitch == 0 ? (4096 - raw) * 100.0 / 4096 : raw * 100.0 / 4096;

        /// <summary>
        /// Values between 47 and 53 count as centered and empty both bars. Below 47, the low bar
        /// fills toward 0: game 23.5 gives Remap(23.5, 0, 47, 100, 0) = 50. Above 53, the high bar
        /// fills, so game 76.5 also gives 50.
        /// </summary>
        private void DriveSymmetricBars(double game, System.Windows.Controls.ProgressBar barLow, System.Windows.Controls.ProgressBar barHigh)
        {
            const double Lo = 47, Hi = 53;
            if (game <= Lo)       { barHigh.Value = 0;  barLow.Value  = Clamp(Remap(game, 0, Lo, 100, 0)); }
            else if (game >= Hi)  { barLow.Value  = 0;  barHigh.Value = Clamp(Remap(game, Hi, 100, 0, 100)); }
            else                  { barLow.Value  = 0;  barHigh.Value = 0; }
        }

        /// <summary>
        /// Linear interpolation without clamping, so inputs outside i0..i1 map beyond o0..o1.
        /// Example: Remap(2048, 0, 4095, 0, 100) is about 50.01.
        /// </summary>
        private static double Remap(double v, double i0, double i1, double o0, double o1) =>
            o0 + (v - i0) * (o1 - o0) / (i1 - i0);

        /// <summary>
        /// Limits a value to 0–100. Example: -3 becomes 0 and 104 becomes 100.
        /// </summary>
        private static double Clamp(double v) => v < 0 ? 0 : v > 100 ? 100 : v;

        /// <summary>
        /// Lets the window be dragged by pressing anywhere on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        /// <summary>
        /// Cleanup runs again from OnClosed. Both steps are repeatable, since stopping a timer and
        /// removing a handler a second time have no effect.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) { Cleanup(); Close(); }
        /// <summary>
        /// OnClosed handles every close path, including Back and Next, so the yoke always gets the
        /// end signal.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Cleanup();
            CommandBridge.YokeCalibrationSend("YokeCalibrationHasEnded");
            base.OnClosed(e);
        }

        /// <summary>
        /// Stops all three timers and detaches the bridge handlers, so no late samples or commands
        /// reach a closed window.
        /// </summary>
        private void Cleanup()
        {
            _pollTimer?.Stop(); _countdownTimer?.Stop(); _renderTimer?.Stop();
            CommandBridge.YokeCalibrationValue -= OnCalibValue;
            CommandBridge.SkipPanelCheckBox    -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox    -= BackPanelBox;
            StopAllAnims(true);
        }

        /// <summary>
        /// Raised by OnPropertyChanged for the bound display properties.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the name if none is passed, but every setter here passes
        /// nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
