/*
 * Runs a parking-brake setup window: an intro panel leads to a main panel, where a timed
 * connection sequence (a 900 ms delay, then a progress bar) ends in a ready state and a request
 * for the current brake state. CommandBridge events report device connection, device readiness,
 * the flight simulator and the brake state. Each handler moves onto the UI thread and updates the
 * indicator, the instruction text and the NEXT button. NEXT is enabled only by an "On" brake
 * state; clicking it shows a YokeInFlightCalibrationOverlay and hides this window. The flags
 * _connected, _isInSetupMode and _hasReceivedBrakeState link the timed sequence to the event
 * handlers, and the Back, Close and window-closed paths stop the timers.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class ParkingBrakeOverlay : Window
    {
        /// <summary>
        /// Visual phases of the indicator, applied by SetIndicatorState. A brake-state message
        /// later overrides the indicator directly, without going through this enum.
        /// </summary>
        private enum IndicatorState { Idle, Scanning, SignalFound, Ready }

        /// <summary>
        /// Window that Back returns to. It is null when the parameterless constructor is used, and
        /// then Back either returns to the intro panel or closes.
        /// </summary>
        private readonly Window _previousOverlay;
        /// <summary>
        /// One-shot timers created by StartConnectionSequence and StartProgressBar. StopAllTimers
        /// stops them with null checks because they stay null until a sequence has started.
        /// </summary>
        private DispatcherTimer _connectTimer;
        private DispatcherTimer _progressTimer;
        private DispatcherTimer _countdownTimer;

        /// <summary>
        /// Accumulated percentage for the bar, from 0 to 100. It is reset by ResetUI and clamped at
        /// 100 in ProgressTimer_Tick.
        /// </summary>
        private double _progressValue = 0;
        /// <summary>
        /// Each 40 ms tick adds 1.4, so 100 is passed on tick 72 (about 100.8, clamped to 100).
        /// That takes about 2.9 s, or about 3.8 s with the 900 ms connect delay.
        /// </summary>
        private const double PROGRESS_STEP = 1.4;
        private const double PROGRESS_INTERVAL = 40;
        private const double CONNECT_DELAY_MS = 900;
        /// <summary>
        /// ProgressFill width at 100%; for example, 50% gives a width of 135.
        /// </summary>
        private const double PROGRESS_BAR_MAX = 270;

        /// <summary>
        /// Starting number for ShowCountdownNumber, which counts 3, 2, 1 and finishes when the
        /// value reaches 0. ResetUI restores it to 3.
        /// </summary>
        private int _countdownValue = 3;

        private bool _isBrakeEngaged = false;
        /// <summary>
        /// Set by OnDeviceReady or OnConnectionComplete, and cleared by ResetUI or by a disconnect
        /// in setup mode. Back uses it to decide whether to return to the intro panel.
        /// </summary>
        private bool _connected = false;
        private string _flightSim = "—";
        /// <summary>
        /// True while the main panel is showing. Disconnect messages only change the UI when this
        /// is set.
        /// </summary>
        private bool _isInSetupMode = false;
        /// <summary>
        /// Set by the first brake-state message after a reset. The retry timer and the end of the
        /// countdown send GET_STATE again only while it is false.
        /// </summary>
        private bool _hasReceivedBrakeState = false;

        /// <summary>
        /// Chains to the main constructor with no previous window, so Back cannot return anywhere.
        /// </summary>
        public ParkingBrakeOverlay() : this(null) { }

        public ParkingBrakeOverlay(Window previousOverlay)
        {
            InitializeComponent();
            // The window is positioned and its handlers are attached before it is shown, so brake
            // or device events raised right after showing are not missed.
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;

            // CommandBridge holds these handlers, which keeps this window reachable until they are
            // removed. The Closed handler, UnsubscribeEvents and OnClosed all remove them, and
            // removing a handler twice is a no-op in C#.
            CommandBridge.ParkingBrakeStateChanged += OnParkingBrakeStateChanged;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.DeviceReady += OnDeviceReady;
            CommandBridge.FlightSim += OnFlightSimChanged;

            Closed += (s, e) =>
            {
                CommandBridge.ParkingBrakeStateChanged -= OnParkingBrakeStateChanged;
                CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
                CommandBridge.DeviceReady -= OnDeviceReady;
                CommandBridge.FlightSim -= OnFlightSimChanged;
            };

            Debug.WriteLine("[ParkingBrakeOverlay] Constructor - Subscribed to events");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the fade-in resource on this window and sends the CHECK request, whose answer
            // arrives through OnFlightSimChanged.
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
            CommandBridge.flightSimChecker("CHECK");
            Debug.WriteLine("[ParkingBrakeOverlay] Window Loaded");

            // Sets setup mode if the main panel is already visible when the window loads, for
            // example when the markup shows it by default.
            if (MainPanel.Visibility == Visibility.Visible)
            {
                _isInSetupMode = true;
            }
        }

        /// <summary>
        /// DragMove needs the left button held down, which is always true inside this handler, so
        /// the window can be dragged from any element that lets the event through.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Dispatcher.Invoke runs the body on the UI thread, which the controls require, and
            // blocks the caller until it finishes.
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[ParkingBrakeOverlay] Device {deviceName} connection status: {(isConnected ? "Connected" : "Disconnected")}");

                // Only a disconnect during setup is acted on. A reconnect (isConnected true)
                // changes nothing here; readiness is reported separately through DeviceReady.
                if (!isConnected && _isInSetupMode)
                {
                    SetInstructionText("DEVICE DISCONNECTED", "PBK-STD device is no longer connected.\nCheck connection and try again.");
                    NextBtn.IsEnabled = false;
                    _connected = false;
                }
            });
        }

        private void OnDeviceReady()
        {
            // Marks the device connected without waiting for the progress bar, then asks for the
            // brake state so the indicator can reflect the hardware.
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine("[ParkingBrakeOverlay] Device Ready event received");
                _connected = true;
                SetIndicatorState(IndicatorState.Ready);
                SetInstructionText("PARKING BRAKE READY", "Device is ready.\nBrake state will be reflected from hardware.");

                // Request current brake state after device ready
                CommandBridge.ParkingBrakeOffSend("GET_STATE");
            });
        }

        private void OnParkingBrakeStateChanged(string state)
        {
            // BeginInvoke queues the update without blocking the sender, unlike the other
            // handlers, which use Invoke.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Debug.WriteLine($"[ParkingBrakeOverlay] OnParkingBrakeStateChanged: {state}");
            // Recorded before the state check, so any message, even an unexpected state, stops the
            // GET_STATE retries.
            _hasReceivedBrakeState = true;
            
                // The comparison is exact and case-sensitive. "on", "Off", an empty string or null
                // all fall to the released branch and disable NEXT.
                if (state == "On")
                {
                _isBrakeEngaged = true;
                    IndicatorLabel.Text = "ENGAGED";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x4C, 0xAF, 0x50));
                IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0xCC, 0x4C, 0xAF, 0x50));
                IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x22, 0x4C, 0xAF, 0x50));
                    InstructionTitle.Text = "BRAKE ENGAGED";
                    InstructionBody.Text = "Parking brake is active. Aircraft is secured.\nClick NEXT to continue.";
                InstructionBody.Foreground = new SolidColorBrush(Color.FromRgb(0x81, 0xC7, 0x84));
                    // This is the only place NEXT becomes enabled, so moving on always requires an
                    // engaged brake.
                    NextBtn.IsEnabled = true;

                    // Passing null removes any running opacity animation, so the local opacity of
                    // 1 set next takes effect before the blink starts.
                    IndicatorDot.BeginAnimation(UIElement.OpacityProperty, null);
                    IndicatorRing.BeginAnimation(UIElement.OpacityProperty, null);
                IndicatorDot.Opacity = 1;
                IndicatorRing.Opacity = 1;

                    // Blinks opacity from 1.0 to 0.15 and back three times: 180 ms each way, so
                    // 360 ms per cycle and about 1.08 s in total, holding at 1.0 afterwards.
                    var dotAnim = new DoubleAnimation
                    {
                    From = 1.0,
                    To = 0.15,
                    Duration = TimeSpan.FromMilliseconds(180),
                        AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(3),
                    FillBehavior = FillBehavior.HoldEnd
                };

                    // Restores full opacity once the blink animation has finished.
                    dotAnim.Completed += (s, e) =>
                    {
                    IndicatorDot.Opacity = 1;
                    IndicatorRing.Opacity = 1;
                    };

                    IndicatorDot.BeginAnimation(UIElement.OpacityProperty, dotAnim);
                    // The ring gets its own clone of the animation, so each element runs its own
                    // animation.
                    IndicatorRing.BeginAnimation(UIElement.OpacityProperty, dotAnim.Clone());
                }
                else
                {
                _isBrakeEngaged = false;
                    // Stops any blink still running from an earlier "On" message, so the released
                    // look is not dimmed by an animation part-way through.
                    IndicatorDot.BeginAnimation(UIElement.OpacityProperty, null);
                    IndicatorRing.BeginAnimation(UIElement.OpacityProperty, null);

                    IndicatorLabel.Text = "RELEASED";
                IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                    InstructionTitle.Text = "BRAKE RELEASED";
                    InstructionBody.Text = "Parking brake is disengaged. Aircraft may roll.\nEngage brake to continue.";
                InstructionBody.Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
                IndicatorDot.Opacity = 1;
                IndicatorRing.Opacity = 1;
                    NextBtn.IsEnabled = false;
                }
            }));
        }

        private void OnFlightSimChanged(string simVersion)
        {
            Dispatcher.Invoke(() =>
            {
                // Keeps the raw value. The label shows "—" for null or empty input; otherwise it
                // shows the value after an "MSFS " prefix.
                _flightSim = simVersion;
                // FindName returns null if no element has that name, and then the label update is
                // skipped.
                var simLabel = this.FindName("SimLabel") as TextBlock;
                if (simLabel != null)
                {
                    simLabel.Text = string.IsNullOrEmpty(simVersion) ? "—" : $"MSFS {simVersion}";
                }
            });
        }

        private void IntroOpen_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[ParkingBrakeOverlay] IntroOpen_Click - Starting connection sequence");
            // The main panel must be visible before the sequence starts, because ResetUI reads its
            // visibility to set _isInSetupMode.
            ShowMainPanel();
            StartConnectionSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[ParkingBrakeOverlay] CloseButton_Click");
            // Stops the timers and removes the handlers before Close, so no callback reaches a
            // closing window.
            StopAllTimers();
            UnsubscribeEvents();
            Close();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[ParkingBrakeOverlay] BackButton_Click");
            StopAllTimers();

            // Back order: return to the previous window if there is one; otherwise go back to the
            // intro panel if setup had connected; otherwise close.
            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                Close();
            }
            else if (_isInSetupMode && _connected)
            {
                ShowIntroPanel();
                // ShowIntroPanel has already cleared _isInSetupMode, so this line repeats that
                // state.
                _isInSetupMode = false;
            }
            else
            {
                Close();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[ParkingBrakeOverlay] NextButton_Click");
            // Only the timers are stopped. Hide, unlike Close, leaves this window open and its
            // CommandBridge handlers attached.
            StopAllTimers();
            var nextOverlay = new ClassSettings.YokeInFlightCalibrationOverlay();
            nextOverlay.Show();
            this.Hide();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Static help text; it does not depend on the current brake or connection state.
            MessageBox.Show(
                "Parking Brake Control Panel\n\n" +
                "ENGAGE — Activates the aircraft parking brake.\n\n" +
                "RELEASE — Disengages the parking brake.\n\n" +
                "The indicator shows the current brake state (ENGAGED/RELEASED).\n\n" +
                "NEXT is only enabled when the brake is engaged.\n\n" +
                "Ensure the PBK-STD device is connected before use.",
                "Parking Brake Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
            // The success overlay is hidden by opacity and by turning off hit testing, so it
            // neither shows nor catches clicks over the intro panel.
            SuccessOverlay.Opacity = 0;
            SuccessOverlay.IsHitTestVisible = false;
            _isInSetupMode = false;
        }

        private void ShowMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            _isInSetupMode = true;
        }

        private void StartConnectionSequence()
        {
            // Each run starts from a full reset (progress, countdown and flags), so pressing the
            // intro button again restarts cleanly.
            ResetUI();
            StartSpinner();
            SetInstructionText("READING DEVICE", "Initializing parking brake connection.\nPlease wait...");

            // A new timer is created on every run, and each one stops itself on its first tick, so
            // its handler runs only once.
            _connectTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(CONNECT_DELAY_MS)
            };
            _connectTimer.Tick += (s, e) =>
            {
                _connectTimer.Stop();
                SetIndicatorState(IndicatorState.Scanning);
                SetInstructionText("DETECTING SIGNAL", "Scanning for PBK-STD device signal...");
                ShowProgressBar();
                StartProgressBar();
            };
            _connectTimer.Start();
        }

        private void ResetUI()
        {
            _progressValue = 0;
            _countdownValue = 3;
            _connected = false;
            _isBrakeEngaged = false;
            // Setup mode follows panel visibility, which ShowMainPanel has just set to visible
            // when this is reached from IntroOpen_Click.
            _isInSetupMode = MainPanel.Visibility == Visibility.Visible;
            // Clearing this flag re-arms the GET_STATE retries for the new sequence.
            _hasReceivedBrakeState = false;
            SetIndicatorState(IndicatorState.Idle);
            ProgressStack.Visibility = Visibility.Collapsed;
            CountdownStack.Visibility = Visibility.Collapsed;
            ProgressFill.Width = 0;
            ProgressLabel.Text = "0%";
            NextBtn.IsEnabled = false;
            BackBtn.IsEnabled = true;
        }

        private void ShowProgressBar() => ProgressStack.Visibility = Visibility.Visible;

        private void StartProgressBar()
        {
            // Each tick adds PROGRESS_STEP, which advances the bar about 1.4% every 40 ms until it
            // reaches 100.
            _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PROGRESS_INTERVAL) };
            _progressTimer.Tick += ProgressTimer_Tick;
            _progressTimer.Start();
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            _progressValue += PROGRESS_STEP;
            // Clamps the overshoot of the last tick, for example from about 100.8 to 100, so the
            // bar never passes PROGRESS_BAR_MAX.
            if (_progressValue >= 100) _progressValue = 100;
            double barWidth = (_progressValue / 100.0) * PROGRESS_BAR_MAX;
            ProgressFill.Width = barWidth;
            // Truncates, so a value of 99.4 shows as "99%" and the label reads "100%" only on the
            // final tick.
            ProgressLabel.Text = $"{(int)_progressValue}%";

            if (_progressValue >= 100)
            {
                // Stops the timer before the completion work, so OnConnectionComplete runs once
                // per sequence.
                _progressTimer.Stop();
                ProgressStack.Visibility = Visibility.Collapsed;
                StopSpinner();
                OnConnectionComplete();
            }
        }

        private void OnConnectionComplete()
        {
            _connected = true;
            SetIndicatorState(IndicatorState.Ready);
            SetInstructionText("PARKING BRAKE READY", "Device is ready.\nBrake state will be reflected from hardware.");
            
            // Request current brake state
            CommandBridge.ParkingBrakeOffSend("GET_STATE");
            
            var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            retry.Tick += (s, e) =>
            {
                // Stops itself on the first tick, so this is a single retry, not a repeating poll.
                retry.Stop();
                if (!_hasReceivedBrakeState)
                {
                    Debug.WriteLine("[ParkingBrakeOverlay] Retry: requesting brake state again");
                    CommandBridge.ParkingBrakeOffSend("GET_STATE");
                }
            };
            retry.Start();
        }

        private void ShowCountdownNumber(int number)
        {
            CountdownNumber.Text = number.ToString();
            var popStoryboard = (Storyboard)FindResource("CountdownPop");
            // Cloning gives each number its own storyboard, so the Completed handler added here
            // does not pile up on the shared resource.
            var storyboard = popStoryboard.Clone();
            storyboard.Completed += (s, e) =>
            {
                // Counts down recursively: 3 shows, then 2, then 1, and when the value reaches 0
                // the countdown hides and the ready state is shown.
                _countdownValue--;
                if (_countdownValue > 0)
                    ShowCountdownNumber(_countdownValue);
                else
                {
                    CountdownStack.Visibility = Visibility.Collapsed;
                    SetIndicatorState(IndicatorState.Ready);
                    SetInstructionText("PARKING BRAKE READY", "Device is ready.\nBrake state will be reflected from hardware.");
                    if (!_hasReceivedBrakeState)
                    {
                        CommandBridge.ParkingBrakeOffSend("GET_STATE");
                    }
                }
            };
            storyboard.Begin(this);
        }

        /// <summary>
        /// Idle and Scanning share brushes and differ only in the label, and SignalFound and Ready
        /// do the same. New brushes are created on every call.
        /// </summary>
        private void SetIndicatorState(IndicatorState state)
        {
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
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0x64, 0xB5, 0xF6));
                    IndicatorRing.Stroke = new SolidColorBrush(Color.FromArgb(0x80, 0x64, 0xB5, 0xF6));
                    IndicatorRing.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0x64, 0xB5, 0xF6));
                    IndicatorLabel.Text = "SIGNAL FOUND";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0xB5, 0xF6));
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
            // Begun with this window as the containing object; StopSpinner and StopAllTimers stop
            // it on the same object.
            var storyboard = (Storyboard)FindResource("SpinnerRotate");
            storyboard.Begin(this);
        }

        private void StopSpinner()
        {
            var storyboard = (Storyboard)FindResource("SpinnerRotate");
            storyboard.Stop(this);
            // Collapsing the canvas hides the spinner even if the storyboard keeps running.
            SpinnerCanvas.Visibility = Visibility.Collapsed;
        }

        private void SetInstructionText(string title, string body)
        {
            InstructionTitle.Text = title;
            InstructionBody.Text = body;
        }

        private void ShowSuccessOverlay(bool engaged)
        {
            // The content is rebuilt only when the overlay's child is a StackPanel. The old
            // children are cleared first, so repeated calls do not stack checkmarks.
            if (SuccessOverlay.Child is StackPanel successPanel)
            {
                successPanel.Children.Clear();
                var checkmark = new TextBlock
                {
                    Text = "✓",
                    FontSize = 80,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var title = new TextBlock
                {
                    Text = engaged ? "PARKING BRAKE ENGAGED" : "PARKING BRAKE RELEASED",
                    FontFamily = new FontFamily("Montserrat"),
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 4)
                };

                var subtitle = new TextBlock
                {
                    Text = engaged ? "Parking brake is now active." : "Parking brake has been released.",
                    FontFamily = new FontFamily("Montserrat"),
                    Foreground = new SolidColorBrush(Color.FromArgb(0x99, 0xDD, 0xFF, 0x99)),
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                successPanel.Children.Add(checkmark);
                successPanel.Children.Add(title);
                successPanel.Children.Add(subtitle);
            }

            // Hit testing is turned on while the SuccessPop storyboard shows the overlay, and
            // turned off again when it is dismissed.
            SuccessOverlay.IsHitTestVisible = true;
            var storyboard = (Storyboard)FindResource("SuccessPop");
            storyboard.Begin(this);

            // Dismisses after 1.5 s. The opacity check skips the reset when the overlay is already
            // hidden, for example by ShowIntroPanel.
            var dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            dismissTimer.Tick += (s, e) =>
            {
                dismissTimer.Stop();
                if (SuccessOverlay.Opacity > 0)
                {
                    SuccessOverlay.Opacity = 0;
                    SuccessOverlay.IsHitTestVisible = false;
                }
            };
            dismissTimer.Start();
        }

        private void UnsubscribeEvents()
        {
            // These removals match the subscriptions made in the constructor. Removing a handler
            // that is not attached does nothing, so calling this more than once has no extra
            // effect.
            CommandBridge.ParkingBrakeStateChanged -= OnParkingBrakeStateChanged;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.DeviceReady -= OnDeviceReady;
            CommandBridge.FlightSim -= OnFlightSimChanged;
            Debug.WriteLine("[ParkingBrakeOverlay] Unsubscribed from events");
        }

        private void StopAllTimers()
        {
            // The null checks cover timers that were never created because no sequence has
            // started.
            _connectTimer?.Stop();
            _progressTimer?.Stop();
            _countdownTimer?.Stop();

            // FindResource throws when a key cannot be found. The empty catch keeps such an error
            // from breaking the Back, Next, Close or closing path.
            try { ((Storyboard)FindResource("SpinnerRotate")).Stop(this); } catch { }
            try { ((Storyboard)FindResource("PulseGlow")).Stop(this); } catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            Debug.WriteLine("[ParkingBrakeOverlay] OnClosed");
            // Runs on every close, including the Close calls in the Back branches, so timers and
            // handlers are released even when the close buttons are not used.
            StopAllTimers();
            UnsubscribeEvents();
            base.OnClosed(e);
        }
    }
}
