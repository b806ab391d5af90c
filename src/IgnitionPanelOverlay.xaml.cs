/*
 * A calibration window for the ignition panel, driven by static CommandBridge events. A breaker
 * toggle, calibration value or IGP152 switch command each flashes a central ring and dot green,
 * shows the sender's id in the label and beeps; a timer then puts them back to grey. An intro
 * panel comes first, and Start sends "IgnitionCalibrationHasStarted". Back, Next and Close each
 * send "IgnitionCalibrationHasEnded". Next passes this window to a ParkingBrakeOverlay and hides,
 * while Back reshows the overlay that opened this one. Subscriptions are made in the constructor
 * and removed on close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace RenneRia
{
    public partial class IgnitionPanelOverlay : Window
    {
        /// <summary>
        /// Window to return to on Back; it is null when the parameterless constructor is used, and
        /// Back then returns to the intro panel instead of closing.
        /// </summary>
        private readonly Window _previousOverlay;
        /// <summary>
        /// Indicator elements cached by FindMainIndicator, or by the fallback to the named XAML
        /// elements in ShowGreenPulse.
        /// </summary>
        private Border _centralRing;
        private Ellipse _centralDot;
        private TextBlock _centralLabel;

        public IgnitionPanelOverlay() : this(null) { }

        public IgnitionPanelOverlay(Window previousOverlay)
        {
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;
            // Subscribing here, not on load, means events can arrive before the layout is
            // searched, which is why ShowGreenPulse looks the elements up itself when they are
            // missing.
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            CommandBridge.BreakerCalibrationValue += OnControlActivated;
            CommandBridge.BreakerToggled += OnBreakerToggled;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.IGP152SwitchCommand += OnIGPSwitch;
        }

        private void UnsubscribeFromEvents()
        {
            CommandBridge.BreakerCalibrationValue -= OnControlActivated;
            CommandBridge.BreakerToggled -= OnBreakerToggled;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.IGP152SwitchCommand -= OnIGPSwitch;
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // No UI elements for device status in this overlay
        }

        /// <summary>
        /// The handler runs on the event's thread, so the pulse is marshalled to the window's
        /// dispatcher. Invoke waits for the pulse setup to finish, unlike the BeginInvoke handlers
        /// below, and isOn is ignored, so on and off pulse alike.
        /// </summary>
        private void OnBreakerToggled(string switchId, bool isOn) =>
            Dispatcher.Invoke(new Action(() => ShowGreenPulse(switchId)));

        /// <summary>
        /// The calibration value is not used; only the id reaches the label.
        /// </summary>
        private void OnControlActivated(string controlId, int value) =>
            Dispatcher.BeginInvoke(new Action(() => ShowGreenPulse(controlId)));

        private void OnIGPSwitch(string switchName) =>
            Dispatcher.BeginInvoke(new Action(() => ShowGreenPulse(switchName)));

        #region Window Events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var fadeIn = (Storyboard)Resources["FadeIn"];
            fadeIn?.Begin(this);
            // The layout exists once loaded, so the indicator can be located here.
            FindMainIndicator();
        }

        /// <summary>
        /// Walks the layout instead of using names: the StackPanel that is MainPanel's child, then
        /// its first centred StackPanel with a top margin of exactly 18. Inside it, an 80 by 80
        /// Border supplies the ring and the first Ellipse in its Grid supplies the dot. Changing
        /// those margins or sizes in XAML stops the match, leaving ShowGreenPulse to fall back to
        /// the named elements.
        /// </summary>
        private void FindMainIndicator()
        {
            if (MainPanel == null) return;

            var mainContent = MainPanel.Child as StackPanel;
            if (mainContent == null) return;

            foreach (var child in mainContent.Children)
            {
                if (child is StackPanel sp && sp.HorizontalAlignment == HorizontalAlignment.Center && sp.Margin.Top == 18)
                {
                    foreach (var item in sp.Children)
                    {
                        if (item is Border border && border.Width == 80 && border.Height == 80)
                        {
                            _centralRing = border;
                            var grid = border.Child as Grid;
                            if (grid != null)
                            {
                                foreach (var gridChild in grid.Children)
                                {
                                    if (gridChild is Ellipse ellipse)
                                    {
                                        _centralDot = ellipse;
                                        break;
                                    }
                                }
                            }
                        }
                        // The label is matched by its text, so while a pulse shows an id there a
                        // rescan will not find it until the reset timer restores the text.
                        if (item is TextBlock tb && tb.Text == "IGNITION SYSTEM")
                        {
                            _centralLabel = tb;
                        }
                    }
                    // Only the first matching panel is searched, even if it held none of the
                    // elements.
                    break;
                }
            }
        }

        private void ShowGreenPulse(string controlId)
        {
            if (_centralRing == null || _centralDot == null)
            {
                FindMainIndicator();
            }

            // The fallback to the XAML-named elements; with neither found, the pulse is skipped.
            if (_centralRing == null || _centralDot == null)
            {
                _centralRing = CentralRing;
                _centralDot = CentralDot;
                _centralLabel = CentralLabel;
                if (_centralRing == null || _centralDot == null) return;
            }

            _centralRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0x4C, 0xAF, 0x50));
            _centralRing.Background = new SolidColorBrush(Color.FromArgb(0x22, 0x4C, 0xAF, 0x50));
            _centralDot.Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x4C, 0xAF, 0x50));

            if (_centralLabel != null)
            {
                // A null id shows an empty label.
                _centralLabel.Text = controlId ?? "";
                _centralLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x81, 0xC7, 0x84));
            }

            // Each iteration fades for 180 ms and AutoReverse returns it for another 180 ms, so 3
            // iterations last 3 × 360 = 1080 ms. FillBehavior.Stop then drops the animated value
            // so opacity returns to its base value.
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.15,
                Duration = TimeSpan.FromMilliseconds(180),
                AutoReverse = true,
                RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3),
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };

            // After the flash, opacity is set to 1 and the green brushes are applied again, so the
            // indicator stays green until the reset timer fires.
            anim.Completed += (_, _) =>
            {
                _centralDot.Opacity = 1;
                _centralRing.Opacity = 1;
                _centralRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0x4C, 0xAF, 0x50));
                _centralRing.Background = new SolidColorBrush(Color.FromArgb(0x22, 0x4C, 0xAF, 0x50));
                _centralDot.Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x4C, 0xAF, 0x50));
            };

            _centralDot.BeginAnimation(OpacityProperty, anim);
            // The ring gets a clone so each element runs its own timeline.
            _centralRing.BeginAnimation(OpacityProperty, anim.Clone());

            // A failure to play the sound is ignored so it cannot stop the pulse.
            try { System.Media.SystemSounds.Beep.Play(); } catch { }

            // Each pulse starts its own one-shot timer; 2000 ms later it returns the ring, dot and
            // label to the grey waiting look.
            var resetTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
            resetTimer.Tick += (_, _) =>
            {
                // Stopping first makes the tick run once.
                resetTimer.Stop();
                _centralRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                _centralRing.Background = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                _centralDot.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                if (_centralLabel != null)
                {
                    _centralLabel.Text = "IGNITION SYSTEM";
                    _centralLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
                }
            };
            resetTimer.Start();
        }

        /// <summary>
        /// Starting the calibration switches to the main panel, enables Next and searches again now
        /// that the main panel is visible.
        /// </summary>
        private void IntroStart_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.BreakerCalibrationSend("IgnitionCalibrationHasStarted");
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            NextBtn.IsEnabled = true;
            FindMainIndicator();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.BreakerCalibrationSend("IgnitionCalibrationHasEnded");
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
            }
        }

        /// <summary>
        /// Hide keeps this instance and its subscriptions alive so the parking brake overlay can
        /// show it again later.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.BreakerCalibrationSend("IgnitionCalibrationHasEnded");
            var parkingBrakeOverlay = new ParkingBrakeOverlay(this);
            parkingBrakeOverlay.Show();
            Hide();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.BreakerCalibrationSend("IgnitionCalibrationHasEnded");
            // Close also runs OnClosed, which unsubscribes again; removing a handler that is no
            // longer attached does nothing.
            UnsubscribeFromEvents();
            Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e) =>
            MessageBox.Show(
                "Ignition Panel Calibration\n\n" +
                "Toggle each ignition switch to register a signal.\n\n" +
                "The central indicator lights green when a signal is received.\n\n" +
                "Grey ring = waiting  •  Green ring = signal received",
                "Ignition Panel Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

        /// <summary>
        /// Finds the first IgnitionPanelOverlay among the application's windows, including one
        /// hidden by Next, and shows and focuses it. It returns false when none exists.
        /// </summary>
        public static bool BringToFrontIfOpen()
        {
            foreach (Window win in Application.Current.Windows)
            {
                if (win is IgnitionPanelOverlay overlay)
                {
                    overlay.Show();
                    overlay.Activate();
                    overlay.Focus();
                    return true;
                }
            }
            return false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        /// <summary>
        /// The CommandBridge events are static, so without this a closed window would stay
        /// referenced and keep receiving pulses.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            UnsubscribeFromEvents();
            base.OnClosed(e);
        }
        #endregion
    }
}
