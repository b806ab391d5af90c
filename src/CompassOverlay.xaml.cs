/*
 * Drives a draggable WPF panel that sends compass rotation and step commands through CommandBridge
 * and shows device and G1000 calibration state as a status title, body text and coloured glow. The
 * constructor subscribes five CommandBridge events, and each handler moves onto the UI thread with
 * Dispatcher.Invoke before it touches _connected, _calibrationActive or the status controls.
 * Opening the intro starts a 1.2-second timer that marks the device linked and starts the pulse
 * storyboard. LEFT/RIGHT clicks send a command, then restore the status text 1.5 seconds later
 * based on the two flags. Each path that closes the window stops the connect timer and pulse and
 * detaches the event handlers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RenneRia
{
    /// <summary>
    /// Compass Calibration Overlay - CMP-STD Device Panel
    /// Controls: LEFT/RIGHT rotation, Angle step (1-10°), G1000 calibration testing
    /// </summary>
    public partial class CompassOverlay : Window
    {
        /// <summary>
        /// Window re-shown by BACK; null when built through the parameterless constructor, in which
        /// case BACK either returns to the intro panel or closes.
        /// </summary>
        private readonly Window _previousOverlay;
        /// <summary>
        /// Kept in a field, unlike the click timers, so StopAllTimers can cancel a link that is
        /// still pending when the user leaves.
        /// </summary>
        private DispatcherTimer _connectTimer;
        /// <summary>
        /// Stays null until OnDeviceLinked looks it up, which is why StopAllTimers reaches it
        /// through ?.
        /// </summary>
        private Storyboard _pulseGlow;

        /// <summary>
        /// Written by the simulated link, the device status event and SetConnected; read by BACK
        /// and by the click reset timers to pick the status text.
        /// </summary>
        private bool _connected = false;
        private string _flightSim = "—";
        /// <summary>
        /// Holds the slider value truncated to an int, starting at 1; the device receives it
        /// through CMPAngleStepSend, and clicks only use it in status and debug text.
        /// </summary>
        private int _angleStep = 1;
        /// <summary>
        /// True between the CalibrationHasStarted and CalibrationHasEnded commands; it gates
        /// OnCalibrationValueReceived and chooses which text the click reset timers restore.
        /// </summary>
        private bool _calibrationActive = false;

        /// <summary>
        /// Chains to the main constructor with no previous window, so BACK cannot return anywhere.
        /// </summary>
        public CompassOverlay()
            : this(null)
        {
        }

        public CompassOverlay(Window previousOverlay)
        {
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);

            _previousOverlay = previousOverlay;

            // Subscribe to G1000 calibration events
            CommandBridge.G1000Calibration2 += OnCalibrationModeChanged;
            // Two calibration-mode events share one handler, so either of them toggles the same
            // mode; the two value events below likewise share one handler.
            CommandBridge.G1000MFDCalibration += OnCalibrationModeChanged;
            CommandBridge.G1000CalibrationValue += OnCalibrationValueReceived;
            CommandBridge.G1000MFDCalibrationValue += OnCalibrationValueReceived;
            // Every subscription here has a matching removal in UnsubscribeEvents; a handler added
            // here without one would stay attached after the window closes.
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
        }

        // ==================== Window Events ====================

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // FindResource throws when the key is absent, so the ?. below only covers a resource
            // whose value is null.
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn?.Begin(this);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, which this MouseLeftButtonDown handler
            // guarantees.
            DragMove();
        }

        // ==================== Device Connection Handler ====================

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Invoke blocks the raising thread until the update runs, so the event may arrive from
            // a non-UI thread.
            Dispatcher.Invoke(() =>
            {
                // Status for any other device name is ignored; the comparison is exact and
                // case-sensitive.
                if (deviceName == "CMP-STD")
                {
                    _connected = isConnected;
                    if (_connected)
                    {
                        StatusTitle.Text = "CONNECTED";
                        StatusBody.Text = "CMP-STD connected successfully.\nUse LEFT/RIGHT to adjust heading.";
                        // The same connected colour is used by CalibrationHasEnded, SetConnected
                        // and OnDeviceLinked, so all four paths end in an identical look.
                        AnimateGlow(Color.FromArgb(0x15, 0x4C, 0xAF, 0x50));
                    }
                    else
                    {
                        StatusTitle.Text = "DISCONNECTED";
                        StatusBody.Text = "Waiting for compass controller connection.\nCheck device and try again.";
                        AnimateGlow(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF));
                    }
                }
            });
        }

        // ==================== Calibration Handlers ====================

        private void OnCalibrationModeChanged(string command)
        {
            Dispatcher.Invoke(() =>
            {
                // Only these two exact command strings change state; any other command is ignored.
                if (command == "CalibrationHasStarted")
                {
                    _calibrationActive = true;
                    StatusTitle.Text = "CALIBRATION MODE";
                    StatusBody.Text = "CMP-STD is in calibration mode.\nPress LEFT/RIGHT to test buttons.";
                    AnimateGlow(Color.FromArgb(0x15, 0xFF, 0x99, 0x00));
                    System.Diagnostics.Debug.WriteLine("[CompassOverlay] Calibration mode STARTED");
                }
                else if (command == "CalibrationHasEnded")
                {
                    _calibrationActive = false;
                    // When not connected, the title and body keep whatever text they showed during
                    // calibration.
                    if (_connected)
                    {
                        StatusTitle.Text = "CONNECTED";
                        StatusBody.Text = "CMP-STD connected successfully.\nUse LEFT/RIGHT to adjust heading.";
                        AnimateGlow(Color.FromArgb(0x15, 0x4C, 0xAF, 0x50));
                    }
                    System.Diagnostics.Debug.WriteLine("[CompassOverlay] Calibration mode ENDED");
                }
            });
        }

        private void OnCalibrationValueReceived(string controlId)
        {
            Dispatcher.Invoke(() =>
            {
                // A signal counts only during calibration mode and only for ids beginning "CMP_";
                // for example "CMP_MoveButtons" is shown, while a control id with any other prefix
                // is dropped.
                if (_calibrationActive && controlId.StartsWith("CMP_"))
                {
                    System.Diagnostics.Debug.WriteLine($"[CompassOverlay] Calibration signal: {controlId}");
                    ShowPressFeedback();
                    StatusTitle.Text = "SIGNAL RECEIVED";
                    StatusBody.Text = $"Button detected: {controlId}\nContinue testing or press FINISH.";
                }
            });
        }

        // ==================== Button Handlers ====================

        private void IntroOpen_Click(object sender, RoutedEventArgs e)
        {
            // The main panel is shown first so the CONNECTING text set by BeginConnectSequence is
            // visible immediately.
            ShowMainPanel();
            BeginConnectSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            UnsubscribeEvents();
            Close();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            // BACK has three outcomes: return to the previous window, fall back to the intro panel
            // while staying open, or close.
            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                UnsubscribeEvents();
                Close();
            }
            else
            {
                // With no previous window and no link yet, the window stays open and keeps its
                // subscriptions, returning to the intro.
                if (!_connected)
                {
                    ShowIntroPanel();
                    return;
                }
                UnsubscribeEvents();
                Close();
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            SuccessOverlay.Visibility = Visibility.Visible;
            // Making the overlay hit-testable lets it catch mouse input over the panel during the
            // two-second wait.
            SuccessOverlay.IsHitTestVisible = true;
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn?.Begin(SuccessOverlay);

            // Fires once after two seconds; the modal MessageBox blocks until OK, then
            // CalibrationSection opens and this window closes, and OnClosed detaches the events.
            DispatcherTimer closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            closeTimer.Tick += (s, args) =>
            {
                closeTimer.Stop();
                StopAllTimers();

                MessageBox.Show(
                    "Preflight calibration is complete.\n\n" +
                    "CMP-STD compass calibration saved.",
                    "Calibration Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                CalibrationSection main = new CalibrationSection();
                main.Show();
                Close();
            };
            closeTimer.Start();
        }

        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            // CMP_MoveButtons value 1 = LEFT rotation
            CommandBridge.CMPMoveButtonsSend(1);
            ShowPressFeedback();
            SetStatusText("COMMAND SENT", $"Moving LEFT by {_angleStep}°");
            System.Diagnostics.Debug.WriteLine($"[COMPASS] LEFT button pressed - Step: {_angleStep}°");

            // Each click gets its own timer, so rapid clicks each restore text independently; when
            // neither flag applies, "COMMAND SENT" stays shown.
            DispatcherTimer resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            resetTimer.Tick += (s, args) =>
            {
                resetTimer.Stop();
                if (_connected && !_calibrationActive)
                {
                    SetStatusText("CONNECTED", "CMP-STD connected successfully.\nUse LEFT/RIGHT to adjust heading.");
                }
                else if (_calibrationActive)
                {
                    SetStatusText("CALIBRATION MODE", "Press LEFT/RIGHT to test buttons.\nPress FINISH when done.");
                }
            };
            resetTimer.Start();
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            // CMP_MoveButtons value 0 = RIGHT rotation
            CommandBridge.CMPMoveButtonsSend(0);
            ShowPressFeedback();
            SetStatusText("COMMAND SENT", $"Moving RIGHT by {_angleStep}°");
            System.Diagnostics.Debug.WriteLine($"[COMPASS] RIGHT button pressed - Step: {_angleStep}° - Calibration: {_calibrationActive}");

            // Same restore rules as LEFT: connected and not calibrating gives CONNECTED,
            // calibrating gives CALIBRATION MODE.
            DispatcherTimer resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            resetTimer.Tick += (s, args) =>
            {
                resetTimer.Stop();
                if (_connected && !_calibrationActive)
                {
                    SetStatusText("CONNECTED", "CMP-STD connected successfully.\nUse LEFT/RIGHT to adjust heading.");
                }
                else if (_calibrationActive)
                {
                    SetStatusText("CALIBRATION MODE", "Press LEFT/RIGHT to test buttons.\nPress FINISH when done.");
                }
            };
            resetTimer.Start();
        }

        private void AngleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so a slider value of 3.7 becomes step 3, and the step is sent to
            // the device on every change, including during a drag.
            _angleStep = (int)e.NewValue;
            StepValueLabel.Text = _angleStep.ToString();
            CommandBridge.CMPAngleStepSend(_angleStep);
            System.Diagnostics.Debug.WriteLine($"[COMPASS] Angle step changed to: {_angleStep}°");
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Compass Calibration Panel\n\n" +
                "LEFT — Rotates the compass heading counter-clockwise by the selected step amount\n\n" +
                "RIGHT — Rotates the compass heading clockwise by the selected step amount\n\n" +
                "ANGLE STEP — Sets the rotation amount per button press (1° to 10°)\n\n" +
                "During G1000 calibration, this panel enters test mode\n\n" +
                "BACK — Returns to the previous panel\n\n" +
                "FINISH — Completes calibration and closes the panel\n\n" +
                "Ensure the CMP-STD device is connected before use.",
                "Compass Calibration Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // ==================== Panel Management ====================

        private void ShowIntroPanel()
        {
            // The intro and main panels are kept mutually exclusive; exactly one is visible after
            // either method.
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
        }

        // ==================== Connect Sequence ====================

        private void BeginConnectSequence()
        {
            // Clears both flags and hides the glow, so reopening from the intro always starts from
            // a disconnected state.
            ResetUI();
            SetStatusText("CONNECTING", "Establishing link to CMP-STD device.\nWaiting for compass controller...");

            // After 1.2 seconds the link is declared without any device check; stopping on the
            // first tick makes it fire once.
            _connectTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _connectTimer.Tick += (s, e) =>
            {
                _connectTimer.Stop();
                OnDeviceLinked();
            };
            _connectTimer.Start();
        }

        private void OnDeviceLinked()
        {
            // Sets the connected flag directly, independent of any DeviceConnectionStatus event.
            _connected = true;
            SetStatusText("CONNECTED", "CMP-STD connected successfully.\nUse LEFT/RIGHT to adjust heading.");
            AnimateGlow(Color.FromArgb(0x15, 0x4C, 0xAF, 0x50));

            _pulseGlow = (Storyboard)FindResource("PulseGlow");
            // Begun with this window as the target so StopAllTimers can stop it with the same
            // target.
            _pulseGlow?.Begin(this);
        }

        // ==================== Public Methods ====================

        public void UpdateFlightSim(string simVersion)
        {
            Dispatcher.Invoke(() => { _flightSim = simVersion; });
        }

        public void SetConnected(bool connected)
        {
            // Public and wrapped in Invoke so callers on other threads can change the connection
            // state.
            Dispatcher.Invoke(() =>
            {
                _connected = connected;
                if (connected)
                {
                    StatusTitle.Text = "CONNECTED";
                    StatusBody.Text = "CMP-STD connected successfully.\nUse LEFT/RIGHT to adjust heading.";
                    AnimateGlow(Color.FromArgb(0x15, 0x4C, 0xAF, 0x50));
                }
                else
                {
                    StatusTitle.Text = "DISCONNECTED";
                    StatusBody.Text = "Waiting for compass controller connection.\nCheck device and try again.";
                    AnimateGlow(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF));
                }
            });
        }

        // ==================== Helper Methods ====================

        private void ShowPressFeedback()
        {
            var popStoryboard = (Storyboard)FindResource("ButtonPressPop");
            // Stopping before Begin restarts the pop from its start when presses come faster than
            // the animation.
            popStoryboard?.Stop(this);
            popStoryboard?.Begin(this);
        }

        private void SetStatusText(string title, string body)
        {
            StatusTitle.Text = title;
            StatusBody.Text = body;
        }

        private void AnimateGlow(Color targetColor)
        {
            // Only To is set, so the colour blends from its current value to the target over 0.4
            // seconds.
            var colorAnimation = new ColorAnimation
            {
                To = targetColor,
                Duration = TimeSpan.FromSeconds(0.4)
            };
            GlowBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);

            var opacityAnimation = new DoubleAnimation
            {
                To = 1.0,
                Duration = TimeSpan.FromSeconds(0.4)
            };
            // Fades the glow up to full opacity from whatever it currently is, which after ResetUI
            // is zero.
            StatusGlow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
        }

        private void ResetUI()
        {
            _connected = false;
            _calibrationActive = false;
            // Hides the glow until the next AnimateGlow fades it in.
            StatusGlow.Opacity = 0;
        }

        private void StopAllTimers()
        {
            // Covers only the connect timer and the pulse storyboard; the click and finish timers
            // are locals stopped by their own ticks.
            _connectTimer?.Stop();
            _pulseGlow?.Stop(this);
        }

        private void UnsubscribeEvents()
        {
            CommandBridge.G1000Calibration2 -= OnCalibrationModeChanged;
            CommandBridge.G1000MFDCalibration -= OnCalibrationModeChanged;
            CommandBridge.G1000CalibrationValue -= OnCalibrationValueReceived;
            CommandBridge.G1000MFDCalibrationValue -= OnCalibrationValueReceived;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
        }

        // ==================== Cleanup ====================

        protected override void OnClosed(EventArgs e)
        {
            // Repeats the cleanup so any way of closing also detaches the handlers; removing a
            // delegate that is no longer attached has no effect.
            StopAllTimers();
            UnsubscribeEvents();
            base.OnClosed(e);
        }
    }

    // WPF DispatcherTimer wrapper
    internal class DispatcherTimer : System.Windows.Threading.DispatcherTimer
    {
        /// <summary>
        /// Hides the base Interval with a property that forwards to it; inside namespace RenneRia
        /// the name DispatcherTimer resolves to this class ahead of the using directive.
        /// </summary>
        public new TimeSpan Interval
        {
            get => base.Interval;
            set => base.Interval = value;
        }
    }
}
