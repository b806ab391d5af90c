/*
 * Runs a WPF overlay that connects a fuel tank selector device and then reacts to the tank choices
 * it reports. The intro panel's open button starts a staged connection sequence: a spinner, a 900
 * ms delay, a progress bar driven by a timer, and then a 3-2-1 countdown chained through
 * storyboard completions. Connection and simulator updates arrive through static CommandBridge
 * events and are marshalled onto the UI thread. OnTankSelected is the public entry point for
 * selections and is ignored until _connected is true. Back, Next and Close all stop the timers
 * first; handlers are removed only on close.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace RenneRia
{
    public partial class FuelTankSelectOverlay : Window
    {
        /// <summary>
        /// Window to return to on Back. It is null when the parameterless constructor is used, and
        /// Back then either shows the intro panel or closes.
        /// </summary>
        private readonly Window? _previousOverlay;
        /// <summary>
        /// Stays null until StartConnectionSequence runs, which is why StopAllTimers stops it with
        /// a null-conditional call.
        /// </summary>
        private DispatcherTimer _connectTimer;
        /// <summary>
        /// Progress percentage from 0 to 100, clamped to 100 by ProgressTimer_Tick.
        /// </summary>
        private double _progressValue = 0;
        /// <summary>
        /// Counts down from 3; each finished CountdownPop storyboard decrements it once.
        /// </summary>
        private int _countdownValue = 3;
        private DispatcherTimer _progressTimer;
        private DispatcherTimer _countdownTimer;
        /// <summary>
        /// One-shot timer that restores the blue Ready look 800 ms after the most recent green
        /// pulse.
        /// </summary>
        private DispatcherTimer _pulseResetTimer;
        /// <summary>
        /// Set by the local connection sequence or by a device status event. When false,
        /// OnTankSelected does nothing.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Set to true before each green pulse, so the reset timer never reverts the indicator
        /// after a selection. Only ResetUI clears it.
        /// </summary>
        private bool _selectionMade = false;
        /// <summary>
        /// Worked example: 100 / 1.4 ≈ 71.4, so the bar needs 72 ticks of 40 ms, about 2.9 s, plus
        /// the 900 ms connect delay.
        /// </summary>
        private const double PROGRESS_STEP = 1.4;
        private const double PROGRESS_INTERVAL = 40.0;
        private const double CONNECT_DELAY_MS = 900;
        /// <summary>
        /// Pixel width of a full bar; at 50 % the fill is 0.5 × 270 = 135 px.
        /// </summary>
        private const double PROGRESS_BAR_MAX = 270;
        /// <summary>
        /// Holds the latest simulator string from CommandBridge.FlightSim and starts as a dash.
        /// </summary>
        private string _flightSim = "—";
        private enum IndicatorState { Idle, Scanning, SignalFound, Ready }

        private string _currentSelection = "Unknown";

        public FuelTankSelectOverlay() : this(null) { }

        /// <summary>
        /// Places the window 20 units from the bottom-right corner. The pulse reset timer is
        /// created here, unlike the other timers, so it exists before any selection can arrive.
        /// </summary>
        public FuelTankSelectOverlay(Window? previousOverlay)
        {
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;

            _pulseResetTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _pulseResetTimer.Tick += (s, e) =>
            {
                // Stopping inside Tick makes the timer fire only once per start.
                _pulseResetTimer.Stop();
                // Reverts only while connected with no selection made. A disconnect or an earlier
                // selection leaves the indicator as it is.
                if (_connected && !_selectionMade)
                    ResetIndicatorToReady();
            };

            SubscribeToEvents();
        }
        // ═══════════════════════════════════════════════════════════════
        //  EVENT HANDLING
        // ═══════════════════════════════════════════════════════════════

        private void SubscribeToEvents()
        {
            // These events are static, so they keep this window reachable until the handlers are
            // removed in CloseButton_Click or OnClosed.
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.FlightSim += OnFlightSimChanged;
        }

        private void UnsubscribeFromEvents()
        {
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.FlightSim -= OnFlightSimChanged;
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Invoke runs the body synchronously on the UI thread, because the controls below may
            // only be touched there.
            Dispatcher.Invoke(() =>
            {
                // Status for any other device name is ignored.
                if (deviceName == "FTS-STD")
                {
                    _connected = isConnected;

                    // A connect event skips the progress and countdown stages and goes straight to
                    // Ready with Next enabled.
                    if (isConnected)
                    {
                        SetInstructionText("DEVICE READY", "FTS-STD connected successfully.\nFuel tank selector is ready.");
                        SetIndicatorState(IndicatorState.Ready);
                        AnimateGlow(Color.FromArgb(21, 255, 167, 38));
                        NextBtn.IsEnabled = true;
                    }
                    else
                    {
                        SetInstructionText("DEVICE DISCONNECTED", "FTS-STD device is no longer connected.\nCheck connection and try again.");
                        SetIndicatorState(IndicatorState.Idle);
                        NextBtn.IsEnabled = false;
                        _connected = false;
                    }
                }
            });
        }

        private void OnFlightSimChanged(string simVersion)
        {
            Dispatcher.Invoke(() =>
            {
                _flightSim = simVersion;
            });
        }

        /// <summary>
        /// Matching is case-insensitive because of ToUpper, so "left" selects LEFT. An unknown
        /// value still pulses green and enables Next, but it changes no text and shows no success
        /// overlay.
        /// </summary>
        public void OnTankSelected(string tank)
        {
            Dispatcher.Invoke(() =>
            {
                // Selections that arrive before the device counts as connected are dropped without
                // any feedback.
                if (!_connected) return;

                _currentSelection = tank;
                _selectionMade = true;

                NextBtn.IsEnabled = true;

                ShowGreenPulse(tank);

                switch (tank.ToUpper())
                {
                    case "LEFT":
                        SetInstructionText("LEFT TANK SELECTED", "Fuel is now being drawn from the left tank.\nClick NEXT to continue.");
                        ShowSuccessOverlay("LEFT TANK SELECTED", "Left tank is now active.");
                        break;
                    case "RIGHT":
                        SetInstructionText("RIGHT TANK SELECTED", "Fuel is now being drawn from the right tank.\nClick NEXT to continue.");
                        ShowSuccessOverlay("RIGHT TANK SELECTED", "Right tank is now active.");
                        break;
                    case "BOTH":
                        SetInstructionText("BOTH TANKS SELECTED", "Fuel is now being drawn from both tanks simultaneously.\nClick NEXT to continue.");
                        ShowSuccessOverlay("BOTH TANKS SELECTED", "Both tanks are now active.");
                        break;
                    case "OFF":
                        SetInstructionText("FUEL OFF", "Fuel flow is shut off. Engine may stall.\nClick NEXT to continue.");
                        ShowSuccessOverlay("FUEL OFF", "Fuel flow has been shut off.");
                        break;
                }
            });
        }

        /// <summary>
        /// Turns the indicator green, labels it with the raw tank string, flashes it and beeps,
        /// then restarts the reset timer.
        /// </summary>
        private void ShowGreenPulse(string tankName)
        {
            IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x4C, 0xAF, 0x50));
            IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0xCC, 0x4C, 0xAF, 0x50));
            IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x22, 0x4C, 0xAF, 0x50));
            IndicatorLabel.Text = $"{tankName} SELECTED";
            IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x81, 0xC7, 0x84));

            // Each cycle lasts 150 ms down and 150 ms back, repeated twice, so about 600 ms.
            // FillBehavior.Stop hands opacity back to the base value afterwards.
            var pulse = new DoubleAnimation
            {
                From = 1.0,
                To = 0.2,
                Duration = TimeSpan.FromMilliseconds(150),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                FillBehavior = FillBehavior.Stop
            };

            // Forces full opacity once the flash finishes, so the dot is never left dimmed.
            pulse.Completed += (s, e) =>
            {
                IndicatorDot.Opacity = 1.0;
                IndicatorRing.Opacity = 1.0;
            };

            IndicatorDot.BeginAnimation(OpacityProperty, pulse);
            // The ring gets its own copy of the animation, so the two elements run separate
            // timelines.
            IndicatorRing.BeginAnimation(OpacityProperty, pulse.Clone());

            // Any failure to play the sound is swallowed so that the rest of the selection
            // handling still runs.
            try { SystemSounds.Beep.Play(); } catch { }

            // Stop followed by Start restarts the 800 ms interval, so it is measured from the
            // latest selection.
            _pulseResetTimer.Stop();
            _pulseResetTimer.Start();
        }


        private void ResetIndicatorToReady()
        {
            IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0x64, 0xB5, 0xF6));
            IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x80, 0x64, 0xB5, 0xF6));
            IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0x64, 0xB5, 0xF6));
            IndicatorLabel.Text = "READY";
            IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0xB5, 0xF6));
            IndicatorDot.Opacity = 1.0;
            IndicatorRing.Opacity = 1.0;
        }

        // ═══════════════════════════════════════════════════════════════
        //  WINDOW EVENTS
        // ═══════════════════════════════════════════════════════════════

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn?.Begin(this);
            // Asks CommandBridge for the simulator version; the reply comes back through the
            // FlightSim event handled above.
            CommandBridge.flightSimChecker("CHECK");
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged by a left-button press anywhere on its
            // surface.
            DragMove();
        }

        private void IntroOpen_Click(object sender, RoutedEventArgs e)
        {
            ShowMainPanel();
            StartConnectionSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            UnsubscribeFromEvents();
            Close();
        }

        /// <summary>
        /// With a previous overlay it returns there. Without one, a window that is not connected
        /// goes back to the intro panel and a connected one closes.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();

            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                Close();
            }
            else if (!_connected)
            {
                ShowIntroPanel();
            }
            else
            {
                Close();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            // Passes this window as the previous overlay and hides it rather than closing it, so
            // its event subscriptions stay active while the next overlay is shown.
            var ruddTrim = new TrimWheelOverlay(this);
            ruddTrim.Show();
            Hide();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Fuel Tank Selector Panel\n\n" +
                "Use your FTS-STD hardware device to select:\n" +
                "• LEFT — Selects the left fuel tank\n" +
                "• RIGHT — Selects the right fuel tank\n" +
                "• BOTH — Draws fuel from both tanks\n" +
                "• OFF — Shuts off fuel flow\n\n" +
                "The indicator will flash GREEN when a selection is made.\n\n" +
                "BACK — Returns to the previous panel\n" +
                "NEXT — Proceeds to the next step",
                "Fuel Tank Selector Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            // A manual dismiss performs the same two steps as the automatic 1.5 s dismiss in
            // ShowSuccessOverlay.
            SuccessOverlay.Opacity = 0;
            SuccessOverlay.IsHitTestVisible = false;
        }

        // ═══════════════════════════════════════════════════════════════
        //  PANEL MANAGEMENT
        // ═══════════════════════════════════════════════════════════════

        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
            SuccessOverlay.Opacity = 0;
            SuccessOverlay.IsHitTestVisible = false;
        }

        private void ShowMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
        }

        // ═══════════════════════════════════════════════════════════════
        //  CONNECTION SEQUENCE
        // ═══════════════════════════════════════════════════════════════

        private void StartConnectionSequence()
        {
            // Resetting first means a repeated intro click restarts the bar, the countdown and the
            // flags from zero.
            ResetUI();
            StartSpinner();
            SetInstructionText("READING DEVICE", "Initializing fuel tank selector connection.\nPlease wait...");

            // A fresh timer is created on every run, and its Tick stops it so it fires once after
            // 900 ms.
            _connectTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(CONNECT_DELAY_MS)
            };
            _connectTimer.Tick += (s, e) =>
            {
                _connectTimer.Stop();
                SetIndicatorState(IndicatorState.Scanning);
                SetInstructionText("DETECTING SIGNAL", "Scanning for FTS-STD device signal...");
                ShowProgressBar();
                StartProgressBar();
            };
            _connectTimer.Start();
        }

        private void ResetUI()
        {
            // Clears every piece of connection state and puts the controls back to their
            // pre-connect look, with Next disabled until a connection completes.
            _progressValue = 0;
            _countdownValue = 3;
            _connected = false;
            _selectionMade = false;
            _currentSelection = "Unknown";
            SetIndicatorState(IndicatorState.Idle);
            ProgressStack.Visibility = Visibility.Collapsed;
            CountdownStack.Visibility = Visibility.Collapsed;
            ProgressFill.Width = 0;
            ProgressLabel.Text = "0%";
            InstructionGlow.Opacity = 0;
            GlowBrush.Color = Color.FromArgb(21, 255, 167, 38);
            NextBtn.IsEnabled = false;
            BackBtn.IsEnabled = true;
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

        /// <summary>
        /// Trace: the 71st tick gives 99.4, shown as "99%" because the cast truncates. The 72nd
        /// tick gives 100.8, which is clamped to 100, fills all 270 px and ends the sequence.
        /// </summary>
        private void ProgressTimer_Tick(object? sender, EventArgs e)
        {
            _progressValue += PROGRESS_STEP;
            if (_progressValue >= 100) _progressValue = 100;

            double width = (_progressValue / 100.0) * PROGRESS_BAR_MAX;
            ProgressFill.Width = width;
            ProgressLabel.Text = $"{(int)_progressValue}%";

            // The timer must stop before OnConnectionComplete runs; otherwise later ticks would
            // repeat the connection announcement.
            if (_progressValue >= 100)
            {
                _progressTimer.Stop();
                ProgressStack.Visibility = Visibility.Collapsed;
                StopSpinner();
                OnConnectionComplete();
            }
        }

        /// <summary>
        /// Marks the connection locally and announces it through DeviceConnectionStatusSend. Next
        /// is enabled at once, before the countdown has finished.
        /// </summary>
        private void OnConnectionComplete()
        {
            _connected = true;

            CommandBridge.DeviceConnectionStatusSend("FTS-STD", true);

            SetIndicatorState(IndicatorState.SignalFound);
            SetInstructionText("DEVICE READY", "FTS-STD connected successfully.\nUse your hardware fuel selector.");
            AnimateGlow(Color.FromArgb(21, 255, 167, 38));

            NextBtn.IsEnabled = true;

            CountdownStack.Visibility = Visibility.Visible;
            _countdownValue = 3;
            ShowCountdownNumber(_countdownValue);
        }

        /// <summary>
        /// Each storyboard completion decrements the counter and calls this method again, showing
        /// 3, 2 and 1 before the panel switches to Ready.
        /// </summary>
        private void ShowCountdownNumber(int number)
        {
            CountdownNumber.Text = number.ToString();
            var popStoryboard = (Storyboard)FindResource("CountdownPop");

            // Cloning gives each run its own Completed handler. Adding the handler to the shared
            // resource instead would stack one more handler per number shown.
            var storyboardClone = popStoryboard.Clone();
            storyboardClone.Completed += (s, e) =>
            {
                _countdownValue--;
                if (_countdownValue > 0)
                {
                    ShowCountdownNumber(_countdownValue);
                }
                else
                {
                    CountdownStack.Visibility = Visibility.Collapsed;
                    SetIndicatorState(IndicatorState.Ready);
                    SetInstructionText("FUEL SELECTOR READY", "Device is ready. Use your hardware fuel selector.\nThen click NEXT to proceed.");
                }
            };
            storyboardClone.Begin(this);
        }

        /// <summary>
        /// Makes the overlay clickable and starts the SuccessPop storyboard, then hides the overlay
        /// after 1.5 s. A new timer is created on every call.
        /// </summary>
        private void ShowSuccessOverlay(string title, string subtitle)
        {
            SuccessTitle.Text = title;
            SuccessSubtitle.Text = subtitle;
            SuccessOverlay.IsHitTestVisible = true;

            var popStoryboard = (Storyboard)FindResource("SuccessPop");
            popStoryboard?.Begin(this);

            var dismissTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            dismissTimer.Tick += (s, e) =>
            {
                dismissTimer.Stop();
                // The opacity check skips the work when DismissButton_Click has already hidden the
                // overlay.
                if (SuccessOverlay.Opacity > 0)
                {
                    SuccessOverlay.Opacity = 0;
                    SuccessOverlay.IsHitTestVisible = false;
                }
            };
            dismissTimer.Start();
        }

        // ═══════════════════════════════════════════════════════════════
        //  INDICATOR STATES
        // ═══════════════════════════════════════════════════════════════

        private void SetIndicatorState(IndicatorState state)
        {
            // Idle and Scanning use the same grey colours and differ only in their label. The
            // Ready colours here are the same ones ResetIndicatorToReady applies.
            switch (state)
            {
                case IndicatorState.Idle:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                    IndicatorLabel.Text = "UNKNOWN";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                    break;

                case IndicatorState.Scanning:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                    IndicatorLabel.Text = "SCANNING...";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                    break;

                case IndicatorState.SignalFound:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xA7, 0x26));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xA7, 0x26));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xA7, 0x26));
                    IndicatorLabel.Text = "SIGNAL FOUND";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26));
                    break;

                case IndicatorState.Ready:
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0x64, 0xB5, 0xF6));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x80, 0x64, 0xB5, 0xF6));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0x64, 0xB5, 0xF6));
                    IndicatorLabel.Text = "READY";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0xB5, 0xF6));
                    break;
            }
        }

        private void StartSpinner()
        {
            SpinnerCanvas.Visibility = Visibility.Visible;
            // FindResource throws when the key is missing, so the null-conditional only covers a
            // resource whose value is null.
            var storyboard = (Storyboard)FindResource("SpinnerRotate");
            storyboard?.Begin(this);
        }

        private void StopSpinner()
        {
            var storyboard = (Storyboard)FindResource("SpinnerRotate");
            storyboard?.Stop(this);
            SpinnerCanvas.Visibility = Visibility.Collapsed;
        }

        private void SetInstructionText(string title, string body)
        {
            InstructionTitle.Text = title;
            InstructionBody.Text = body;
        }

        /// <summary>
        /// Fades the glow brush to the target colour and the glow element to full opacity over 0.4
        /// s, then starts the PulseGlow storyboard.
        /// </summary>
        private void AnimateGlow(Color targetColor)
        {
            var colorAnimation = new ColorAnimation(targetColor, TimeSpan.FromSeconds(0.4));
            GlowBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);

            var opacityAnimation = new DoubleAnimation(1.0, TimeSpan.FromSeconds(0.4));
            InstructionGlow.BeginAnimation(OpacityProperty, opacityAnimation);

            var pulseStoryboard = (Storyboard)FindResource("PulseGlow");
            pulseStoryboard?.Begin(this);
        }

        /// <summary>
        /// Safe to call at any stage because each timer is stopped through a null-conditional call.
        /// Both storyboard stops sit in try/catch since FindResource can throw.
        /// </summary>
        private void StopAllTimers()
        {
            _connectTimer?.Stop();
            _progressTimer?.Stop();
            _countdownTimer?.Stop();
            _pulseResetTimer?.Stop();

            try
            {
                var spinnerSb = (Storyboard)FindResource("SpinnerRotate");
                spinnerSb?.Stop(this);
            }
            catch { }

            try
            {
                var pulseSb = (Storyboard)FindResource("PulseGlow");
                pulseSb?.Stop(this);
            }
            catch { }
        }

        /// <summary>
        /// Runs after Close from every path. Removing handlers a second time after
        /// CloseButton_Click has no effect, because unsubscribing a handler that is not attached
        /// does nothing.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopAllTimers();
            UnsubscribeFromEvents();
            base.OnClosed(e);
        }
    }
}
