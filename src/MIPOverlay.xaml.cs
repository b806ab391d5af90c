/*
 * A WPF window that guides the user through linking a panel device named "MIP-STD" and turning
 * three instruments in 90° steps. It also mirrors hardware events from the static CommandBridge in
 * its status text. The constructor subscribes handlers to CommandBridge events, and each handler
 * moves its work onto the UI thread through Dispatcher.Invoke. Clicking the intro button starts a
 * 1.2 second timer, after which the window marks itself connected and broadcasts that status. Swap
 * buttons and incoming rotation events both write the same rotation fields, and clicks send the
 * new angle back out through CommandBridge.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics;

namespace RenneRia
{
    public partial class MIPOverlay : Window
    {
        /// <summary>
        /// A new timer is created on each BeginConnectSequence, and only the most recent one can be
        /// stopped by StopAllTimers.
        /// </summary>
        private DispatcherTimer? _connectTimer;
        /// <summary>
        /// Holds the looping pulse storyboard, started by OnDeviceLinked, so StopAllTimers can stop
        /// it with this window as the animation target.
        /// </summary>
        private Storyboard? _pulseGlow;
        /// <summary>
        /// The window shown again on Back. It is null when the parameterless constructor is used,
        /// which sends Back down its other branches.
        /// </summary>
        private readonly Window? _previousOverlay;
        /// <summary>
        /// Swap buttons keep these values on multiples of 90 through modulo 360, but
        /// OnInstrumentRotation stores whatever angle the hardware reports.
        /// </summary>
        private int _altimeterRotation = 0; // 0, 90, 180, 270
        private int _attitudeRotation = 0; // 0, 90, 180, 270
        private int _airSpeedRotation = 0; // 0, 90, 180, 270
        private const int RotationStep = 90; // Each rotation is 90 degrees

        /// <summary>
        /// Set by OnDeviceLinked or by a MIP-STD status event, and cleared by ResetUI. It gates the
        /// swap buttons and decides whether the delayed status reset restores the connected text.
        /// </summary>
        private bool _connected = false;
        private bool _rotationMade = false;
        /// <summary>
        /// Holds the last value from the FlightSim event and starts as a dash until the check in
        /// Window_Loaded is answered.
        /// </summary>
        private string _flightSim = "—";

        public MIPOverlay() : this(null) { }

        /// <summary>
        /// Subscribing to static events keeps this window referenced by CommandBridge until
        /// UnsubscribeFromEvents runs. Hiding the window does not unsubscribe, so a hidden instance
        /// still reacts to events.
        /// </summary>
        public MIPOverlay(Window? previousOverlay)
        {
            InitializeComponent();

            // Position at bottom-right corner
            OverlayPositionHelper.PositionBottomRight(this, 20);

            _previousOverlay = previousOverlay;

            // Subscribe to events
            SubscribeToEvents();
        }

        /// <summary>
        /// Every += here needs a matching -= in UnsubscribeFromEvents. Subscribing twice would run
        /// each handler twice per event.
        /// </summary>
        private void SubscribeToEvents()
        {
            CommandBridge.MIPInstrumentRotation += OnInstrumentRotation;
            CommandBridge.MIPKnobValue += OnKnobValueChanged;
            CommandBridge.MIPAttitudeAdjust += OnAttitudeAdjust;
            CommandBridge.MIPAltimeterAdjust += OnAltimeterAdjust;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.FlightSim += OnFlightSimChanged;
        }

        private void UnsubscribeFromEvents()
        {
            CommandBridge.MIPInstrumentRotation -= OnInstrumentRotation;
            CommandBridge.MIPKnobValue -= OnKnobValueChanged;
            CommandBridge.MIPAttitudeAdjust -= OnAttitudeAdjust;
            CommandBridge.MIPAltimeterAdjust -= OnAltimeterAdjust;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.FlightSim -= OnFlightSimChanged;
        }

        /// <summary>
        /// Events may be raised on any thread. Dispatcher.Invoke runs the body synchronously on the
        /// UI thread and blocks the raising thread until it finishes. Status reports for any other
        /// device name are ignored.
        /// </summary>
        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            Dispatcher.Invoke(() =>
            {
                if (deviceName == "MIP-STD")
                {
                    _connected = isConnected;

                    if (isConnected)
                    {
                        StatusTitle.Text = "CONNECTED";
                        StatusBody.Text = "MIP connected successfully.\nUse hardware or click SWAP buttons to rotate instruments.";
                        AnimateGlow(Color.FromArgb(0x15, 0x33, 0x66, 0xCC));
                        NextBtn.IsEnabled = true;
                    }
                    else
                    {
                        StatusTitle.Text = "DISCONNECTED";
                        StatusBody.Text = "Waiting for MIP-STD device connection.\nCheck device and try again.";
                        AnimateGlow(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF));
                        NextBtn.IsEnabled = false;
                    }
                }
            });
        }

        /// <summary>
        /// The reported angle replaces the stored one as-is, so the next click continues from it.
        /// For example, a report of 270 followed by a click gives (270 + 90) % 360 = 0.
        /// Upper-casing makes the name match case-insensitive. Unknown names change no field but
        /// still enable Next and show feedback.
        /// </summary>
        private void OnInstrumentRotation(string instrument, int angle)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[MIPOverlay] Instrument rotation - {instrument}: {angle}°");

                // Update the appropriate instrument status
                switch (instrument.ToUpper())
                {
                    case "ALTIMETER":
                        _altimeterRotation = angle;
                        AltimeterStatus.Text = $"Rotation: {_altimeterRotation}°";
                        break;
                    case "ATTITUDE":
                        _attitudeRotation = angle;
                        AttitudeStatus.Text = $"Rotation: {_attitudeRotation}°";
                        break;
                    case "AIRSPEED":
                        _airSpeedRotation = angle;
                        AirSpeedStatus.Text = $"Rotation: {_airSpeedRotation}°";
                        break;
                }

                _rotationMade = true;
                NextBtn.IsEnabled = true;

                // Show visual feedback
                ShowPressFeedback();
                SetStatusText("COMMAND RECEIVED", $"{instrument} rotated to {angle}°");

                // Reset status after delay
                var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                resetTimer.Tick += (s, e) =>
                {
                    resetTimer.Stop();
                    if (_connected)
                    {
                        StatusTitle.Text = "CONNECTED";
                        StatusBody.Text = "MIP connected successfully.\nUse hardware or click SWAP buttons to rotate instruments.";
                    }
                };
                resetTimer.Start();
            });
        }

        /// <summary>
        /// Knob values only change the status text and animation. No rotation field or Next state
        /// is touched.
        /// </summary>
        private void OnKnobValueChanged(string instrument, int value)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[MIPOverlay] Knob value - {instrument}: {value}");

                // Visual feedback when knobs are used
                SetStatusText("KNOB ADJUSTED", $"{instrument} knob set to {value}");
                ShowPressFeedback();

                // Reset status after delay
                var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                resetTimer.Tick += (s, e) =>
                {
                    resetTimer.Stop();
                    if (_connected)
                    {
                        StatusTitle.Text = "CONNECTED";
                        StatusBody.Text = "MIP connected successfully.\nUse hardware or click SWAP buttons to rotate instruments.";
                    }
                };
                resetTimer.Start();
            });
        }

        /// <summary>
        /// Feedback only. The attitude angle is not stored, and no reset timer is scheduled, so
        /// this message stays until something else overwrites it.
        /// </summary>
        private void OnAttitudeAdjust(string direction, int angle)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[MIPOverlay] Attitude adjusted - {direction}: {angle}°");

                // Show status for attitude adjustment
                SetStatusText("ATTITUDE ADJUSTED", $"Attitude indicator moved {direction} to {angle}°");
                ShowPressFeedback();
            });
        }

        /// <summary>
        /// Like OnAttitudeAdjust, this only shows the message and pops the feedback animation. It
        /// stores no rotation.
        /// </summary>
        private void OnAltimeterAdjust(string direction, int angle)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[MIPOverlay] Altimeter adjusted - {direction}: {angle}°");

                // Show status for altimeter adjustment
                SetStatusText("ALTIMETER ADJUSTED", $"Altimeter {direction} to {angle}°");
                ShowPressFeedback();
            });
        }

        /// <summary>
        /// The stored value is not read anywhere else in this class.
        /// </summary>
        private void OnFlightSimChanged(string simVersion)
        {
            Dispatcher.Invoke(() =>
            {
                _flightSim = simVersion;
            });
        }

        #region Event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn?.Begin(this);

            // Asks CommandBridge for the simulator in use. The answer arrives through the
            // FlightSim event, handled by OnFlightSimChanged.
            CommandBridge.flightSimChecker("CHECK");
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove must be called while the left mouse button is pressed, which this handler
            // ensures, and it lets the window be moved from any point on it.
            DragMove();
        }

        private void IntroOpen_Click(object sender, RoutedEventArgs e)
        {
            ShowMainPanel();
            BeginConnectSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            UnsubscribeFromEvents();
            Close();
        }

        /// <summary>
        /// Order of choice: return to the previous window if there is one, otherwise go back to the
        /// intro panel while unconnected, otherwise close. Events are not unsubscribed here, but
        /// OnClosed handles that for the closing branches.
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

            // This window is passed along so the next overlay can return to it. Hide keeps this
            // instance alive and still subscribed.
            var nextOverlay = new ThrottleInFlightCalibrationOverlay(this);
            nextOverlay.Show();
            this.Hide();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "MIP Instrument Rotation Controls\n\n" +
                "ALTIMETER — Rotates the altimeter gauge display. " +
                "Each press swaps the instrument by 90°.\n\n" +
                "ATTITUDE INDICATOR — Rotates the attitude indicator (artificial horizon).\n\n" +
                "AIR SPEED INDICATOR — Rotates the air speed gauge.\n\n" +
                "Hardware knobs also control these instruments.\n\n" +
                "BACK — Returns to the previous panel.\n\n" +
                "NEXT — Proceeds to the next step (requires at least one rotation).",
                "MIP Rotation Panel Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void AltimeterButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks before the link is up change nothing and send nothing.
            if (!_connected)
            {
                SetStatusText("NOT CONNECTED", "Please wait for device connection.");
                return;
            }

            // The value cycles 0 → 90 → 180 → 270 → 0. The label and Next are updated before the
            // command is sent.
            _altimeterRotation = (_altimeterRotation + RotationStep) % 360;

            AltimeterStatus.Text = $"Rotation: {_altimeterRotation}°";
            ShowPressFeedback();

            _rotationMade = true;
            NextBtn.IsEnabled = true;

            CommandBridge.MIPInstrumentRotationSend("ALTIMETER", _altimeterRotation);
        }

        private void AttitudeButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_connected)
            {
                SetStatusText("NOT CONNECTED", "Please wait for device connection.");
                return;
            }

            _attitudeRotation = (_attitudeRotation + RotationStep) % 360;

            AttitudeStatus.Text = $"Rotation: {_attitudeRotation}°";
            ShowPressFeedback();

            _rotationMade = true;
            NextBtn.IsEnabled = true;

            CommandBridge.MIPInstrumentRotationSend("ATTITUDE", _attitudeRotation);
        }

        private void AirSpeedButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_connected)
            {
                SetStatusText("NOT CONNECTED", "Please wait for device connection.");
                return;
            }

            _airSpeedRotation = (_airSpeedRotation + RotationStep) % 360;

            AirSpeedStatus.Text = $"Rotation: {_airSpeedRotation}°";
            ShowPressFeedback();

            _rotationMade = true;
            NextBtn.IsEnabled = true;

            CommandBridge.MIPInstrumentRotationSend("AIRSPEED", _airSpeedRotation);
        }

        #endregion

        #region UI Sequencing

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

        /// <summary>
        /// The link is simulated. After 1200 ms the window marks itself connected whether or not
        /// the hardware has reported anything. ResetUI runs first, so every rotation returns to 0
        /// and Next is disabled.
        /// </summary>
        private void BeginConnectSequence()
        {
            ResetUI();
            SetStatusText("CONNECTING", "Establishing link to MIP-STD device.\nWaiting for instrument panel...");

            _connectTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1200)
            };
            _connectTimer.Tick += (s, e) =>
            {
                _connectTimer.Stop();
                OnDeviceLinked();
            };
            _connectTimer.Start();
        }

        /// <summary>
        /// Announces the connection to other listeners through CommandBridge. Next stays disabled
        /// here and is enabled later by a rotation or a MIP-STD status event.
        /// </summary>
        private void OnDeviceLinked()
        {
            _connected = true;
            CommandBridge.DeviceConnectionStatusSend("MIP-STD", true);

            SetStatusText("CONNECTED", "MIP rotation controls are active.\nUse the SWAP buttons to cycle instrument orientations.\nThen click NEXT to proceed.");
            AnimateGlow(Color.FromArgb(0x15, 0x33, 0x66, 0xCC));

            _pulseGlow = (Storyboard)FindResource("PulseGlow");
            _pulseGlow?.Begin(this);
        }

        /// <summary>
        /// Stopping before beginning restarts the pop from its first frame when presses come
        /// quickly.
        /// </summary>
        private void ShowPressFeedback()
        {
            var pop = (Storyboard)FindResource("ButtonPressPop");
            pop?.Stop(this);
            pop?.Begin(this);
        }

        private void SetStatusText(string title, string body)
        {
            StatusTitle.Text = title;
            StatusBody.Text = body;
        }

        /// <summary>
        /// Both animations run for 0.4 s toward their targets: the brush goes to the given color
        /// and the glow's opacity goes to fully visible.
        /// </summary>
        private void AnimateGlow(Color targetColor)
        {
            var brushAnim = new ColorAnimation(targetColor, TimeSpan.FromSeconds(0.4));
            GlowBrush.BeginAnimation(SolidColorBrush.ColorProperty, brushAnim);

            var opacityAnim = new DoubleAnimation(1.0, TimeSpan.FromSeconds(0.4));
            StatusGlow.BeginAnimation(OpacityProperty, opacityAnim);
        }

        /// <summary>
        /// Returns the window to its pre-connection state. It clears the flags, zeroes all three
        /// rotations and their labels, hides the glow and disables Next.
        /// </summary>
        private void ResetUI()
        {
            _connected = false;
            _rotationMade = false;
            _altimeterRotation = 0;
            _attitudeRotation = 0;
            _airSpeedRotation = 0;
            AltimeterStatus.Text = "Rotation: 0°";
            AttitudeStatus.Text = "Rotation: 0°";
            AirSpeedStatus.Text = "Rotation: 0°";

            StatusGlow.Opacity = 0;
            NextBtn.IsEnabled = false;
            BackBtn.IsEnabled = true;
        }

        /// <summary>
        /// Only the connect timer and the pulse storyboard are stopped. The per-event reset timers
        /// run out on their own.
        /// </summary>
        private void StopAllTimers()
        {
            _connectTimer?.Stop();
            _pulseGlow?.Stop(this);
        }

        /// <summary>
        /// Covers every way the window can close, not just the close button. Removing a handler
        /// that is already gone has no effect, so a second unsubscribe after CloseButton_Click is
        /// harmless.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopAllTimers();
            UnsubscribeFromEvents();
            base.OnClosed(e);
        }

        #endregion
    }
}
