/*
 * Runs one step of a multi-window calibration flow for a Hobbs meter. The intro panel leads to a
 * timed sequence: it waits about 0.9 s, fills a progress bar, and then, once the HBM device is
 * reported connected, plays a three-step countdown and shows a success overlay. Device events from
 * the static CommandBridge are subscribed in the constructor and run on the UI thread. They update
 * the shared flags _isHbmConnected and _calibrationComplete, which the progress timer also reads,
 * so whichever comes second of the bar finishing or a connect/ready event triggers the link.
 * Separately, the user picks engine or electrical power mode, which is sent to the device at once
 * and written to application settings on SAVE.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class HobbsMeterCalibrationOverlay : Window
    {
        /// <summary>
        /// Window to show again when the user goes back. It is null when the parameterless
        /// constructor was used, and then Back returns to the intro panel instead.
        /// </summary>
        private readonly Window _previousOverlay;

        /// <summary>
        /// One-shot delay of CONNECT_DELAY_MS that moves from the "reading device" message to
        /// scanning and starts the bar.
        /// </summary>
        private DispatcherTimer _connectTimer;
        /// <summary>
        /// Ticks every PROGRESS_INTERVAL ms, advancing _progressValue until it reaches 100; a new
        /// timer is created for each run.
        /// </summary>
        private DispatcherTimer _progressTimer;
        private DispatcherTimer _countdownTimer;

        /// <summary>
        /// Percent 0–100 of the bar, also used by the device handlers as the phase marker: 0 before
        /// the bar starts, between 0 and 100 while scanning, and 100 once the bar has finished.
        /// </summary>
        private double _progressValue = 0;
        /// <summary>
        /// Percent added per tick. Since 100 / 1.4 ≈ 71.4, the 72nd tick reaches 100.8, which is
        /// clamped to 100. At 40 ms per tick the bar takes about 2.9 s (72 × 40 = 2880 ms), on top
        /// of the 900 ms connect delay.
        /// </summary>
        private const double PROGRESS_STEP = 1.4;
        private const double PROGRESS_INTERVAL = 40;

        private const double CONNECT_DELAY_MS = 900;
        /// <summary>
        /// First number shown by the countdown. ShowCountdownNumber decrements it after each pop,
        /// so a start of 3 gives three pops before success.
        /// </summary>
        private int _countdownValue = 3;
        /// <summary>
        /// Holds "Engine" or "Electrical" once a mode button is clicked. Empty means nothing has
        /// been chosen yet, which SAVE rejects.
        /// </summary>
        private string _selectedPowerMode = "";
        /// <summary>
        /// Whole hours taken from the runtime slider and echoed in RuntimeValueLabel.
        /// </summary>
        private int _hobbsRuntime = 0;
        /// <summary>
        /// Pixel width of ProgressFill at 100%; at 50% the fill is 135 wide.
        /// </summary>
        private const double PROGRESS_BAR_MAX = 270;

        /// <summary>
        /// Set by connection and ready events. It is read when the bar completes to choose between
        /// linking now and waiting.
        /// </summary>
        private bool _isHbmConnected = false;
        /// <summary>
        /// Latch that makes OnDeviceLinked act once per run and stops later engine-on events from
        /// rewriting the text; ResetCalibrationUI clears it.
        /// </summary>
        private bool _calibrationComplete = false;

        /// <summary>
        /// Four looks for the indicator dot, ring and label; SetIndicatorState maps each one to
        /// brushes and text.
        /// </summary>
        private enum IndicatorState { Idle, Scanning, SignalFound, Calibrated }

        /// <summary>
        /// With no previous window, Back falls back to the intro panel rather than closing.
        /// </summary>
        public HobbsMeterCalibrationOverlay() : this(null) { }

        public HobbsMeterCalibrationOverlay(Window previousOverlay)
        {
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;

            // Reset button states
            EnginePoweredBtn.IsEnabled = true;
            ElectricalPoweredBtn.IsEnabled = true;
            SaveHobbsBtn.IsEnabled = true;

            // Subscribe to HBM_STD device events
            SubscribeToHbmEvents();
        }

        // =====================================================
        // BUTTON STATE MANAGEMENT
        // =====================================================
        private void DisableClickedButtonEnableOther(string clickedMode)
        {
            // Any value other than "Engine" or "Electrical" leaves both buttons as they are. The
            // chosen mode's button is disabled while the other stays available, so the user can
            // switch modes.
            if (clickedMode == "Engine")
            {
                EnginePoweredBtn.IsEnabled = false;
                ElectricalPoweredBtn.IsEnabled = true;
            }
            else if (clickedMode == "Electrical")
            {
                EnginePoweredBtn.IsEnabled = true;
                ElectricalPoweredBtn.IsEnabled = false;
            }
        }

        // =====================================================
        // HBM_STD DEVICE EVENT SUBSCRIPTIONS
        // =====================================================
        private void SubscribeToHbmEvents()
        {
            // These CommandBridge events are static, so the handlers keep this window reachable
            // until UnsubscribeFromHbmEvents removes them.
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.HBMState += OnHbmStateChanged;
            CommandBridge.DeviceReady += OnDeviceReady;
            CommandBridge.HobbsMeterStatusSwitch += OnHobbsMeterSwitchChanged;

            Debug.WriteLine("[HOBBS OVERLAY] Subscribed to HBM_STD events");
        }

        private void UnsubscribeFromHbmEvents()
        {
            // Removing a handler that is not subscribed does nothing, so running this more than
            // once is harmless, as happens when CloseButton_Click is followed by OnClosed.
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.HBMState -= OnHbmStateChanged;
            CommandBridge.DeviceReady -= OnDeviceReady;
            CommandBridge.HobbsMeterStatusSwitch -= OnHobbsMeterSwitchChanged;

            Debug.WriteLine("[HOBBS OVERLAY] Unsubscribed from HBM_STD events");
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Invoke runs the body on this window's UI thread and blocks the caller until it
            // finishes, so fields and controls are touched from one thread whichever thread raised
            // the event.
            Dispatcher.Invoke(() =>
            {
                // Either device name counts as the Hobbs link. A disconnect only clears the flag
                // and does not undo a link already made.
                if (deviceName == "CMP-STD" || deviceName == "HBM-STD")
                {
                    _isHbmConnected = isConnected;

                    Debug.WriteLine($"[HOBBS OVERLAY] Device {deviceName} connection status: {isConnected}");

                    // If the bar has already finished and the run was left waiting, this connect
                    // completes it. Before that point, OnProgressComplete reads the flag instead.
                    if (isConnected && _progressValue >= 100)
                    {
                        OnDeviceLinked();
                    }
                }
            });
        }

        private void OnDeviceReady()
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine("[HOBBS OVERLAY] Device ready signal received");
                // A ready signal counts as connected without any name check, and follows the same
                // finish-or-wait rule as a connect event.
                _isHbmConnected = true;

                if (_progressValue >= 100)
                {
                    OnDeviceLinked();
                }
            });
        }

        private void OnHbmStateChanged(int state)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[HOBBS OVERLAY] HBM State changed: {(state == 1 ? "Engine ON" : "Engine OFF")}");

                // Reacts only while the bar is moving. Before start (0) or after the bar finishes
                // (100), the state is logged and ignored; state 1 is logged as engine on and any
                // other value as off.
                if (_progressValue < 100 && _progressValue > 0)
                {
                    if (state == 1 && !_calibrationComplete)
                    {
                        Debug.WriteLine("[HOBBS OVERLAY] Engine signal detected during calibration");
                        SetIndicatorState(IndicatorState.SignalFound);
                        SetInstructionText("SIGNAL FOUND", "Engine pulse detected.\nSynchronizing runtime counters...");
                    }
                }
            });
        }

        private void OnHobbsMeterSwitchChanged(int state)
        {
            Dispatcher.Invoke(() =>
            {
                // The switch state is only logged and does not change the overlay.
                Debug.WriteLine($"[HOBBS OVERLAY] Hobbs meter switch state: {(state == 1 ? "ON" : "OFF")}");
            });
        }

        // =====================================================
        // WINDOW EVENTS
        // =====================================================
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
            // Sent each time the window loads, and sent again whenever a calibration run starts.
            CommandBridge.HBMStateChecker(0);
        }

        /// <summary>
        /// Pressing the left button on any part of the window that passes this event through lets
        /// the user drag the window.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        // =====================================================
        // INTRO PANEL
        // =====================================================
        private void IntroStart_Click(object sender, RoutedEventArgs e)
        {
            // Each START click begins a fresh run, because StartCalibrationSequence resets the
            // progress, the countdown and the latch.
            ShowMainPanel();
            StartCalibrationSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close also raises OnClosed, which repeats the stop and unsubscribe steps.
            StopAllTimers();
            UnsubscribeFromHbmEvents();
            Close();
        }

        // =====================================================
        // BACK / NEXT
        // =====================================================
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Timers are stopped on both paths, so a run in progress does not keep ticking behind
            // the intro panel or after closing.
            StopAllTimers();

            // RESTORE the previous overlay
            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                Close();
            }
            else
            {
                // Without a previous window the user returns to the intro panel and can press
                // START again, which resets the run.
                ShowIntroPanel();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Unsubscribing before hiding keeps this hidden window from reacting to device events
            // while the MFD overlay, which receives this window, is in front.
            StopAllTimers();
            UnsubscribeFromHbmEvents();
            var mfd = new G1000MFDCalibrationOverlay(this);
            mfd.Show();
            this.Hide();
        }

        // =====================================================
        // HOBBS METER FUNCTIONS (Optional)
        // =====================================================
        private void HobbsRuntimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so 12.9 becomes 12.
            _hobbsRuntime = (int)e.NewValue;
            RuntimeValueLabel.Text = _hobbsRuntime.ToString();
            Debug.WriteLine($"[HOBBS] Runtime target changed to: {_hobbsRuntime} hours");
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Press START to begin the Hobbs meter calibration.\n\n" +
                "The calibration reads the engine-on signal from the HBM-STD device and synchronizes runtime counters. " +
                "No physical input is required.\n\n" +
                "The Hobbs meter will automatically detect engine running status.",
                "Hobbs Meter Calibration Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            // Same handoff as Next, but to the audio panel overlay.
            StopAllTimers();
            UnsubscribeFromHbmEvents();
            var audio = new AudioPanelCalibrationOverlay(this);
            audio.Show();
            this.Hide();
        }

        private void EnginePoweredButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[HOBBS] ENGINE POWERED button clicked");

            // Captured so the 200 ms timer can put the button's own brush back after the green
            // flash.
            var originalColor = EnginePoweredBtn.Background;
            EnginePoweredBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

            var feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            feedbackTimer.Tick += (s, args) =>
            {
                EnginePoweredBtn.Background = originalColor;
                // Stopping inside Tick makes the timer fire only once.
                feedbackTimer.Stop();
            };
            feedbackTimer.Start();

            InstructionTitle.Text = "ENGINE POWERED MODE SELECTED";
            InstructionBody.Text = "Engine powered mode selected.\nPress SAVE to confirm.";
            // The stored mode is what SAVE writes later; the device is told right away, before any
            // save.
            _selectedPowerMode = "Engine";
            DisableClickedButtonEnableOther("Engine");
            CommandBridge.HobbsMeterSwitchSend(1); // 1 = ON (engine powered)
        }

        private void ElectricalPoweredButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[HOBBS] ELECTRICAL POWERED button clicked");

            var originalColor = ElectricalPoweredBtn.Background;
            ElectricalPoweredBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

            var feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            feedbackTimer.Tick += (s, args) =>
            {
                ElectricalPoweredBtn.Background = originalColor;
                feedbackTimer.Stop();
            };
            feedbackTimer.Start();

            InstructionTitle.Text = "ELECTRICAL POWERED MODE SELECTED";
            InstructionBody.Text = "Electrical powered mode selected.\nPress SAVE to confirm.";
            _selectedPowerMode = "Electrical";
            DisableClickedButtonEnableOther("Electrical");
            CommandBridge.HobbsMeterSwitchSend(0); // 0 = OFF (electrical powered)
        }

        private void SaveHobbsButton_Click(object sender, RoutedEventArgs e)
        {
            // With no mode chosen, the button flashes red for 300 ms and the method returns before
            // settings are touched, so nothing is written.
            if (string.IsNullOrEmpty(_selectedPowerMode))
            {
                Debug.WriteLine("[HOBBS] No power mode selected yet");
                SetInstructionText("SELECT MODE", "Please select ENGINE POWERED or ELECTRICAL POWERED mode first.\nThen press SAVE to confirm.");

                var originalColor = SaveHobbsBtn.Background;
                SaveHobbsBtn.Background = new SolidColorBrush(Color.FromArgb(255, 200, 50, 50));
                var flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                flashTimer.Tick += (s, args) =>
                {
                    SaveHobbsBtn.Background = originalColor;
                    flashTimer.Stop();
                };
                flashTimer.Start();
                return;
            }

            Debug.WriteLine($"[HOBBS] SAVE button clicked - Mode: {_selectedPowerMode}");

            var originalBg = SaveHobbsBtn.Background;
            SaveHobbsBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
            var feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            feedbackTimer.Tick += (s, args) =>
            {
                SaveHobbsBtn.Background = originalBg;
                feedbackTimer.Stop();
            };
            feedbackTimer.Start();

            // Writes the mode string to application settings and saves immediately. NextBtn is
            // then enabled, even if no calibration run has finished.
            var settings = RenneRia.Properties.Settings.Default;
            settings.HobbsPowerMode = _selectedPowerMode;
            settings.Save();

            SetInstructionText("SETTINGS SAVED", $"Hobbs meter set to {_selectedPowerMode} powered mode.\nPress NEXT to continue.");
            AnimateGlow(Color.FromArgb(21, 76, 175, 80));
            NextBtn.IsEnabled = true;
        }
        
        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
            // Zero opacity plus no hit testing keeps the success overlay from covering or blocking
            // the intro controls.
            SuccessOverlay.Opacity = 0;
            SuccessOverlay.IsHitTestVisible = false;
        }

        private void ShowMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
        }

        // =====================================================
        // CALIBRATION SEQUENCE
        // =====================================================
        private void StartCalibrationSequence()
        {
            ResetCalibrationUI();
            StartSpinner();
            SetInstructionText("READING DEVICE", "Initializing Hobbs meter connection.\nPlease wait while calibration begins...");
            CommandBridge.HBMStateChecker(0);

            _connectTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(CONNECT_DELAY_MS)
            };
            // Stopping first turns this into a one-shot delay.
            _connectTimer.Tick += (s, e) =>
            {
                _connectTimer.Stop();
                SetIndicatorState(IndicatorState.Scanning);
                SetInstructionText("DETECTING SIGNAL", "Scanning for engine-on pulse from HBM-STD device...");
                ShowProgressBar();
                StartProgressBar();
            };
            _connectTimer.Start();
        }

        private void ResetCalibrationUI()
        {
            // Resets the three values the device handlers read, so a late event from an earlier
            // run cannot finish this one early.
            _progressValue = 0;
            _countdownValue = 3;
            _calibrationComplete = false;

            SetIndicatorState(IndicatorState.Idle);
            ProgressStack.Visibility = Visibility.Collapsed;
            CountdownStack.Visibility = Visibility.Collapsed;
            ProgressFill.Width = 0;
            ProgressLabel.Text = "0%";
            InstructionGlow.Opacity = 0;
            // The glow goes back to the scanning blue at low alpha, and NextBtn stays off until
            // success or a save.
            GlowBrush.Color = Color.FromArgb(21, 100, 181, 246);
            NextBtn.IsEnabled = false;
        }

        private void ShowProgressBar()
        {
            ProgressStack.Visibility = Visibility.Visible;
        }

        private void StartProgressBar()
        {
            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(PROGRESS_INTERVAL)
            };
            _progressTimer.Tick += ProgressTimer_Tick;
            _progressTimer.Start();
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            _progressValue += PROGRESS_STEP;
            // Clamping keeps the fill from passing PROGRESS_BAR_MAX and stops the label at 100%.
            if (_progressValue >= 100) _progressValue = 100;

            // For example, at 42 percent the width is 0.42 × 270 = 113.4 pixels.
            double progressWidth = (_progressValue / 100.0) * PROGRESS_BAR_MAX;
            ProgressFill.Width = progressWidth;
            // The cast truncates, so after three ticks 4.2 shows as "4%".
            ProgressLabel.Text = $"{(int)_progressValue}%";

            if (_progressValue >= 100)
            {
                // The timer is stopped before OnProgressComplete so the completion path runs only
                // once per run.
                _progressTimer.Stop();
                ProgressStack.Visibility = Visibility.Collapsed;
                StopSpinner();
                OnProgressComplete();
            }
        }

        private void OnProgressComplete()
        {
            // Either links now, or leaves the run waiting until OnDeviceConnectionStatus or
            // OnDeviceReady sees _progressValue at 100.
            if (_isHbmConnected)
            {
                OnDeviceLinked();
            }
            else
            {
                SetInstructionText("WAITING FOR DEVICE", "Waiting for HBM-STD device connection...");
                SetIndicatorState(IndicatorState.Scanning);
            }
        }

        /// <summary>
        /// This can be reached more than once, from the bar finishing and from later connection or
        /// ready events. Only the first call in a run starts the countdown at 3.
        /// </summary>
        private void OnDeviceLinked()
        {
            if (_calibrationComplete) return;
            _calibrationComplete = true;
            SetIndicatorState(IndicatorState.SignalFound);
            SetInstructionText("SYNCING METER", "Engine signal detected. Synchronizing runtime counters...");
            AnimateGlow(Color.FromArgb(21, 100, 181, 246));

            // The countdown starts at 3 here each time a run links, whatever value an earlier run
            // left behind.
            CountdownStack.Visibility = Visibility.Visible;
            _countdownValue = 3;
            ShowCountdownNumber(_countdownValue);
        }

        private void ShowCountdownNumber(int number)
        {
            CountdownNumber.Text = number.ToString();
            // FindResource returns the shared storyboard. Attaching Completed to a fresh clone for
            // each number keeps handlers from piling up on that shared instance across pops and
            // runs.
            var countdownAnim = (Storyboard)FindResource("CountdownPop");
            var countdownClone = countdownAnim.Clone();
            countdownClone.Completed += (s, e) =>
            {
                _countdownValue--;
                // Trace from 3: the pops show 3, then 2, then 1. After the third pop the value
                // drops to 0, so the stack hides and ShowSuccess runs.
                if (_countdownValue > 0)
                {
                    ShowCountdownNumber(_countdownValue);
                }
                else
                {
                    CountdownStack.Visibility = Visibility.Collapsed;
                    ShowSuccess();
                }
            };
            countdownClone.Begin(this);
        }

        private void ShowSuccess()
        {
            SetIndicatorState(IndicatorState.Calibrated);
            AnimateGlow(Color.FromArgb(21, 76, 175, 80));

            NextBtn.IsEnabled = true;

            // A 350 ms pause after the indicator turns green, before the success overlay becomes
            // clickable and its storyboard plays.
            var delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            delayTimer.Tick += (s, e) =>
            {
                delayTimer.Stop();
                SuccessOverlay.IsHitTestVisible = true;
                var successAnim = (Storyboard)FindResource("SuccessPop");
                successAnim.Begin(this);
            };
            delayTimer.Start();
        }

        private void SetIndicatorState(IndicatorState state)
        {
            // Idle and Scanning use the same grey brushes and differ only in label text.
            switch (state)
            {
                case IndicatorState.Idle:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                    IndicatorLabel.Text = "NO SIGNAL";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    break;
                case IndicatorState.Scanning:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                    IndicatorLabel.Text = "SCANNING...";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    break;
                case IndicatorState.SignalFound:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(176, 100, 181, 246));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(128, 100, 181, 246));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(24, 100, 181, 246));
                    IndicatorLabel.Text = "SIGNAL FOUND";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(100, 181, 246));
                    break;
                case IndicatorState.Calibrated:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(176, 76, 175, 80));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(24, 76, 175, 80));
                    IndicatorLabel.Text = "CALIBRATED";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    break;
            }
        }

        private void StartSpinner()
        {
            SpinnerCanvas.Visibility = Visibility.Visible;
            var spinnerAnim = (Storyboard)FindResource("SpinnerRotate");
            spinnerAnim.Begin(this);
        }

        private void StopSpinner()
        {
            var spinnerAnim = (Storyboard)FindResource("SpinnerRotate");
            spinnerAnim.Stop(this);
            SpinnerCanvas.Visibility = Visibility.Collapsed;
        }

        private void SetInstructionText(string title, string body)
        {
            InstructionTitle.Text = title;
            InstructionBody.Text = body;
        }

        private void AnimateGlow(Color targetColor)
        {
            // Moves the shared GlowBrush to the target color over 0.4 s, fades the glow border
            // fully in, then starts PulseGlow. Callers pass blue while syncing and green on
            // success or save.
            var colorAnim = new ColorAnimation(targetColor, TimeSpan.FromSeconds(0.4));
            GlowBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);

            var glowAnim = new DoubleAnimation(1, TimeSpan.FromSeconds(0.4));
            InstructionGlow.BeginAnimation(Border.OpacityProperty, glowAnim);

            var pulseAnim = (Storyboard)FindResource("PulseGlow");
            pulseAnim.Begin(this);
        }

        private void StopAllTimers()
        {
            // Null-conditional calls, because each timer exists only once its stage has started.
            _connectTimer?.Stop();
            _progressTimer?.Stop();
            _countdownTimer?.Stop();

            // Any exception from looking up or stopping a storyboard is swallowed, so the teardown
            // goes on.
            try { ((Storyboard)FindResource("SpinnerRotate")).Stop(this); } catch { }
            try { ((Storyboard)FindResource("PulseGlow")).Stop(this); } catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Covers closing by any route, including Back's call to Close; repeating the stop and
            // unsubscribe here is harmless.
            StopAllTimers();
            UnsubscribeFromHbmEvents();
            base.OnClosed(e);
        }
    }
}
