/*
 * Drives the calibration screen for a G1000 MFD controller in a WPF window. On load it subscribes
 * to three CommandBridge events and marshals each one onto the UI thread: soft-key values,
 * calibration start/end commands and device connection status. The CALIBRATE button toggles
 * `_calibrationActive` and sends start or end strings on both the MFD and the general G1000
 * calibration channels. While calibration is active, the first soft key that arrives turns the
 * indicator green and enables NEXT. The mode buttons send `XFDSwapSend` values, and the navigation
 * buttons send "CalibrationHasEnded" first whenever calibration is still active. Handlers are
 * removed in `UnsubscribeEvents`, which `OnClosed` always runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class G1000MFDCalibrationOverlay : Window
    {
        /// <summary>
        /// The window to return to on Back, or null when the parameterless constructor was used.
        /// When it is null, Back goes back to the intro panel instead of closing. SWITCH PFD/MFD
        /// also passes it on to the next overlay.
        /// </summary>
        private readonly Window _previousOverlay;
        /// <summary>
        /// Latches the first soft key of an active calibration, so the green indicator, the text
        /// change and the glow start run only once. Restarting calibration, IntroStart or
        /// `ResetIndicator` clears it.
        /// </summary>
        private bool _signalReceived = false;
        /// <summary>
        /// When true, each incoming soft-key id is also shown in `DebugOutput`.
        /// </summary>
        private bool _showDebug = false;
        /// <summary>
        /// Holds "G1000" or "SixPack". The two mode handlers return early when the mode is already
        /// selected, so a swap value is only sent on a change.
        /// </summary>
        private string _selectedMode = "";
        /// <summary>
        /// Set by the CALIBRATE toggle and also by incoming
        /// "CalibrationHasStarted"/"CalibrationHasEnded" commands, so the other side of the bridge
        /// can change it too. It gates soft-key handling, the text-reset timers and whether the
        /// exit paths send an end command.
        /// </summary>
        private bool _calibrationActive = false;

        /// <summary>
        /// Chains with a null previous overlay, which makes Back return to the intro panel.
        /// </summary>
        public G1000MFDCalibrationOverlay() : this(null)
        {
        }

        public G1000MFDCalibrationOverlay(Window previousOverlay)
        {
            // `InitializeComponent` must run first so the named buttons exist before
            // `InitializeButtonStates` touches them.
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;
            InitializeButtonStates();
        }

        private void InitializeButtonStates()
        {
            // Starts in G1000 mode, so the G1000 MODE button is disabled and SIX PACK is enabled.
            // The disabled button marks the active mode.
            _selectedMode = "G1000";
            TerrainModeBtn.IsEnabled = false;
            TrafficModeBtn.IsEnabled = true;
            MapModeBtn.IsEnabled = true;
            WeatherModeBtn.IsEnabled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast to `Storyboard` throws if the "FadeIn" resource is missing or of another
            // type.
            var fadeIn = (Storyboard)Resources["FadeIn"];
            fadeIn.Begin(this);

            // Subscriptions happen at Loaded rather than in the constructor. While the window is
            // hidden by NEXT they stay attached, and `UnsubscribeEvents` detaches them.
            CommandBridge.G1000MFDCalibrationValue += OnSoftKeyPressed;
            CommandBridge.G1000MFDCalibration += OnCalibrationCommand;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
        }

        private void OnCalibrationCommand(string command)
        {
            // `BeginInvoke` queues the work to the UI thread, so the flag change lands after the
            // event call has returned. Only the two exact strings change state; anything else is
            // only logged.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Diagnostics.Debug.WriteLine($"[G1000 MFD Calibration] Command received: {command}");

                if (command == "CalibrationHasStarted")
                {
                    _calibrationActive = true;
                    System.Diagnostics.Debug.WriteLine("[G1000 MFD] Calibration mode ACTIVE");
                }
                else if (command == "CalibrationHasEnded")
                {
                    _calibrationActive = false;
                    System.Diagnostics.Debug.WriteLine("[G1000 MFD] Calibration mode ENDED");
                }
            }));
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only device names containing "XFD" are logged, and no UI changes.
                if (deviceName == "G1T-XFD" || deviceName.Contains("XFD"))
                {
                    System.Diagnostics.Debug.WriteLine($"[G1000 MFD] Device {deviceName} connection: {isConnected}");
                }
            }));
        }

        private void OnSoftKeyPressed(string controlId)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Diagnostics.Debug.WriteLine($"[G1000 MFD Calibration] Soft key pressed: {controlId}");

                if (_showDebug)
                {
                    DebugOutput.Text = $"Last command: {controlId}";
                }

                // A soft key outside calibration only logs and updates the debug text. Inside
                // calibration, only the first press changes the indicator.
                if (_calibrationActive && !_signalReceived)
                {
                    _signalReceived = true;

                    // Uses the same green (76, 175, 80) at full opacity for the dot, alpha 204 for
                    // the ring border and alpha 34 for the ring fill.
                    IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
                    IndicatorRing.BorderBrush = new SolidColorBrush(Color.FromArgb(204, 76, 175, 80));
                    IndicatorRing.Background = new SolidColorBrush(Color.FromArgb(34, 76, 175, 80));
                    IndicatorLabel.Text = "SIGNAL RECEIVED";
                    IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(255, 129, 199, 132));

                    InstructionTitle.Text = "SOFT KEY DETECTED!";
                    InstructionBody.Text = "Signal received successfully.\nPress NEXT to continue.";
                    InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(255, 129, 199, 132));

                    NextBtn.IsEnabled = true;

                    // The glow colour is set to the green tint before `PulseGlow` starts, so the
                    // pulse shows green.
                    var glow = (Storyboard)Resources["PulseGlow"];
                    GlowBrush.Color = Color.FromArgb(34, 76, 175, 80);
                    glow.Begin(this);
                }
            }));
        }

        private void MapModeButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("[G1000 MFD] SWITCH PFD/MFD button clicked");
            // Sends 1, the same value as G1000 MODE, then replaces this window with
            // `G1000CalibrationOverlay`.
            CommandBridge.XFDSwapSend(1);

            // The original brush is captured so the 200 ms tick can restore the button after a
            // short green flash.
            var originalColor = MapModeBtn.Background;
            MapModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            timer.Tick += (s, args) =>
            {
                MapModeBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            InstructionBody.Text = "Switching PFD/MFD display modes...";

            DispatcherTimer resetTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            resetTimer.Tick += (s, args) =>
            {
                // After 1.5 s the default instruction returns, but only while calibration is off,
                // so calibration text set meanwhile is kept.
                if (!_calibrationActive)
                    InstructionBody.Text = "Press any soft key on your G1000 MFD controller.\nThe indicator will turn green when detected.";
                resetTimer.Stop();
            };
            resetTimer.Start();

            // Ends calibration on both channels before leaving, since this window is closed just
            // below.
            if (_calibrationActive)
            {
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
            }

            // Hands on this window's `_previousOverlay` rather than this window itself, because
            // this window closes next.
            var g1000CalibWindow = new G1000CalibrationOverlay(_previousOverlay);
            g1000CalibWindow.Show();
            Close();
        }

        private void TerrainModeButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("[G1000 MFD] G1000 MODE button clicked");
            // Clicking while G1000 is already selected does nothing, so no flash and no repeated
            // swap command.
            if (_selectedMode == "G1000")
                return;

            var originalColor = TerrainModeBtn.Background;
            TerrainModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            timer.Tick += (s, args) =>
            {
                TerrainModeBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            _selectedMode = "G1000";
            // These two buttons are always toggled together, so exactly one of them stays disabled
            // to mark the current mode.
            TerrainModeBtn.IsEnabled = false;
            TrafficModeBtn.IsEnabled = true;

            // XFDSwapSend takes 1 for G1000 mode and 0 for Six Pack mode.
            CommandBridge.XFDSwapSend(1);

            InstructionBody.Text = "Switching to G1000 Mode...";
            DispatcherTimer resetTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // Like the other reset timers, this restores the prompt after 1.5 s only if
            // calibration is not active.
            resetTimer.Tick += (s, args) =>
            {
                if (!_calibrationActive)
                    InstructionBody.Text = "Press any soft key on your G1000 MFD controller.\nThe indicator will turn green when detected.";
                resetTimer.Stop();
            };
            resetTimer.Start();
        }

        private void WeatherModeButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("[G1000 MFD] CALIBRATE button clicked");

            // Each click flips the flag. For example, false becomes true: a green button, the
            // indicator reset to "WAITING FOR SIGNAL", NEXT disabled and "CalibrationHasStarted"
            // sent twice. The next click sends "CalibrationHasEnded" twice.
            _calibrationActive = !_calibrationActive;

            if (_calibrationActive)
            {
                WeatherModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
                WeatherModeBtn.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                // Clearing the latch lets the next soft key of this run turn the indicator green
                // again.
                _signalReceived = false;
                NextBtn.IsEnabled = false;

                IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
                IndicatorRing.BorderBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
                IndicatorRing.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                IndicatorLabel.Text = "WAITING FOR SIGNAL";
                IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(136, 136, 136, 136));
                InstructionTitle.Text = "CALIBRATION ACTIVE";
                InstructionBody.Text = "Press any soft key on your G1000 MFD controller.\nThe indicator will turn green when detected.";

                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasStarted");
                CommandBridge.G1000CalibrationSend2("CalibrationHasStarted");
                System.Diagnostics.Debug.WriteLine("[G1000 MFD] Calibration mode STARTED");
            }
            else
            {
                // Captures the button's current background before the dark colour is applied; the
                // 1.5 s tick puts this captured brush back.
                var originalBg = WeatherModeBtn.Background;
                WeatherModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 44, 62, 80));
                WeatherModeBtn.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

                InstructionTitle.Text = "CALIBRATION ENDED";
                InstructionBody.Text = "Calibration mode ended.\nPress CALIBRATE again to restart.";

                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
                System.Diagnostics.Debug.WriteLine("[G1000 MFD] Calibration mode ENDED");

                DispatcherTimer resetTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.5)
                };
                resetTimer.Tick += (s, args) =>
                {
                    WeatherModeBtn.Background = originalBg;
                    // The prompt is restored only if calibration was not restarted within 1.5 s
                    // and no signal was received, so a newer state's text is not overwritten.
                    if (!_calibrationActive && !_signalReceived)
                    {
                        InstructionTitle.Text = "PRESS ANY SOFT KEY";
                        InstructionBody.Text = "Press any soft key on your G1000 MFD controller.\nThe indicator will turn green when detected.";
                    }
                    resetTimer.Stop();
                };
                resetTimer.Start();
            }
        }

        private void TrafficModeButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("[G1000 MFD] SIX PACK MODE button clicked");
            if (_selectedMode == "SixPack")
                return;

            var originalColor = TrafficModeBtn.Background;
            TrafficModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            timer.Tick += (s, args) =>
            {
                TrafficModeBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            _selectedMode = "SixPack";
            TrafficModeBtn.IsEnabled = false;
            TerrainModeBtn.IsEnabled = true;

            CommandBridge.XFDSwapSend(0);

            InstructionBody.Text = "Switching to Six Pack Mode...";
            DispatcherTimer resetTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            resetTimer.Tick += (s, args) =>
            {
                if (!_calibrationActive)
                    InstructionBody.Text = "Press any soft key on your G1000 MFD controller.\nThe indicator will turn green when detected.";
                resetTimer.Stop();
            };
            resetTimer.Start();
        }

        private void IntroStart_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the intro enables NEXT straight away, so moving on does not depend on a
            // detected signal. It also starts the glow with whatever colour `GlowBrush` currently
            // has.
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;

            NextBtn.IsEnabled = true;

            var glow = (Storyboard)Resources["PulseGlow"];
            glow.Begin(this);

            // Resets local state only; no end command is sent here.
            _calibrationActive = false;
            _signalReceived = false;

            WeatherModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 44, 62, 80));
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // The end command is sent even when Back stays on this window, in the null-previous
            // branch.
            if (_calibrationActive)
            {
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
            }

            // With a previous window, Back shows and activates it before closing this one, and the
            // close runs `OnClosed` to unsubscribe. Without one, the window stays open, goes back
            // to the intro and clears the indicator.
            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                Close();
            }
            else
            {
                MainPanel.Visibility = Visibility.Collapsed;
                IntroPanel.Visibility = Visibility.Visible;
                ResetIndicator();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_calibrationActive)
            {
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
            }

            // Animations are stopped because the window is only hidden. This window is passed as
            // the audio overlay's previous window, so it can be shown again with its state intact.
            StopAllTimers();

            var audioPanelWindow = new AudioPanelCalibrationOverlay(this);
            audioPanelWindow.Show();
            this.Hide();
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_calibrationActive)
            {
                CommandBridge.G1000MFDCalibrationSend2("CalibrationHasEnded");
                CommandBridge.G1000CalibrationSend2("CalibrationHasEnded");
            }
            // `OnClosed` calls `UnsubscribeEvents` again during `Close`, so on this path it runs
            // twice.
            UnsubscribeEvents();
            this.Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "G1000 MFD Controller Calibration\n\n" +

                "SOFT KEY SIGNAL — Press any soft key on your G1000 MFD controller\n\n" +

                "SWITCH PFD/MFD — Swap the display roles between Primary Flight Display and Multi-Function Display\n\n" +

                "G1000 MODE — Set the controller to G1000 avionics mode (standard glass cockpit)\n\n" +

                "CALIBRATE — Toggle calibration mode to detect and map soft key presses\n\n" +

                "SIX PACK MODE — Set the controller to traditional Six Pack (analog) instrument mode\n\n" +

                "Grey ring = waiting for signal\n" +
                "Green ring = signal received\n\n" +

                "The active mode button is DISABLED (grayed out) to indicate which mode is currently active.",
                "Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // `DragMove` is valid only while the left button is down, which this event guarantees.
            // It lets the user move the window by dragging anywhere on it.
            DragMove();
        }

        /// <summary>
        /// Puts the indicator back in its grey idle look, labelled "NO SIGNAL", and disables NEXT.
        /// Unlike the calibrate-start branch, it also resets `InstructionBody` to grey after the
        /// green success text.
        /// </summary>
        private void ResetIndicator()
        {
            _signalReceived = false;
            NextBtn.IsEnabled = false;

            IndicatorDot.Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
            IndicatorRing.BorderBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
            IndicatorRing.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
            IndicatorLabel.Text = "NO SIGNAL";
            IndicatorLabel.Foreground = new SolidColorBrush(Color.FromArgb(136, 136, 136, 136));

            InstructionTitle.Text = "PRESS ANY SOFT KEY";
            InstructionBody.Text = "Press any soft key on your G1000 MFD controller.\nThe indicator will turn green when detected.";
            InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(255, 170, 170, 170));
        }

        private void UnsubscribeEvents()
        {
            // These removals must match the three `+=` lines in `Window_Loaded`, so that events
            // stop reaching a closed window.
            CommandBridge.G1000MFDCalibrationValue -= OnSoftKeyPressed;
            CommandBridge.G1000MFDCalibration -= OnCalibrationCommand;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs on every close path (Close button, Back with a previous window, SWITCH
            // PFD/MFD), so handlers are detached even when `CloseButton_Click` is bypassed.
            UnsubscribeEvents();
            base.OnClosed(e);
        }

        private void StopAllTimers()
        {
            // `FindResource` throws when a key is missing, and each stop is wrapped separately. A
            // failure in one therefore neither skips the other nor blocks navigation.
            try { ((Storyboard)FindResource("SpinnerRotate")).Stop(this); } catch { }
            try { ((Storyboard)FindResource("PulseGlow")).Stop(this); } catch { }
        }
    }
}
