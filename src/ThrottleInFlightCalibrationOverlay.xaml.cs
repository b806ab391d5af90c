/*
 * Runs a step-by-step calibration wizard window for a throttle lever and a mixture lever. It
 * records each lever's raw reading at its minimum and maximum and saves the four values to
 * application settings. Raw readings arrive through CommandBridge events, are remapped to 0–100
 * with the saved range, and are smoothed by a 16 ms render timer that feeds the bound
 * current/min/max properties and bars. A 100 ms poll timer watches the active lever: it waits for
 * a movement, then for a stretch of stillness, then runs a three-second countdown that records the
 * value and advances the step. A first-time run does two passes, the first with live figures
 * hidden, and averages them; otherwise it is a single recalibration pass.
 */
using RenneRia;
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
    public partial class ThrottleInFlightCalibrationOverlay : Window, System.ComponentModel.INotifyPropertyChanged
    {
        // ── Wizard steps ──────────────────────────────────────────────────────────
        private enum CalibStep { Idle, ThrottleMin, ThrottleMax, MixtureMin, MixtureMax, Done }

        /// <summary>
        /// Window to show again when the user goes back; null when the overlay was opened with the
        /// parameterless constructor, in which case Back just closes.
        /// </summary>
        private readonly System.Windows.Window? _previousOverlay;

        // Calibration storage
        private int _throttleMinValue;
        /// <summary>
        /// Raw device readings captured by RecordAndAdvance, one per step. In the second pass of a
        /// first-time run they are averaged with the pass-1 copies below before SaveValues writes
        /// them.
        /// </summary>
        private int _throttleMaxValue;
        private int _mixtureMinValue;
        private int _mixtureMaxValue;

        // Pass 1 results (for averaging after Pass 2)
        private int _p1ThrottleMin;
        /// <summary>
        /// Snapshot of the pass-1 readings, taken in HandleDone before pass 2 overwrites the four
        /// storage fields.
        /// </summary>
        private int _p1ThrottleMax;
        private int _p1MixtureMin;
        private int _p1MixtureMax;

        // Last raw values received from device
        private int _lastThrottleRaw = 0;
        /// <summary>
        /// Latest raw readings from THRCalibrationValue; the poll loop and RecordAndAdvance read
        /// these, never the smoothed display values.
        /// </summary>
        private int _lastMixtureRaw = 0;

        // Motion detection
        private const int MOVE_THRESHOLD = 150;
        /// <summary>
        /// Largest change between two consecutive polls that still counts as holding still once the
        /// first movement has been seen.
        /// </summary>
        private const int STILL_SPREAD = 20;
        /// <summary>
        /// At the 100 ms poll interval, 30 still ticks means about three seconds without movement
        /// before the countdown starts.
        /// </summary>
        private const int STILL_TICKS = 30;

        // Countdown
        private DateTime _countdownStart;
        /// <summary>
        /// Length of the recording countdown, measured against the wall clock from _countdownStart.
        /// </summary>
        private const int COUNTDOWN_SECS = 3;

        // ── Timers ───────────────────────────────────────────────────────────────
        private readonly DispatcherTimer _pollTimer;
        /// <summary>
        /// The countdown timer ticks every 100 ms but only updates the UI when the whole number of
        /// remaining seconds changes.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;
        /// <summary>
        /// The render timer runs at 16 ms, roughly 60 ticks a second, from construction until
        /// Cleanup, independent of the wizard step.
        /// </summary>
        private readonly DispatcherTimer _renderTimer;

        // ── Bindable properties ──────────────────────────────────────────────────
        private double _tCur, _tMin, _tMax;
        /// <summary>
        /// Backing fields for the bound properties; the display values are on a 0–100 scale, not
        /// raw units.
        /// </summary>
        private double _mCur, _mMin, _mMax;

        /// <summary>
        /// Each setter raises PropertyChanged even when the value is unchanged, so bindings refresh
        /// on every render tick.
        /// </summary>
        public double ThrottleCurrentValue { get => _tCur; set { _tCur = value; OnPropertyChanged(); } }
        public double ThrottleMinValue { get => _tMin; set { _tMin = value; OnPropertyChanged(); } }
        public double ThrottleMaxValue { get => _tMax; set { _tMax = value; OnPropertyChanged(); } }
        public double MixtureCurrentValue { get => _mCur; set { _mCur = value; OnPropertyChanged(); } }
        public double MixtureMinValue { get => _mMin; set { _mMin = value; OnPropertyChanged(); } }
        public double MixtureMaxValue { get => _mMax; set { _mMax = value; OnPropertyChanged(); } }

        // ── Session trackers ─────────────────────────────────────────────────────
        private double _tHi = double.MinValue;
        /// <summary>
        /// Trackers start at the opposite extremes so the first smoothed sample replaces both the
        /// low and the high.
        /// </summary>
        private double _tLo = double.MaxValue;
        private double _mHi = double.MinValue;
        private double _mLo = double.MaxValue;

        // ── Smoothing (EMA — same as levers overlay) ─────────────────────────────
        private const double EMA_ALPHA = 0.18;
        /// <summary>
        /// Exponential moving average state; the render tick moves these toward the pending
        /// targets.
        /// </summary>
        private double _smoothThrottle = 0.0;
        private double _smoothMixture = 0.0;
        private double _pendingThrottleCalib = 0.0; // latest calibrated value, written by callbacks, consumed by render
        private double _pendingMixtureCalib = 0.0;

        // ── State ────────────────────────────────────────────────────────────────
        private CalibStep _step = CalibStep.Idle;
        /// <summary>
        /// Set and cleared only by ThrottleCalibration bridge messages; used to decide whether a
        /// disconnect should interrupt the wizard.
        /// </summary>
        private bool _calibrationActive = false;
        /// <summary>
        /// True selects the two-pass flow; Window_Loaded and the intro buttons set it, and
        /// ResetToIdle clears it after a finished run.
        /// </summary>
        private bool _isFirstTime = true;
        /// <summary>
        /// Which pass of a first-time run is in progress: 1 or 2.
        /// </summary>
        private int _currentPass = 1;
        /// <summary>
        /// Set once pass 1 finishes; HandleDone averages only when it is true.
        /// </summary>
        private bool _pass1Complete = false;

        /// <summary>
        /// Poll phase flag: true while waiting for the first clear movement, false while watching
        /// for stillness.
        /// </summary>
        private bool _waitingForMove = true;
        private int _prevRaw = 0;
        private int _stillCount = 0;
        private bool _countingDown = false;
        /// <summary>
        /// Last whole-second value shown, so the countdown tick can skip repeats.
        /// </summary>
        private int _countdownSeconds = COUNTDOWN_SECS;

        /// <summary>
        /// Pulse storyboard fetched in Window_Loaded; it is null before then, hence the
        /// null-conditional calls.
        /// </summary>
        private Storyboard? _sbPulse;

        // ── Constructors ─────────────────────────────────────────────────────────
        public ThrottleInFlightCalibrationOverlay() : this(null) { }

        /// <summary>
        /// InitializeComponent must run first because the later steps use XAML-declared elements
        /// and sizes. The render timer starts at once, while the poll and countdown timers start
        /// only inside active steps.
        /// </summary>
        public ThrottleInFlightCalibrationOverlay(System.Windows.Window? previousOverlay)
        {
            InitializeComponent();
            _previousOverlay = previousOverlay;
            DataContext = this;
            PositionOverlay();

            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _pollTimer.Tick += PollTimer_Tick;

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _countdownTimer.Tick += CountdownTimer_Tick;

            _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _renderTimer.Tick += RenderTimer_Tick;
            _renderTimer.Start();

            SubscribeToEvents();
        }

        // ── CommandBridge subscriptions ───────────────────────────────────────────
        private void SubscribeToEvents()
        {
            // These are static events on CommandBridge, so they keep this window reachable and
            // receiving callbacks until UnsubscribeFromEvents removes every handler.
            CommandBridge.ThrottleCalibration += OnCalibrationModeChanged;
            CommandBridge.THRCalibrationValue += OnCalibrationValueReceived;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.FlightSim += OnFlightSimChanged;
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        /// <summary>
        /// Must remove exactly the handlers added in SubscribeToEvents. Removing a handler that is
        /// not attached is a no-op for C# events, so calling this more than once is harmless.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            CommandBridge.ThrottleCalibration -= OnCalibrationModeChanged;
            CommandBridge.THRCalibrationValue -= OnCalibrationValueReceived;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.FlightSim -= OnFlightSimChanged;
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the body on the window's UI thread and blocks the raising thread
        /// until it finishes. Only a "THR-STD" disconnect during an active calibration changes the
        /// UI; a later reconnect does not re-enable the button here.
        /// </summary>
        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            Dispatcher.Invoke(() =>
            {
                if (deviceName == "THR-STD")
                {
                    if (!isConnected && _calibrationActive)
                    {
                        InstructionTitle.Text = "DEVICE DISCONNECTED";
                        InstructionBody.Text = "Throttle device disconnected.\nPlease check connection and restart calibration.";
                        WizardBtn.IsEnabled = false;
                    }
                }
            });
        }

        /// <summary>
        /// Tracks the bridge's start/end messages; any other command string is only logged.
        /// </summary>
        private void OnCalibrationModeChanged(string command)
        {
            Dispatcher.Invoke(() =>
            {
                System.Diagnostics.Debug.WriteLine($"[ThrottleOverlay] Calibration mode: {command}");
                if (command == "ThrottleCalibrationHasStarted")
                    _calibrationActive = true;
                else if (command == "ThrottleCalibrationHasEnded")
                    _calibrationActive = false;
            });
        }

        /// <summary>
        /// Stores the raw value for the poll loop and refreshes the pending display target; control
        /// names other than "throttle" and "mixture" are ignored.
        /// </summary>
        private void OnCalibrationValueReceived(string control, int raw)
        {
            Dispatcher.Invoke(() =>
            {
                System.Diagnostics.Debug.WriteLine($"[ThrottleOverlay] Calibration value - {control}: {raw}");

                switch (control)
                {
                    case "throttle":
                        _lastThrottleRaw = raw;
                        UpdateThrottleDisplay(raw);
                        break;
                    case "mixture":
                        _lastMixtureRaw = raw;
                        UpdateMixtureDisplay(raw);
                        break;
                }
            });
        }

        /// <summary>
        /// Only logs the simulator name.
        /// </summary>
        private void OnFlightSimChanged(string simVersion)
        {
            Dispatcher.Invoke(() =>
            {
                System.Diagnostics.Debug.WriteLine($"[ThrottleOverlay] Flight sim: {simVersion}");
            });
        }

        /// <summary>
        /// External Skip follows the current state. On the intro it answers No; when Done it moves
        /// to the next overlay; when Idle it starts the steps. In an active step it records the
        /// current raw reading at once, bypassing the stillness and countdown checks.
        /// </summary>
        private void SkipPanelBox(string command)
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
        /// External Back behaves exactly like the Back button, including cleanup and closing.
        /// </summary>
        private void BackPanelBox(string command)
        {
            if (command != "Back") return;
            Dispatcher.Invoke(() => BackButton_Click(null, null));
        }

        /// <summary>
        /// Uses the saved range unless it is unset (max 0) or would divide by zero (max equals
        /// min); otherwise it falls back to 0–4095. Example: min 200, max 3800, raw 2000 gives
        /// (2000−200)×100/3600 = 50. A reversed saved range still maps its min to 0 and its max to
        /// 100.
        /// </summary>
        private void UpdateThrottleDisplay(int raw)
        {
            var settings = Properties.Settings.Default;
            if (settings.ThrottleMax != 0 && settings.ThrottleMax != settings.ThrottleMin)
                _pendingThrottleCalib = Clamp(Remap(raw, settings.ThrottleMin, settings.ThrottleMax, 0, 100));
            else
                _pendingThrottleCalib = Clamp(Remap(raw, 0, 4095, 0, 100));
        }

        /// <summary>
        /// Same mapping as the throttle display, using the mixture settings and the same 0–4095
        /// fallback.
        /// </summary>
        private void UpdateMixtureDisplay(int raw)
        {
            var settings = Properties.Settings.Default;
            if (settings.MixtureMax != 0 && settings.MixtureMax != settings.MixtureMin)
                _pendingMixtureCalib = Clamp(Remap(raw, settings.MixtureMin, settings.MixtureMax, 0, 100));
            else
                _pendingMixtureCalib = Clamp(Remap(raw, 0, 4095, 0, 100));
        }

        // ── Render loop (EMA smoothing) ──────────────────────────────────────────
        private void RenderTimer_Tick(object? sender, EventArgs e)
        {
            // Run EMA on the pending calibrated targets — same pattern as levers overlay
            _smoothThrottle += EMA_ALPHA * (_pendingThrottleCalib - _smoothThrottle);
            // Each 16 ms tick closes 18% of the remaining gap. From 0 toward a target of 100 it
            // reads 18, then 32.76, then about 44.86, and comes within 1 of the target after 24
            // ticks, roughly 0.4 s.
            _smoothMixture += EMA_ALPHA * (_pendingMixtureCalib - _smoothMixture);

            // Push smoothed value to X: reading
            ThrottleCurrentValue = Math.Round(_smoothThrottle);
            // Rounded to whole numbers for display; the unrounded values keep driving the
            // smoothing and the bars.
            MixtureCurrentValue = Math.Round(_smoothMixture);

            // Session min/max
            if (_smoothThrottle < _tLo) { _tLo = _smoothThrottle; ThrottleMinValue = Math.Round(_tLo); }
            // Session extremes follow the smoothed values. After a reset they ramp up from zero,
            // so a render tick before any device data records 0 as the low.
            if (_smoothThrottle > _tHi) { _tHi = _smoothThrottle; ThrottleMaxValue = Math.Round(_tHi); }
            if (_smoothMixture < _mLo) { _mLo = _smoothMixture; MixtureMinValue = Math.Round(_mLo); }
            if (_smoothMixture > _mHi) { _mHi = _smoothMixture; MixtureMaxValue = Math.Round(_mHi); }

            // The bars take the unrounded smoothed value.
            DriveUnipolarBar(_smoothThrottle, ThrottleBarB);
            DriveUnipolarBar(_smoothMixture, MixtureBarB);
        }

        // ── Poll Timer ───────────────────────────────────────────────────────────
        private void PollTimer_Tick(object? sender, EventArgs e)
        {
            // Raw units of whichever lever the current step is calibrating.
            int raw = CurrentStepRaw();

            // Phase one: nothing happens until a single poll-to-poll jump exceeds 150. Because
            // AdvanceStep resets _prevRaw to 0, a lever already resting above 150 counts as moved
            // on the first poll of a step.
            if (_waitingForMove)
            {
                if (Math.Abs(raw - _prevRaw) > MOVE_THRESHOLD)
                {
                    _waitingForMove = false;
                    _prevRaw = raw;
                    _stillCount = 0;
                    ShowStatusOnly("Hold still…");
                }
                else
                {
                    _prevRaw = raw;
                }
                return;
            }

            // Phase two: a change of more than 20 between polls is treated as motion and restarts
            // the stillness count.
            bool moving = Math.Abs(raw - _prevRaw) > STILL_SPREAD;
            _prevRaw = raw;

            if (moving)
            {
                // Movement during the countdown cancels it and restores the full three seconds, so
                // a reading is only recorded after an uninterrupted countdown.
                if (_countingDown)
                {
                    _countdownTimer.Stop();
                    _countingDown = false;
                    _countdownSeconds = COUNTDOWN_SECS;
                    HideCountdownUI();
                }
                _stillCount = 0;
                ShowStatusOnly("Hold still…");
                return;
            }

            // The poll keeps running during the countdown only to detect movement; it does not
            // count ticks then.
            if (_countingDown) return;

            // Example: with the lever steady, the 30th consecutive still poll, about 3 s after the
            // movement settles, starts the countdown.
            _stillCount++;
            if (_stillCount >= STILL_TICKS)
                StartCountdown();
        }

        private int CurrentStepRaw()
        {
            // Idle and Done have no lever of their own and fall back to the throttle reading.
            return _step switch
            {
                CalibStep.ThrottleMin => _lastThrottleRaw,
                CalibStep.ThrottleMax => _lastThrottleRaw,
                CalibStep.MixtureMin => _lastMixtureRaw,
                CalibStep.MixtureMax => _lastMixtureRaw,
                _ => _lastThrottleRaw
            };
        }

        // ── Countdown ────────────────────────────────────────────────────────────
        private void StartCountdown()
        {
            // Resets the displayed seconds and stamps the start time before showing "3" and
            // starting the tick timer.
            _countingDown = true;
            _countdownSeconds = COUNTDOWN_SECS;
            _countdownStart = DateTime.Now;
            ShowCountdownUI(COUNTDOWN_SECS);
            _countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            // The elapsed time is taken from the wall clock, so late ticks do not slow the
            // countdown. Example: 1.4 s elapsed floors to 1, leaving 2.
            int elapsed = (int)Math.Floor((DateTime.Now - _countdownStart).TotalSeconds);
            int remaining = Math.Max(0, COUNTDOWN_SECS - elapsed);

            // Most 100 ms ticks see the same whole second and return here; the first tick sees 3,
            // which matches the reset value.
            if (remaining == _countdownSeconds)
                return;

            _countdownSeconds = remaining;

            // The third whole second brings remaining to 0, which stops the timer and records the
            // value.
            if (remaining > 0)
                ShowCountdownUI(remaining);
            else
            {
                _countdownTimer.Stop();
                _countingDown = false;
                RecordAndAdvance();
            }
        }

        /// <summary>
        /// Captures the latest raw reading at the moment of the call, whether reached from the
        /// countdown or from an external Skip; Idle and Done record nothing.
        /// </summary>
        private void RecordAndAdvance()
        {
            switch (_step)
            {
                case CalibStep.ThrottleMin: _throttleMinValue = _lastThrottleRaw; break;
                case CalibStep.ThrottleMax: _throttleMaxValue = _lastThrottleRaw; break;
                case CalibStep.MixtureMin: _mixtureMinValue = _lastMixtureRaw; break;
                case CalibStep.MixtureMax: _mixtureMaxValue = _lastMixtureRaw; break;
            }
            AdvanceStep();
        }

        // ── Step progression ─────────────────────────────────────────────────────
        private void AdvanceStep()
        {
            // Stops every timer and animation and resets the motion-detection state before
            // changing the step. This keeps stale ticks from the previous step from recording into
            // the new one.
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StopAllAnims();
            HideCountdownUI();
            _countingDown = false;

            _waitingForMove = true;
            _stillCount = 0;
            _prevRaw = 0;

            // Steps run in a fixed order; Done has no successor and stays Done.
            _step = _step switch
            {
                CalibStep.Idle => CalibStep.ThrottleMin,
                CalibStep.ThrottleMin => CalibStep.ThrottleMax,
                CalibStep.ThrottleMax => CalibStep.MixtureMin,
                CalibStep.MixtureMin => CalibStep.MixtureMax,
                CalibStep.MixtureMax => CalibStep.Done,
                _ => CalibStep.Done
            };

            ApplyStepUI();
        }

        // ── UI per step ──────────────────────────────────────────────────────────
        private void ApplyStepUI()
        {
            // Only changes the Next button's styling; the button is enabled in every step.
            SetNextButtonEnabled(_step == CalibStep.Done);

            switch (_step)
            {
                case CalibStep.Idle:
                    InstructionTitle.Text = "CALIBRATION WIZARD";
                    // The body text depends on the pass; a non-first-time run shows the
                    // recalibrate prompt.
                    if (_isFirstTime && _currentPass == 1)
                        InstructionBody.Text = "Pass 1 of 2 — Blind calibration.\nPress START and follow the steps.\nLive data is hidden for this pass.";
                    else if (_isFirstTime && _currentPass == 2)
                        InstructionBody.Text = "Pass 2 of 2 — Verification.\nRepeat the same motions.\nLive data is now visible.";
                    else
                        InstructionBody.Text = "Press RECALIBRATE to begin.\nFollow each step to set the full axis range.";

                    // Re-enabling the wizard button here also clears a disable left by a device
                    // disconnect.
                    WizardBtn.Content = _isFirstTime ? (_currentPass == 1 ? "▶   CALIBRATE — PASS 1" : "▶   CALIBRATE — PASS 2") : "▶   RECALIBRATE";
                    WizardBtn.IsEnabled = true;
                    SetBtnBlue();
                    ResetDots();
                    StopAllAnims();
                    HideCountdownUI();
                    break;

                // Each active step disables the wizard button, sets its step dots and glow, starts
                // the pulse, and starts polling; the step then advances only through the countdown
                // or Skip.
                case CalibStep.ThrottleMin:
                    InstructionTitle.Text = "STEP 1 — THROTTLE IDLE";
                    InstructionBody.Text = "Pull the THROTTLE lever fully back\n(idle / minimum position), then hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotActive(Dot1);
                    SetGlow("#15FFB74D");
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Pull THROTTLE to IDLE then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.ThrottleMax:
                    InstructionTitle.Text = "STEP 2 — THROTTLE FULL";
                    InstructionBody.Text = "Push the THROTTLE lever fully forward\n(full power / maximum), then hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotDone(Dot1);
                    SetDotActive(Dot2);
                    SetGlow("#15FFB74D");
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push THROTTLE to FULL then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.MixtureMin:
                    InstructionTitle.Text = "STEP 3 — MIXTURE LEAN";
                    InstructionBody.Text = "Pull the MIXTURE lever fully back\n(full lean / cut-off), then hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotDone(Dot2);
                    SetDotActive(Dot3);
                    SetGlow("#1564B5F6");
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Pull MIXTURE to FULL LEAN then hold still…");
                    _pollTimer.Start();
                    break;

                case CalibStep.MixtureMax:
                    InstructionTitle.Text = "STEP 4 — MIXTURE RICH";
                    InstructionBody.Text = "Push the MIXTURE lever fully forward\n(full rich), then hold still.";
                    WizardBtn.Content = "Waiting…";
                    WizardBtn.IsEnabled = false;
                    SetDotDone(Dot3);
                    SetDotActive(Dot4);
                    SetGlow("#1564B5F6");
                    _sbPulse?.Begin(this, true);
                    ShowStatusOnly("Push MIXTURE to FULL RICH then hold still…");
                    _pollTimer.Start();
                    break;

                // Marks the final dots complete and hands off to HandleDone, which decides between
                // pass 2 and saving.
                case CalibStep.Done:
                    SetDotDone(Dot4);
                    SetDotDone(DotDone);
                    DotDone.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    HandleDone();
                    break;
            }
        }

        /// <summary>
        /// Pass 1 of a first-time run only snapshots the readings and chains into pass 2 after the
        /// success animation. Every other finish saves, then chains into ResetToIdle.
        /// </summary>
        private void HandleDone()
        {
            if (_isFirstTime && _currentPass == 1)
            {
                _p1ThrottleMin = _throttleMinValue;
                _p1ThrottleMax = _throttleMaxValue;
                _p1MixtureMin = _mixtureMinValue;
                _p1MixtureMax = _mixtureMaxValue;
                _pass1Complete = true;

                SuccessTitle.Text = "PASS 1 COMPLETE";
                SuccessBody.Text = "Great! Now repeat the same motions\nwith live data visible.";
                ShowSuccessOverlay(() => StartPass2());
            }
            else
            {
                if (_isFirstTime && _pass1Complete)
                {
                    // Average both passes
                    _throttleMinValue = (_throttleMinValue + _p1ThrottleMin) / 2;
                    // Integer division truncates: pass-1 min 1001 and pass-2 min 1004 give
                    // (1004+1001)/2 = 1002.
                    _throttleMaxValue = (_throttleMaxValue + _p1ThrottleMax) / 2;
                    _mixtureMinValue = (_mixtureMinValue + _p1MixtureMin) / 2;
                    _mixtureMaxValue = (_mixtureMaxValue + _p1MixtureMax) / 2;
                }

                // Saving only happens here, so closing the window mid-run leaves the stored
                // calibration unchanged.
                SaveValues();

                SuccessTitle.Text = "CALIBRATION COMPLETE";
                SuccessBody.Text = "Throttle and Mixture axes registered.";
                ShowSuccessOverlay(() => ResetToIdle());
            }
        }

        /// <summary>
        /// Keeps _isFirstTime true so the Idle step shows the pass-2 text and HandleDone averages.
        /// It also makes the live statistics visible, since pass 2 is the verification pass.
        /// </summary>
        private void StartPass2()
        {
            _currentPass = 2;
            _step = CalibStep.Idle;
            _waitingForMove = true;
            _stillCount = 0;
            _prevRaw = 0;

            ResetDots();
            StopAllAnims();
            SetStatsVisibility(true);
            UpdatePassPills();
            ApplyStepUI();
        }

        /// <summary>
        /// Ends the two-pass flow for this window: clearing _isFirstTime makes any further run from
        /// Idle a single recalibration pass.
        /// </summary>
        private void ResetToIdle()
        {
            CommandBridge.ThrottleCalibrationSend("ThrottleCalibrationHasEnded");
            _step = CalibStep.Idle;
            _currentPass = 1;
            _pass1Complete = false;
            _isFirstTime = false;
            SetStatsVisibility(true);
            if (PassIndicator is not null) PassIndicator.Visibility = Visibility.Collapsed;
            ApplyStepUI();
        }

        /// <summary>
        /// Persists the raw min/max pairs and marks the throttle as calibrated, so the next opening
        /// skips the intro unless the user asks for a two-pass run.
        /// </summary>
        private void SaveValues()
        {
            Properties.Settings s = Properties.Settings.Default;
            s.ThrottleMin = _throttleMinValue;
            s.ThrottleMax = _throttleMaxValue;
            s.MixtureMin = _mixtureMinValue;
            s.MixtureMax = _mixtureMaxValue;
            s.ThrottleHasCalibrated = true;
            s.ThrottleIsFirstTimeCalib = false;
            s.Save();

            System.Diagnostics.Debug.WriteLine($"Throttle Saved - Min: {_throttleMinValue}, Max: {_throttleMaxValue}");
            System.Diagnostics.Debug.WriteLine($"Mixture Saved - Min: {_mixtureMinValue}, Max: {_mixtureMaxValue}");
        }

        private void PositionOverlay()
        {
            // Picks the first non-primary screen when there is one, otherwise the primary screen,
            // and places the window 20 units from its working area's bottom-right corner.
            var allScreens = System.Windows.Forms.Screen.AllScreens;
            var targetScreen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in allScreens) if (!s.Primary) { targetScreen = s; break; }
            var workingArea = targetScreen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in device pixels, so it is divided by the DPI scale to get WPF units.
            // Example: right edge 3840 px at scale 1.5 is 2560, so a 400-wide window gets Left =
            // 2140.
            Left = workingArea.Right / dpi.DpiScaleX - Width - 20;
            Top = workingArea.Bottom / dpi.DpiScaleY - Height - 20;
        }

        // ── Overlay events ───────────────────────────────────────────────────────
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["FadeIn"])?.Begin(this);
            // The pulse storyboard only becomes available here, which is why step UI before Loaded
            // cannot start it.
            _sbPulse = (Storyboard)Resources["PulseGlow"];

            // Announces the start of calibration and asks for a simulator check before deciding
            // which panel to show.
            CommandBridge.ThrottleCalibrationSend("ThrottleCalibrationHasStarted");
            CommandBridge.flightSimChecker("CHECK");

            var settings = Properties.Settings.Default;

            // A first-time flow is used when the throttle was never calibrated or when the
            // two-pass flag is still set from an earlier choice.
            if (!settings.ThrottleHasCalibrated)
                _isFirstTime = true;
            else if (settings.ThrottleIsFirstTimeCalib)
                _isFirstTime = true;
            else
                _isFirstTime = false;

            if (_isFirstTime)
            {
                _currentPass = 1;
                _pass1Complete = false;
                ShowIntroPanel();
            }
            else
            {
                _currentPass = 1;
                _pass1Complete = false;
                EnterMainPanel();
            }
        }

        /// <summary>
        /// The intro wording depends on whether a calibration has ever been saved.
        /// </summary>
        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;

            bool hasBeenCalibrated = Properties.Settings.Default.ThrottleHasCalibrated;
            if (!hasBeenCalibrated)
            {
                IntroQuestionText.Text = "Is this your first time calibrating your throttle?";
                IntroSubText.Text = "First-time calibration runs a guided 2-pass setup to ensure accurate throttle and mixture ranges.";
            }
            else
            {
                IntroQuestionText.Text = "Would you like to run a first-time 2-pass calibration,\nor a standard recalibrate?";
                IntroSubText.Text = "2-pass runs blind first, then shows live data to verify accuracy.";
            }
        }

        /// <summary>
        /// Persisting the flag makes a two-pass run resume as two-pass if the window is reopened
        /// before it is saved.
        /// </summary>
        private void IntroYes_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ThrottleIsFirstTimeCalib = true;
            Properties.Settings.Default.Save();
            _isFirstTime = true;
            _currentPass = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        /// <summary>
        /// Clears the persisted two-pass flag and enters single-pass recalibration.
        /// </summary>
        private void IntroNo_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ThrottleIsFirstTimeCalib = false;
            Properties.Settings.Default.Save();
            _isFirstTime = false;
            _currentPass = 1;
            _pass1Complete = false;
            EnterMainPanel();
        }

        /// <summary>
        /// Entering the main panel always restarts at Idle with cleared session trackers and
        /// smoothing.
        /// </summary>
        private void EnterMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;

            WizardBtn.Content = _isFirstTime ? "▶   CALIBRATE" : "▶   RECALIBRATE";

            // Statistics are hidden only for pass 1 of a first-time run. A normal recalibration or
            // pass 2 shows them.
            bool showStats = !_isFirstTime || _currentPass == 2;
            SetStatsVisibility(showStats);

            PassIndicator.Visibility = _isFirstTime ? Visibility.Visible : Visibility.Collapsed;
            if (_isFirstTime)
                UpdatePassPills();

            _step = CalibStep.Idle;
            // Clearing here also zeroes the smoothing, so the bars ramp up from 0 again.
            ResetSessionTrackers();
            ApplyStepUI();
        }

        /// <summary>
        /// Collapses or shows all four statistics elements together.
        /// </summary>
        private void SetStatsVisibility(bool visible)
        {
            var v = visible ? Visibility.Visible : Visibility.Collapsed;
            StatsHeaderRow.Visibility = v;
            ThrottleRow.Visibility = v;
            MixtureRow.Visibility = v;
            StatsDivider.Visibility = v;
        }

        /// <summary>
        /// Pass pills only reflect _currentPass; pass 1 highlights the first pill and pass 2
        /// restyles both.
        /// </summary>
        private void UpdatePassPills()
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
        /// Same extremes as the field initialisers, so the next render tick replaces both trackers.
        /// </summary>
        private void ResetSessionTrackers()
        {
            _tHi = double.MinValue;
            _tLo = double.MaxValue;
            _mHi = double.MinValue;
            _mLo = double.MaxValue;
            _smoothThrottle = 0;
            _pendingThrottleCalib = 0;
            _smoothMixture = 0;
            _pendingMixtureCalib = 0;
        }

        /// <summary>
        /// Reuses the countdown container for a plain status message, hiding the bar, ring and
        /// digit.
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
        /// The last second switches all three countdown elements to a second colour.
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

            var color = seconds <= 1
                ? Color.FromRgb(76, 175, 80)
                : Color.FromRgb(255, 193, 7);
            CountdownRing.BorderBrush = new SolidColorBrush(color);
            CountdownDigit.Foreground = new SolidColorBrush(color);
            CountdownBar.Foreground = new SolidColorBrush(color);
        }

        private void HideCountdownUI() => CountdownContainer.Visibility = Visibility.Collapsed;

        /// <summary>
        /// The overlay is made non-hit-testable before animating, so it does not block clicks while
        /// it plays.
        /// </summary>
        private void ShowSuccessOverlay(Action? afterAction)
        {
            SuccessOverlay.IsHitTestVisible = false;
            ((Storyboard)Resources["SuccessPop"])?.Begin(this);

            var fadeOut = (Storyboard)Resources["SuccessFadeOut"];
            // The storyboard is a shared resource, so the handler removes itself after one
            // completion to avoid running earlier follow-up actions again.
            fadeOut.Completed += Handler;
            fadeOut?.Begin(this);

            void Handler(object? s, EventArgs e)
            {
                fadeOut.Completed -= Handler;
                SuccessOverlay.Opacity = 0;
                // The follow-up action runs only after the fade-out finishes, which chains pass 2
                // or the reset after the animation.
                afterAction?.Invoke();
            }
        }

        /// <summary>
        /// Abandons the current run, discarding pass-1 progress, and returns to the intro question.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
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
        /// The wizard button only starts a run from Idle; in other steps it is disabled anyway.
        /// </summary>
        private void WizardActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_step == CalibStep.Idle)
                AdvanceStep();
        }

        /// <summary>
        /// Cleanup runs before the previous overlay is shown, so this window stops receiving bridge
        /// events either way.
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
            else
                Close();
        }

        /// <summary>
        /// This overlay is passed as the next overlay's previous window and hidden rather than
        /// closed, so it can be shown again.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            Cleanup();
            var nextOverlay = new FlapsOverlay(this);
            nextOverlay.Show();
            Hide();
        }

        /// <summary>
        /// Despite the parameter name, this always enables the button and switches between two
        /// styles.
        /// </summary>
        private void SetNextButtonEnabled(bool done)
        {
            NextBtn.IsEnabled = true;
            if (done)
            {
                NextBtn.Background = new LinearGradientBrush(Color.FromRgb(46, 125, 50), Color.FromRgb(27, 94, 32), 0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            else
            {
                NextBtn.Background = new LinearGradientBrush(Color.FromRgb(21, 101, 192), Color.FromRgb(13, 71, 161), 0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255));
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────────────
        private void StopAllAnims()
        {
            // Stopping the storyboard does not reset the glow, so its opacity is zeroed
            // explicitly.
            _sbPulse?.Stop(this);
            InstructionGlow.Opacity = 0;
        }

        /// <summary>
        /// Restores the idle style and enables the wizard button.
        /// </summary>
        private void SetBtnBlue()
        {
            WizardBtn.Background = new LinearGradientBrush(Color.FromRgb(21, 101, 192), Color.FromRgb(13, 71, 161), 0);
            WizardBtn.IsEnabled = true;
        }

        /// <summary>
        /// The hex string must parse as a colour; ColorConverter throws on an invalid one.
        /// </summary>
        private void SetGlow(string hex) => GlowBrush.Color = (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// All five dots share one pending fill brush and one pending stroke brush.
        /// </summary>
        private void ResetDots()
        {
            var pending = new SolidColorBrush(Color.FromArgb(43, 255, 255, 255));
            var pendingStroke = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
            Dot1.Fill = Dot2.Fill = Dot3.Fill = Dot4.Fill = DotDone.Fill = pending;
            Dot1.Stroke = Dot2.Stroke = Dot3.Stroke = Dot4.Stroke = DotDone.Stroke = pendingStroke;
        }

        /// <summary>
        /// Only the fill changes; the stroke keeps the pending style until SetDotDone.
        /// </summary>
        private static void SetDotActive(Ellipse dot) =>
            dot.Fill = new SolidColorBrush(Color.FromRgb(255, 193, 7));

        private static void SetDotDone(Ellipse dot)
        {
            dot.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            dot.Stroke = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }

        /// <summary>
        /// Values of 3 or less show as an empty bar, so small resting noise near zero does not
        /// light it.
        /// </summary>
        private void DriveUnipolarBar(double value, ProgressBar bar)
        {
            bar.Value = value <= 3.0 ? 0.0 : Clamp(value);
        }

        /// <summary>
        /// Left-dragging anywhere that passes the event lets the borderless window move.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        /// <summary>
        /// Cleanup runs before Close; OnClosed calls it again, which only re-stops timers and
        /// re-removes handlers.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) { Cleanup(); Close(); }

        /// <summary>
        /// Stops all three timers and the pulse, then detaches every bridge handler; the null
        /// checks cover timers that were never created.
        /// </summary>
        private void Cleanup()
        {
            _pollTimer?.Stop();
            _countdownTimer?.Stop();
            _renderTimer?.Stop();
            StopAllAnims();
            UnsubscribeFromEvents();
        }

        /// <summary>
        /// Every close path ends here and tells the bridge that calibration has ended, including
        /// closes from Back or external Back.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Cleanup();
            CommandBridge.ThrottleCalibrationSend("ThrottleCalibrationHasEnded");
            base.OnClosed(e);
        }

        /// <summary>
        /// Linear remap; callers guard against i0 equal to i1, which would divide by zero.
        /// </summary>
        private static double Remap(double v, double i0, double i1, double o0, double o1)
            => o0 + (v - i0) * (o1 - o0) / (i1 - i0);

        /// <summary>
        /// Limits display values to 0–100.
        /// </summary>
        private static double Clamp(double v) => v < 0 ? 0 : v > 100 ? 100 : v;

        // ── INotifyPropertyChanged ───────────────────────────────────────────────
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the change
        /// for itself.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
