/*
 * Runs the calibration window for a G1000 PFD controller. After an intro panel, the user toggles
 * calibration, which sends start and end commands on both the PFD and MFD channels through
 * CommandBridge. The first soft-key value that arrives while calibration is active turns the
 * indicator green and enables Next. The mode buttons send a swap value and a mode string on both
 * channels and disable whichever mode is current. Bridge events are subscribed on Loaded and
 * removed on close, and their handlers run through the dispatcher, so _calibrationActive,
 * _signalReceived and _selectedMode change only on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;


namespace RenneRia
{
    public partial class G1000CalibrationOverlay : Window
    {
        /// <summary>
        /// Window that Back shows again and that SWITCH PFD/MFD hands to the MFD overlay. It is
        /// null when the parameterless constructor is used, and then Back returns to this window's
        /// own intro panel instead.
        /// </summary>
        private readonly Window _previousOverlay;


        // ── State ──
        private bool _signalReceived = false;
        /// <summary>
        /// Gates writing the last received command into DebugOutput in OnSoftKeyPressed.
        /// </summary>
        private bool _showDebug = false; // Debug output disabled
        /// <summary>
        /// Checked by the mode buttons' early returns so that a mode already selected is not sent
        /// again; InitializeButtonStates sets it to "G1000".
        /// </summary>
        private string _selectedMode = ""; // "G1000" or "SixPack"
        /// <summary>
        /// True between the start and end of a session. Both the CALIBRATE toggle and the
        /// CalibrationHasStarted/Ended commands from CommandBridge set it, and Back, Next, Close
        /// and SWITCH check it before sending end notifications.
        /// </summary>
        private bool _calibrationActive = false;


        /// <summary>
        /// Passes no previous window, so Back falls back to showing the intro panel.
        /// </summary>
        public G1000CalibrationOverlay() : this(null)
        {
        }

        /// <summary>
        /// InitializeButtonStates reads named buttons that exist only after InitializeComponent has
        /// run, so that call must stay first in the constructor.
        /// </summary>
        public G1000CalibrationOverlay(Window previousOverlay)
        {
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;

            // Set default states - G1000 MODE active
            InitializeButtonStates();
        }

        // ================================================================
        //  INITIALIZE BUTTON STATES
        // ================================================================

        private void InitializeButtonStates()
        {
            // Set G1000_MODE as default
            _selectedMode = "G1000";
            // The current mode's button is disabled, which is how the help text tells the user
            // which mode is active. G1000 is selected at start without sending any command to the
            // controller.
            G1000ModeBtn.IsEnabled = false; // Disable G1000 button
            SixPackModeBtn.IsEnabled = true; // Enable Six Pack button
            SwitchPfdMfdBtn.IsEnabled = true;

            // CALIBRATE button is always enabled by default
            CalibrateBtn.IsEnabled = true;
        }


        // ================================================================
        //  STARTUP & CLEANUP
        // ================================================================

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Passing this as the containing object lets the storyboard resolve its named targets
            // inside this window.
            var fadeInStoryboard = (Storyboard)Resources["FadeIn"];
            fadeInStoryboard.Begin(this);

            // Both the PFD and MFD soft-key events feed the same handler, so a key from either
            // channel counts as the signal. UnsubscribeEvents undoes all four subscriptions.
            CommandBridge.G1000CalibrationValue      += OnSoftKeyPressed;
            CommandBridge.G1000MFDCalibrationValue   += OnSoftKeyPressed;
            CommandBridge.G1000Calibration           += OnCalibrationCommand;
            CommandBridge.DeviceConnectionStatus     += OnDeviceConnectionStatus;
        }

        /// <summary>
        /// Only the two known command strings change _calibrationActive; any other string is just
        /// logged. The CALIBRATE button's colours are set only by its click handler, not here.
        /// </summary>
        private void OnCalibrationCommand(string command)
        {
            // BeginInvoke queues the work on this window's UI thread, so the flag is written on
            // the same thread the click handlers use.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Debug.WriteLine($"[G1000 PFD Calibration] Command received: {command}");

                // Command format: "CalibrationHasStarted" or "CalibrationHasEnded"
                if (command == "CalibrationHasStarted")
                {
                    _calibrationActive = true;
                    Debug.WriteLine("[G1000 PFD] Calibration mode ACTIVE");
                }
                else if (command == "CalibrationHasEnded")
                {
                    _calibrationActive = false;
                    Debug.WriteLine("[G1000 PFD] Calibration mode ENDED");
                }
            }));
        }

        /// <summary>
        /// Only logs. Names equal to G1T-XFD or containing XFD pass the filter, and nothing on
        /// screen changes.
        /// </summary>
        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Check if this is a G1000 PFD device (G1T-XFD or contains XFD)
                if (deviceName == "G1T-XFD" || deviceName.Contains("XFD"))
                {
                    Debug.WriteLine($"[G1000 PFD] Device {deviceName} connection: {isConnected}");
                }
            }));
        }

        /// <summary>
        /// Reacts to the first soft key received while calibration is active. _signalReceived
        /// blocks repeats until CALIBRATE starts a new session or ResetIndicator clears it, so
        /// later presses only log and update the debug text. Keys that arrive with calibration off
        /// are ignored apart from logging.
        /// </summary>
        private void OnSoftKeyPressed(string controlId)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Debug.WriteLine($"[G1000 PFD Calibration] Soft key pressed: {controlId}");

                // Update debug output if enabled
                if (_showDebug)
                {
                    DebugOutput.Text = $"Last command: {controlId}";
                }

                // If we're in calibration mode, this is the signal
                if (_calibrationActive && !_signalReceived)
                {
                    // Set first so that a second queued press in the same session skips the whole
                    // success sequence.
                    _signalReceived = true;

                    // Transition indicator to green
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(255, 0x4C, 0xAF, 0x50));
                    IndicatorRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0x4C, 0xAF, 0x50));
                    IndicatorRing.Background = new SolidColorBrush(Color.FromArgb(0x22, 0x4C, 0xAF, 0x50));
                    IndicatorLabel.Text = "SIGNAL RECEIVED";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x81, 0xC7, 0x84));

                    // Instruction panel updates
                    InstructionTitle.Text = "SOFT KEY DETECTED!";
                    InstructionBody.Text = "Signal received successfully.\nPress NEXT to continue.";
                    InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x81, 0xC7, 0x84));

                    // Enable Next button
                    NextBtn.IsEnabled = true;

                    // Start pulse glow
                    var pulseStoryboard = (Storyboard)Resources["PulseGlow"];
                    // The glow takes the same green as the dot, at the low alpha 0x22, before
                    // PulseGlow restarts.
                    GlowBrush.Color = Color.FromArgb(0x22, 0x4C, 0xAF, 0x50);
                    pulseStoryboard.Begin(this);

                    // Show success overlay
                    var successStoryboard = (Storyboard)Resources["SuccessPop"];
                    // Made hit-testable while it shows; the hide animation below switches this off
                    // again so the overlay stops taking mouse input once it has faded.
                    SuccessOverlay.IsHitTestVisible = true;
                    successStoryboard.Begin(this);

                    // Auto-hide success overlay after animation
                    var hideAnimation = new System.Windows.Media.Animation.DoubleAnimation(1, 0, new System.Windows.Duration(TimeSpan.FromSeconds(0.8)))
                    {
                        // Example: opacity holds for 2.5 s, then fades from 1 to 0 over 0.8 s, so
                        // the overlay is invisible and inert about 3.3 s after the key press.
                        BeginTime = TimeSpan.FromSeconds(2.5)
                    };
                    hideAnimation.Completed += (_, _) => SuccessOverlay.IsHitTestVisible = false;
                    SuccessOverlay.BeginAnimation(UIElement.OpacityProperty, hideAnimation);
                }
            }));
        }


        // ================================================================
        //  BUTTON CLICK HANDLERS
        // ================================================================

        // SWITCH PFD/MFD Button - Switch to MFD calibration window
        private void SwitchPfdMfdButton_Click(object sender, RoutedEventArgs e)
        {
            // Sends value 1 on the swap channel, the same value the G1000 MODE button sends, then
            // flashes the button green for 200 ms.
            Debug.WriteLine("[G1000 PFD] SWITCH PFD/MFD button clicked");

            // Send command for SWITCH PFD/MFD button click (Command_7 value 1)
            CommandBridge.XFDSwapSend(1);

            // Visual feedback on button click
            Brush originalColor = SwitchPfdMfdBtn.Background;
            SwitchPfdMfdBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

            // One-shot timer: the tick restores the captured brush and then stops itself, so it
            // fires only once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, args) =>
            {
                SwitchPfdMfdBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            // Stop calibration mode if active
            if (_calibrationActive)
            {
                // Both the PFD and MFD channels are told to end, matching how CALIBRATE started
                // them on both.
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
            }

            // Open MFD calibration window
            var mfdCalibrationWindow = new G1000MFDCalibrationOverlay(_previousOverlay);
            // The MFD overlay receives this window's own previous window rather than this window.
            // This window then closes, and OnClosed removes its bridge subscriptions.
            mfdCalibrationWindow.Show();
            Close();
        }

        // G1000 MODE Button - Send G1000_MODE command
        private void G1000ModeButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns early when G1000 is already selected. Otherwise it sends swap value 1 and
            // the G1000_MODE string on both the PFD and MFD value channels before updating the
            // buttons.
            Debug.WriteLine("[G1000 PFD] G1000 MODE button clicked");

            // Check if already in G1000_MODE
            if (_selectedMode == "G1000") return;

            // Send command for G1000 MODE button click (Command_7 value 1)
            CommandBridge.XFDSwapSend(1);

            CommandBridge.G1000CalibrationValueSend2("G1000_MODE");

            CommandBridge.SendG1000MFDCalibrationValue("G1000_MODE");

            // Update selected mode and button states
            _selectedMode = "G1000";
            // Swapping which button is disabled shows the active mode on screen and prevents it
            // from being sent again.
            G1000ModeBtn.IsEnabled = false; // Disable G1000 button
            SixPackModeBtn.IsEnabled = true; // Enable Six Pack button

            // Visual feedback on button click
            Brush originalColor = G1000ModeBtn.Background;
            G1000ModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, args) =>
            {
                G1000ModeBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            // Update instruction text
            InstructionBody.Text = $"Switching to G1000 Mode...";

            // Reset instruction text after a moment
            var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // After 1.5 s, the soft-key prompt replaces the temporary "Switching" text, but only
            // while calibration is off; with calibration on, the body text is left as it is.
            resetTimer.Tick += (s, args) =>
            {
                if (!_calibrationActive)
                {
                    InstructionBody.Text = "Press any soft key on your G1000 PFD controller.\nThe indicator will turn green when detected.";
                }
                resetTimer.Stop();
            };
            resetTimer.Start();
        }

        // CALIBRATE Button - Start/Stop calibration mode
        private void CalibrateButton_Click(object sender, RoutedEventArgs e)
        {
            // Flips the local state first, then repaints the button and notifies both channels to
            // match the new state.
            Debug.WriteLine("[G1000 PFD] CALIBRATE button clicked");

            // Toggle calibration mode state
            _calibrationActive = !_calibrationActive;

            if (_calibrationActive)
            {
                // START calibration - button turns GREEN
                CalibrateBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
                CalibrateBtn.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

                // Reset signal detection
                _signalReceived = false;
                // Starting a session clears any earlier detection so the next soft key lights the
                // indicator again; Next stays disabled until that happens.
                NextBtn.IsEnabled = false;

                // Update indicator to waiting state
                IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                // Grey waiting palette, the same values ResetIndicator uses.
                IndicatorRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                IndicatorRing.Background = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                IndicatorLabel.Text = "WAITING FOR SIGNAL";
                IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(0x88, 0x88, 0x88, 0x88));

                // Instruction panel updates
                InstructionTitle.Text = "CALIBRATION ACTIVE";
                InstructionBody.Text = "Press any soft key on your G1000 PFD controller.\nThe indicator will turn green when detected.";

                // Send calibration start command
                CommandBridge.G1000CalibrationSend2("CalibrationHasStarted");
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasStarted");

                Debug.WriteLine("[G1000 PFD] Calibration mode STARTED");
            }
            else
            {
                // END calibration - button turns GRAY
                CalibrateBtn.Background = new SolidColorBrush(Color.FromArgb(255, 44, 62, 80));
                // Ending repaints CALIBRATE in the dark grey that IntroStart also sets and labels
                // the indicator NO SIGNAL. _signalReceived and NextBtn are left unchanged, so a
                // signal caught during the session still allows Next.
                CalibrateBtn.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

                // Update instruction text
                InstructionTitle.Text = "CALIBRATION ENDED";
                InstructionBody.Text = "Calibration mode ended.\nPress CALIBRATE again to restart.";

                // Send calibration end command
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");

                Debug.WriteLine("[G1000 PFD] Calibration mode ENDED");

                // Reset indicator
                IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                IndicatorRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                IndicatorRing.Background = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                IndicatorLabel.Text = "NO SIGNAL";
                IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(0x88, 0x88, 0x88, 0x88));
            }
        }

        // SIX PACK MODE Button - switches the controller to classic Six Pack mode
        private void SixPackModeButton_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors G1000 MODE: returns early if SixPack is selected, otherwise sends swap value
            // 0 and SIX_PACK_MODE on both channels.
            Debug.WriteLine("[G1000 PFD] SIX PACK MODE button clicked");

            // Check if already in SixPack
            if (_selectedMode == "SixPack") return;

            // Send command for SIX PACK mode switch
            CommandBridge.XFDSwapSend(0);

            CommandBridge.G1000CalibrationValueSend2("SIX_PACK_MODE");

            CommandBridge.SendG1000MFDCalibrationValue("SIX_PACK_MODE");

            // Update selected mode and button states
            _selectedMode = "SixPack";
            SixPackModeBtn.IsEnabled = false; // Disable Six Pack button
            G1000ModeBtn.IsEnabled = true; // Enable G1000 button

            // Visual feedback on button click
            Brush originalColor = SixPackModeBtn.Background;
            SixPackModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, args) =>
            {
                SixPackModeBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            // Update instruction text
            InstructionBody.Text = $"Switching to Six Pack Mode...";

            // Reset instruction text after a moment
            var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            resetTimer.Tick += (s, args) =>
            {
                if (!_calibrationActive)
                {
                    InstructionBody.Text = "Press any soft key on your G1000 PFD controller.\nThe indicator will turn green when detected.";
                }
                resetTimer.Stop();
            };
            resetTimer.Start();
        }


        // ── Intro ──

        private void IntroStart_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the panels and enables Next right away, so the user can move on without
            // detecting a signal.
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            NextBtn.IsEnabled = true;

            // Start pulse animation immediately on main screen
            var pulseStoryboard = (Storyboard)Resources["PulseGlow"];
            pulseStoryboard.Begin(this);

            // Initialize states
            _calibrationActive = false;
            // The main screen starts with calibration off and no signal. Only the CALIBRATE
            // background is reset here, to the dark grey used when a session ends.
            _signalReceived = false;
            CalibrateBtn.Background = new SolidColorBrush(Color.FromArgb(255, 44, 62, 80));
        }


        // ── Navigation ──

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop calibration mode and notify controller
            if (_calibrationActive)
            {
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
            }

            // With a previous window, Back shows and focuses it and closes this one. Without one,
            // it returns to the intro panel and clears the indicator while this window stays open.
            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                this.Close();
            }
            else
            {
                MainPanel.Visibility = Visibility.Collapsed;
                IntroPanel.Visibility = Visibility.Visible;
                ResetIndicator();
            }
        }

        /// <summary>
        /// Ends any session, stops the storyboards, then opens CompassOverlay with this window as
        /// its previous window. Hide rather than Close keeps this window and its bridge
        /// subscriptions alive so it can be shown again.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop calibration mode and notify controller
            if (_calibrationActive)
            {
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
            }

            StopAllTimers();
            var nextWindow = new CompassOverlay(this);
            nextWindow.Show();
            this.Hide();
        }


        /// <summary>
        /// Ends any session, then removes the subscriptions before closing; Close also runs
        /// OnClosed, which calls UnsubscribeEvents a second time.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop calibration mode and notify controller
            if (_calibrationActive)
            {
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
            }

            UnsubscribeEvents();
            Close();
        }

        /// <summary>
        /// Shows modal help text that blocks until OK is pressed.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "G1000 PFD Controller Calibration\n\n" +
                "SOFT KEY SIGNAL — Press any soft key on your G1000 PFD controller\n\n" +
                "SWITCH PFD/MFD — Swap the display roles between Primary Flight Display and Multi-Function Display\n\n" +
                "G1000 MODE — Set the controller to G1000 avionics mode (standard glass cockpit)\n\n" +
                "CALIBRATE — Toggle calibration mode to detect and map soft key presses\n\n" +
                "SIX PACK MODE — Set the controller to traditional Six Pack (analog) instrument mode\n\n" +
                "Grey ring = waiting for signal\n" +
                "Green ring = signal received\n\n" +
                "The active mode button is DISABLED (grayed out) to indicate which mode is currently active.",
                "Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// DragMove lets the user move the window by pressing the left button on any area that
        /// raises this event.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        /// <summary>
        /// Returns the indicator and instruction panel to their initial no-signal look, clears
        /// _signalReceived and disables Next. Back uses it when there is no previous window.
        /// </summary>
        private void ResetIndicator()
        {
            _signalReceived = false;
            NextBtn.IsEnabled = false;
            IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
            IndicatorRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
            IndicatorRing.Background = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
            IndicatorLabel.Text = "NO SIGNAL";
            IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(0x88, 0x88, 0x88, 0x88));

            InstructionTitle.Text = "PRESS ANY SOFT KEY";
            InstructionBody.Text = "Press any soft key on your G1000 PFD controller.\nThe indicator will turn green when detected.";
            // Undoes the green text colour set when a signal was received.
            InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(255, 0xAA, 0xAA, 0xAA));
        }

        // Stops all overlay-level timers and animations
        private void StopAllTimers()
        {
            // Each Stop is wrapped so that a missing resource or a failed cast is ignored and
            // navigation still goes ahead. Stop uses this as the containing object, matching the
            // Begin(this) calls.
            try { ((Storyboard)FindResource("SpinnerRotate")).Stop(this); } catch { }
            try { ((Storyboard)FindResource("PulseGlow"))?.Stop(this); } catch { }
        }


        /// <summary>
        /// Detaches the four handlers attached in Window_Loaded. Both the Close button and OnClosed
        /// call it, so every close path removes them.
        /// </summary>
        private void UnsubscribeEvents()
        {
            CommandBridge.G1000CalibrationValue    -= OnSoftKeyPressed;
            CommandBridge.G1000MFDCalibrationValue -= OnSoftKeyPressed;
            CommandBridge.G1000Calibration         -= OnCalibrationCommand;
            CommandBridge.DeviceConnectionStatus   -= OnDeviceConnectionStatus;
        }

        /// <summary>
        /// Runs on every close, including Back, SWITCH and the Close button, so a closed window
        /// keeps no bridge subscriptions.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            UnsubscribeEvents();
            base.OnClosed(e);
        }
    }
}
