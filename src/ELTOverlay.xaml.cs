/*
 * Drives a draggable status window for an ELT-STD beacon device. Static CommandBridge events for
 * beacon, crash, light, simulator and connection state are handled on the UI thread and mirrored
 * into private flags and on-screen labels, while the ARM and ACTIVATE buttons send new beacon
 * values back through the bridge. Opening the main panel runs a simulated 1.2-second connect step
 * that marks the device linked and armed. The window can hand off to a calibration overlay or
 * return to the window that opened it, and it unsubscribes from the bridge when it closes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class ELTOverlay : Window
    {
        /// <summary>
        /// The window to re-show when BACK is pressed. When it is null, BACK either returns to the
        /// intro panel or closes this window.
        /// </summary>
        private readonly Window? _previousOverlay;
        /// <summary>
        /// One-shot timer for the simulated connect delay. It is replaced on each connect sequence
        /// and stopped by StopAllTimers.
        /// </summary>
        private DispatcherTimer? _connectTimer;

        private bool _isArmed = false;
        /// <summary>
        /// When true, the transmitting display takes priority: SetArmed leaves the indicator,
        /// status text and glow alone until this is cleared.
        /// </summary>
        private bool _isActive = false;
        private bool _isCrashed = false;
        private bool _lightOn = false;
        private bool _alertDismissed = false;
        /// <summary>
        /// Last simulator version reported by the bridge. ResetUI does not clear it, so
        /// OnDeviceLinked can redraw the label after a reconnect.
        /// </summary>
        private string _flightSim = "—";
        private bool _connected = false;
        /// <summary>
        /// Set by any ARM or ACTIVATE action, crash-driven activation or active beacon report. It
        /// is one of the two conditions the ELT handler uses to enable NEXT.
        /// </summary>
        private bool _actionTaken = false;

        /// <summary>
        /// Chains with a null previous overlay, so BACK never re-shows another window from here.
        /// </summary>
        public ELTOverlay() : this(null) { }

        public ELTOverlay(Window? previousOverlay)
        {
            InitializeComponent();
            // Places the window at the bottom-right with a margin of 20, before subscribing, so
            // position does not depend on bridge traffic.
            OverlayPositionHelper.PositionBottomRight(this, 20);

            _previousOverlay = previousOverlay;
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            // The bridge events are static, so they hold references to this window until
            // UnsubscribeFromEvents runs on close.
            CommandBridge.ELTState += OnELTStateChanged;
            CommandBridge.CrashState += OnCrashStateChanged;
            CommandBridge.ELTLightSwitch += OnELTLightChanged;
            CommandBridge.FlightSim += OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
        }

        private void UnsubscribeFromEvents()
        {
            // Removing a handler that is not attached is a no-op in C#, so running this from both
            // CloseButton_Click and OnClosed is harmless.
            CommandBridge.ELTState -= OnELTStateChanged;
            CommandBridge.CrashState -= OnCrashStateChanged;
            CommandBridge.ELTLightSwitch -= OnELTLightChanged;
            CommandBridge.FlightSim -= OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Invoke runs the update synchronously on this window's dispatcher thread, so the
            // handler works no matter which thread raises the event.
            Dispatcher.Invoke(() =>
            {
                // Reports for other device names are ignored.
                if (deviceName == "ELT-STD")
                {
                    _connected = isConnected;
                    if (_connected)
                    {
                        SetStatusText("CONNECTED", "ELT-STD connected successfully.\nMonitor beacon state below.");
                        AnimateGlow(Color.FromArgb(0x15, 0xEF, 0x53, 0x50));
                    }
                    else
                    {
                        SetStatusText("DISCONNECTED", "Waiting for ELT-STD device connection.\nCheck device and try again.");
                        AnimateGlow(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF));
                    }
                }
            });
        }

        private void OnELTStateChanged(int eltValue)
        {
            Dispatcher.Invoke(() =>
            {
                // Only 1 means active. Any other value, including the armed value 2, deactivates,
                // and SetActive(false) then restores the armed display from _isArmed.
                bool active = eltValue == 1;
                SetActive(active);
                if (active || _isArmed) _actionTaken = true;
                // Example: a report of 0 while not armed leaves _actionTaken unchanged, yet NEXT
                // is still enabled once _connected is true.
                NextBtn.IsEnabled = _actionTaken || _connected;
            });
        }

        private void OnCrashStateChanged(int crashValue)
        {
            Dispatcher.Invoke(() =>
            {
                // Any nonzero value counts as a crash. A later 0 only resets the crash label and
                // leaves an active beacon active.
                bool crashed = crashValue != 0;
                SetCrash(crashed);
                if (crashed && !_isActive)
                {
                    // A crash implies an automatic activation
                    SetActive(true);
                    _actionTaken = true;
                    NextBtn.IsEnabled = true;
                }
            });
        }

        private void OnELTLightChanged(int lightValue)
        {
            // SetLight sends the value back through ELTLightSwitchSend, so each incoming light
            // change is also sent out again.
            Dispatcher.Invoke(() => SetLight(lightValue == 1));
        }

        private void OnFlightSimChanged(string simVersion)
        {
            Dispatcher.Invoke(() =>
            {
                _flightSim = simVersion;
                UpdateSimLabel(simVersion);
            });
        }

        // ---------- Window lifecycle ----------

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast happens before the null-conditional, so a missing FadeIn resource surfaces
            // from FindResource rather than being skipped.
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn?.Begin(this);
            // Calls the bridge checker methods with 0, 0 and "CHECK" once the window has loaded.
            CommandBridge.ELTStateChecker(0);
            CommandBridge.CrashStateChecker(0);
            CommandBridge.flightSimChecker("CHECK");
        }

        /// <summary>
        /// Lets the user drag the window by pressing the left button anywhere on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();

        // ---------- Button handlers ----------

        private void IntroOpen_Click(object sender, RoutedEventArgs e)
        {
            ShowMainPanel();
            // The connect sequence starts every time the intro is dismissed, and it resets all
            // beacon flags first.
            BeginConnectSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops the connect timer and storyboards before closing, so a pending tick cannot
            // call OnDeviceLinked afterwards.
            StopAllTimers();
            UnsubscribeFromEvents();
            Close();
        }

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
            // The next overlay receives this window as a constructor argument.
            var next = new HobbsMeterCalibrationOverlay(this);
            next.Show();
            // Hide rather than Close keeps this window and its bridge subscriptions alive while
            // the next overlay is shown.
            Hide();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "ELT-STD Status Panel\n\n" +
                "ARM  — places the ELT in armed standby. The beacon will transmit automatically on crash detection.\n\n" +
                "ACTIVATE — manually triggers the distress beacon (use only in an actual emergency).\n\n" +
                "BACK — Returns to the previous panel.\n\n" +
                "NEXT — Proceeds to the next step (requires ARM or ACTIVATE action).\n\n" +
                "The CRASH indicator turns red when the simulator reports a crash event and the ELT fires automatically.",
                "ELT Panel Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ArmButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_connected) { SetStatusText("NOT READY", "Please wait for device connection to complete."); return; }
            // The arm state cannot change while transmitting, which keeps the bridge value from
            // dropping to 2 or 0 under an active beacon.
            if (_isActive) { SetStatusText("DEACTIVATE FIRST", "Deactivate the beacon before changing arm state."); return; }

            bool newArmed = !_isArmed;
            SetArmed(newArmed);
            // 2 is armed standby; only 1, the activation value, means transmitting.
            int val = newArmed ? 2 : 0;
            CommandBridge.ELTStateChecker(val);
            _actionTaken = true;
            NextBtn.IsEnabled = true;
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_connected) { SetStatusText("NOT READY", "Please wait for device connection to complete."); return; }

            // Toggles, so a second press sends 0. The display then falls back to the stored arm
            // state through SetActive(false).
            bool newActive = !_isActive;
            SetActive(newActive);
            int val = newActive ? 1 : 0;
            CommandBridge.ELTStateChecker(val);
            _actionTaken = true;
            NextBtn.IsEnabled = true;
        }

        // ---------- Panel helpers ----------

        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
        }

        // ---------- Connection sequence ----------

        private void BeginConnectSequence()
        {
            // Clears _connected as well as the other flags, so the ARM and ACTIVATE guards reject
            // presses until the timer fires.
            ResetUI();
            StartSpinner();
            SetStatusText("CONNECTING", "Establishing link to ELT-STD device.\nWaiting for beacon state...");

            _connectTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            // Stopping the timer inside its own tick makes it fire once, 1200 ms after Start.
            _connectTimer.Tick += (s, e) =>
            {
                _connectTimer.Stop();
                OnDeviceLinked();
            };
            _connectTimer.Start();
        }

        private void OnDeviceLinked()
        {
            _connected = true;
            StopSpinner();
            CommandBridge.DeviceConnectionStatusSend("ELT-STD", true);

            // skipGlow stops SetArmed's blue glow so that the red-tinted glow set at the end of
            // this method is the one that runs.
            SetArmed(true, skipGlow: true);
            SetCrash(false);
            // Also sends 0 to the bridge's light switch, because SetLight always echoes its value.
            SetLight(false);
            UpdateSimLabel(_flightSim);

            NextBtn.IsEnabled = true;

            AnimateGlow(Color.FromArgb(0x15, 0xEF, 0x53, 0x50));
        }

        // ---------- UI state setters ----------

        private void SetArmed(bool armed, bool skipGlow = false)
        {
            _isArmed = armed;

            // Controls are looked up with FindName and null-checked, so a missing control is
            // skipped instead of throwing.
            var armBtn = FindName("ArmBtn") as System.Windows.Controls.Button;
            if (armBtn != null) armBtn.Content = armed ? "DISARM" : "ARM";

            var stateLbl = FindName("ArmStateLabel") as System.Windows.Controls.TextBlock;
            if (stateLbl != null)
            {
                stateLbl.Text = armed ? "ARMED" : "OFF";
                stateLbl.Foreground = armed
                    ? new SolidColorBrush(Color.FromRgb(0x64, 0xB5, 0xF6))
                    : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
            }

            // Example: if the beacon is transmitting and arm is toggled by a bridge report, only
            // the button text and arm label change, and the red display stays.
            if (!_isActive)
            {
                SetIndicatorState(armed ? IndicatorState.Armed : IndicatorState.Idle);
                SetStatusText(
                    armed ? "ARMED — STANDBY" : "DISARMED",
                    armed ? "ELT is armed and monitoring for crash events.\nBeacon will activate automatically on impact."
                          : "ELT is disarmed. No automatic activation will occur.");

                if (!skipGlow) AnimateGlow(armed
                    ? Color.FromArgb(0x15, 0x64, 0xB5, 0xF6)
                    : Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF));
            }
        }

        private void SetActive(bool active)
        {
            _isActive = active;

            var btn = FindName("ActivateBtn") as System.Windows.Controls.Button;
            if (btn != null) btn.Content = active ? "DEACTIVATE" : "ACTIVATE";

            if (active)
            {
                SetIndicatorState(IndicatorState.Transmitting);
                SetStatusText(
                    "BEACON TRANSMITTING",
                    "ELT distress signal is ACTIVE.\nTransmitting on 406 MHz / 121.5 MHz.\nClick NEXT to continue.");
                AnimateGlow(Color.FromArgb(0x22, 0xEF, 0x53, 0x50));
            }
            else
            {
                // Deactivation redraws the arm state so the indicator returns to ARMED or OFFLINE
                // to match _isArmed.
                _alertDismissed = false;
                SetArmed(_isArmed);
            }
        }

        private void SetCrash(bool crashed)
        {
            _isCrashed = crashed;
            var lbl = FindName("CrashLabel") as System.Windows.Controls.TextBlock;
            if (lbl != null)
            {
                lbl.Text = crashed ? "DETECTED" : "NONE";
                lbl.Foreground = crashed
                    ? new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50))
                    : new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
        }

        private void SetLight(bool on)
        {
            _lightOn = on;
            var lbl = FindName("LightLabel") as System.Windows.Controls.TextBlock;
            if (lbl != null)
            {
                lbl.Text = on ? "ON" : "OFF";
                lbl.Foreground = on
                    ? new SolidColorBrush(Color.FromRgb(0xFF, 0xCA, 0x28))
                    : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
            }
            CommandBridge.ELTLightSwitchSend(on ? 1 : 0);
        }

        private void UpdateSimLabel(string sim)
        {
            var lbl = FindName("SimLabel") as System.Windows.Controls.TextBlock;
            if (lbl != null)
            {
                // A null or empty value shows a dash. Any other value gets a prefix, so "X" shows
                // as "MSFS X".
                lbl.Text = string.IsNullOrEmpty(sim) ? "—" : $"MSFS {sim}";
            }
        }

        // --- Indicator state ---
        private enum IndicatorState { Idle, Armed, Transmitting }

        private void SetIndicatorState(IndicatorState state)
        {
            // The alert pulse is stopped and its ring hidden on every change, so only the
            // Transmitting case restarts it. The catch swallows a missing resource.
            try { ((Storyboard)FindResource("AlertPulse"))?.Stop(this); } catch { }
            if (FindName("AlertRing") is System.Windows.Shapes.Ellipse alertRing) alertRing.Opacity = 0;

            switch (state)
            {
                case IndicatorState.Idle:
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                    BadgeBrush.Color = Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF);
                    BadgeIcon.Text = "—";
                    // The idle state is labelled OFFLINE rather than disarmed.
                    IndicatorLabel.Text = "OFFLINE";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                    break;

                case IndicatorState.Armed:
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x80, 0x64, 0xB5, 0xF6));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0x64, 0xB5, 0xF6));
                    BadgeBrush.Color = Color.FromArgb(0xA0, 0x64, 0xB5, 0xF6);
                    BadgeIcon.Text = "A";
                    IndicatorLabel.Text = "ARMED";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0xB5, 0xF6));
                    break;

                case IndicatorState.Transmitting:
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0xB0, 0xEF, 0x53, 0x50));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0xEF, 0x53, 0x50));
                    BadgeBrush.Color = Color.FromRgb(0xEF, 0x53, 0x50);
                    BadgeIcon.Text = "!";
                    IndicatorLabel.Text = "TRANSMITTING";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
                    var pulse = (Storyboard)FindResource("AlertPulse");
                    pulse?.Begin(this);
                    break;
            }
        }

        private void StartSpinner()
        {
            SpinnerCanvas.Visibility = Visibility.Visible;
            var sb = (Storyboard)FindResource("SpinnerRotate");
            sb?.Begin(this);
        }

        private void StopSpinner()
        {
            try { ((Storyboard)FindResource("SpinnerRotate"))?.Stop(this); } catch { }
            // Hidden, unlike Collapsed, keeps the spinner's layout space so the panel does not
            // shift when it stops.
            SpinnerCanvas.Visibility = Visibility.Hidden;
        }

        private void SetStatusText(string title, string body)
        {
            StatusTitle.Text = title;
            StatusBody.Text = body;
        }

        private void AnimateGlow(Color targetColor)
        {
            // Example: the connected red glow has alpha 0x15, which is above 0x10, so it pulses.
            // The neutral white 0x08 and any alpha of 0x10 or less do not.
            bool pulse = targetColor != Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF) &&
                         targetColor.A > 0x10;

            var colorAnim = new ColorAnimation(targetColor, TimeSpan.FromSeconds(0.4));
            // Both animations run for 0.4 s from the current values. Opacity starts from 0 after
            // ResetUI, so the glow fades in.
            GlowBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);
            StatusGlow.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromSeconds(0.4)));

            // When pulse is false, this method does not stop PulseGlow. StopAllTimers is what
            // stops it.
            if (pulse)
            {
                try { ((Storyboard)FindResource("PulseGlow"))?.Begin(this); } catch { }
            }
        }

        private void ResetUI()
        {
            _connected = false;
            _isArmed = false;
            _isActive = false;
            _isCrashed = false;
            _lightOn = false;
            _alertDismissed = false;
            _actionTaken = false;
            SetIndicatorState(IndicatorState.Idle);
            StatusGlow.Opacity = 0;
            NextBtn.IsEnabled = false;
            // BACK stays enabled during connection so the user can return to the intro.
            BackBtn.IsEnabled = true;
        }

        private void StopAllTimers()
        {
            _connectTimer?.Stop();
            // Each storyboard stop has its own try, so a failed lookup does not keep the later
            // ones from stopping.
            try { ((Storyboard)FindResource("SpinnerRotate"))?.Stop(this); } catch { }
            try { ((Storyboard)FindResource("PulseGlow"))?.Stop(this); } catch { }
            try { ((Storyboard)FindResource("AlertPulse"))?.Stop(this); } catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs on every close path, including closes started by BACK or by other code, so
            // cleanup does not depend on the close button.
            StopAllTimers();
            UnsubscribeFromEvents();
            base.OnClosed(e);
        }
    }
}
