/*
 * Runs a flaps calibration window in which two sliders set the 10° and 20° offsets. Each change
 * goes to the device through CommandBridge at once and can be stored in Settings.Default. Static
 * CommandBridge events (flap state, sim version, device status and calibration commands) are
 * subscribed in the constructor and marshalled to the UI thread. They update the status title,
 * body and glow. The flow runs from the intro panel to ShowMainPanel, which sends
 * CalibrationHasStarted, then a 1200 ms timer marks the device linked; Next saves dirty values,
 * sends CalibrationHasEnded and opens ELTOverlay, while closing stops timers, sends the end
 * command and unsubscribes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Media;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenneRia.Properties;

namespace RenneRia
{
    public partial class FlapsOverlay : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Window to show again on Back; it is null when the parameterless constructor is used, and
        /// Back then falls back to the intro panel or closes this window.
        /// </summary>
        private readonly Window _previousOverlay;

        // State
        private bool _connected    = false;
        /// <summary>
        /// Holds the last sim version received; it stays "—" until a FlightSim event or
        /// UpdateFlightSim supplies one.
        /// </summary>
        private string _flightSim  = "—";

        // UI Properties
        private int _tenDegreesValue = 0;
        /// <summary>
        /// Both offsets start at 0, the same value LoadSettings treats as "nothing stored".
        /// </summary>
        private int _twentyDegreesValue = 0;

        // Settings tracking
        private bool _settingsChanged = false;
        private bool _actionTaken = false;

        // Animation
        private DispatcherTimer? _connectTimer;
        private Storyboard? _pulseGlow;

        public int TenDegreesValue
        {
            get => _tenDegreesValue;
            // An unchanged value returns early, so slider moves that truncate to the same int,
            // such as 4.2 and 4.9, send nothing. A real change updates the label, marks the
            // settings dirty, enables Next and sends the offset to the device under "10deg" before
            // any save.
            set
            {
                if (_tenDegreesValue != value)
                {
                    _tenDegreesValue = value;
                    OnPropertyChanged();
                    TenDegreesValueLabel?.SetValue(TextBlock.TextProperty, value.ToString());
                    _settingsChanged = true;
                    _actionTaken = true;
                    NextBtn.IsEnabled = true;
                    CommandBridge.FLPCalibrationValueSend("10deg", value);
                }
            }
        }

        public int TwentyDegreesValue
        {
            get => _twentyDegreesValue;
            // Same rules as TenDegreesValue, but the offset is sent under the "20deg" key.
            set
            {
                if (_twentyDegreesValue != value)
                {
                    _twentyDegreesValue = value;
                    OnPropertyChanged();
                    TwentyDegreesValueLabel?.SetValue(TextBlock.TextProperty, value.ToString());
                    _settingsChanged = true;
                    _actionTaken = true;
                    NextBtn.IsEnabled = true;
                    CommandBridge.FLPCalibrationValueSend("20deg", value);
                }
            }
        }

        /// <summary>
        /// Chains with a null previous window, so Back has no window to return to.
        /// </summary>
        public FlapsOverlay() : this(null)
        {

        }

        public FlapsOverlay(Window previousOverlay)
        {
            // InitializeComponent must come first because LoadSettings writes to the sliders and
            // the setters touch the label and NextBtn. LoadSettings goes through the setters, so a
            // stored 15 sends ("10deg", 15) and marks the settings dirty, and Next saves again
            // even if nothing was moved.
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;
            LoadSettings();
            SubscribeToEvents();
        }

        // ── Event Subscriptions ──────────────────────────────
        private void SubscribeToEvents()
        {
            // These are static events, so they keep this window referenced until the handlers are
            // removed.
            CommandBridge.FlapState += OnFlapStateChanged;
            CommandBridge.FlightSim += OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.FLPCalibration += OnFlapCalibration;
        }

        /// <summary>
        /// Runs from both CloseButton_Click and OnClosed; removing a delegate that is no longer
        /// attached is a no-op, so running it twice is harmless.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            CommandBridge.FlapState -= OnFlapStateChanged;
            CommandBridge.FlightSim -= OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.FLPCalibration -= OnFlapCalibration;
        }

        // ── Device Connection ────────────────────────────────
        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Invoke blocks the raising thread until the UI update has run. Only status for
            // "FLP-STD" is handled, and other device names are ignored.
            Dispatcher.Invoke(new System.Action(() =>
            {
                if (deviceName == "FLP-STD")
                {
                    _connected = isConnected;
                    if (isConnected)
                    {
                        SetStatusText("CONNECTED", "FLP-STD connected successfully.\nAdjust flap position offsets below.");
                        AnimateGlow(System.Windows.Media.Color.FromArgb(21, 100, 181, 246));
                        NextBtn.IsEnabled = true;
                        // Both current offsets are resent on connect, so the device gets slider
                        // values that were set while it was unreachable.
                        CommandBridge.FLPCalibrationValueSend("10deg", TenDegreesValue);
                        CommandBridge.FLPCalibrationValueSend("20deg", TwentyDegreesValue);
                    }
                    else
                    {
                        SetStatusText("DISCONNECTED", "Waiting for flaps controller connection.\nCheck device and try again.");
                        AnimateGlow(System.Windows.Media.Color.FromArgb(8, 255, 255, 255));
                        NextBtn.IsEnabled = false;
                    }
                }
            }));
        }

        private void OnFlapStateChanged(float flapValue)
        {
            // Only shown while connected, and the value is scaled to a percent with no decimals:
            // 0.5 shows "50%" and 0.337 shows "34%".
            Dispatcher.Invoke(new System.Action(() =>
            {
                Debug.WriteLine($"[FlapsOverlay] Flap state changed: {flapValue}");
                if (_connected)
                {
                    SetStatusText("FLAPS UPDATED", $"Current flap position: {flapValue * 100f:F0}%");
                    ShowPressFeedback();

                    // Reset status text after a short delay
                    var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    resetTimer.Tick += (s, e) =>
                    {
                        resetTimer.Stop();
                        if (_connected)
                        {
                            SetStatusText("CONNECTED", "FLP-STD connected successfully.\nAdjust flap position offsets below.");
                        }
                    };
                    resetTimer.Start();
                }
            }));
        }
        /// <summary>
        /// Only the two calibration command strings are acted on; any other command is only logged.
        /// </summary>
        private void OnFlapCalibration(string command)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                Debug.WriteLine($"[FlapsOverlay] Calibration command: {command}");
                
                if (command == "CalibrationHasStarted")
                {
                    SetStatusText("CALIBRATION MODE", "Flap calibration active.\nAdjust 10° and 20° offsets.");
                }
                else if (command == "CalibrationHasEnded")
                {
                    // Reset to normal
                    if (_connected)
                    {
                        SetStatusText("CONNECTED", "FLP-STD connected successfully.\nAdjust flap position offsets below.");
                    }
                }
            }));
        }
        /// <summary>
        /// SimLabel is looked up by name and skipped if absent; a null or empty version shows "—",
        /// otherwise the version follows "MSFS ".
        /// </summary>
        private void OnFlightSimChanged(string simVersion)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                _flightSim = simVersion;
                var simLabel = FindName("SimLabel") as TextBlock;
                if (simLabel != null)
                {
                    simLabel.Text = string.IsNullOrEmpty(simVersion) ? "—" : $"MSFS {simVersion}";
                }
            }));
        }

        // ── Window Load ──────────────────────────────────────
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // FindResource throws if the key is missing, so the null check only covers a resource
            // whose value is null. The sim check then prompts a FlightSim event that fills the
            // label.
            var storyboard = (Storyboard)FindResource("FadeIn");
            storyboard?.Begin(this);
            CommandBridge.flightSimChecker("CHECK");
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        /// <summary>
        /// ShowMainPanel announces the calibration start before the connect sequence resets the
        /// flags and status.
        /// </summary>
        private void IntroOpen_Click(object sender, RoutedEventArgs e)
        {
            ShowMainPanel();
            BeginConnectSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close also raises OnClosed, which repeats the stop and unsubscribe and sends
            // CalibrationHasEnded.
            StopAllTimers();
            UnsubscribeFromEvents();
            Close();
        }

        /// <summary>
        /// Back has three outcomes: return to the previous window, go back to the intro panel when
        /// disconnected, or close when connected.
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

        /// <summary>
        /// Hide does not raise OnClosed, so the end command is sent here. This window stays alive
        /// and subscribed, and it is passed to ELTOverlay as that window's predecessor.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            if (_settingsChanged)
                SaveSettings();

            CommandBridge.FLPCalibrationSend("CalibrationHasEnded");

            var next = new ELTOverlay(this);
            next.Show();
            Hide();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show(
                "Flaps Calibration\n\n" +
                "10° POSITION OFFSET — Adjusts the neutral position for 10° flaps (-100 to 100)\n\n" +
                "20° POSITION OFFSET — Adjusts the neutral position for 20° flaps (-100 to 100)\n\n" +
                "SAVE — Saves your calibration values\n\n" +
                "BACK — Returns to previous panel\n\n" +
                "NEXT — Saves settings and closes",
                "Flaps Calibration Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void TenDegreesSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates toward zero, so 3.7 becomes 3 and -3.7 becomes -3.
            TenDegreesValue = (int)e.NewValue;
        }

        private void TwentyDegreesSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TwentyDegreesValue = (int)e.NewValue;
        }

        /// <summary>
        /// Saves whether or not anything is dirty, then shows the pop, the saved message and a
        /// glow.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            ShowPressFeedback();
            SetStatusText("SETTINGS SAVED", "Flaps calibration settings have been saved successfully.");
            AnimateGlow(System.Windows.Media.Color.FromArgb(21, 76, 175, 80));
            _actionTaken = true;
            NextBtn.IsEnabled = true;
        }

        // ── Navigation and Settings Helpers ─────────────────────
        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Hidden;
        }

        private void ShowMainPanel()
        {
            IntroPanel.Visibility = Visibility.Hidden;
            MainPanel.Visibility = Visibility.Visible;
            // Showing the main panel marks the calibration start; it pairs with the
            // CalibrationHasEnded sent by Next and OnClosed.
            CommandBridge.FLPCalibrationSend("CalibrationHasStarted");
        }

        private void BeginConnectSequence()
        {
            // ResetUI clears the dirty flag first, so offsets already loaded from settings no
            // longer force a save on Next.
            ResetUI();
            SetStatusText("CONNECTING", "Establishing link to FLP-STD device.\nWaiting for flaps controller...");

            // The link is declared after a fixed 1200 ms delay rather than on a device reply. The
            // timer stops itself on its first tick, so OnDeviceLinked runs once per sequence.
            _connectTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(1200) };
            _connectTimer.Tick += (s, e) =>
            {
                _connectTimer.Stop();
                OnDeviceLinked();
            };
            _connectTimer.Start();
        }

        /// <summary>
        /// Marks the device connected, broadcasts that status for "FLP-STD" through CommandBridge,
        /// and starts the looping pulse storyboard.
        /// </summary>
        private void OnDeviceLinked()
        {
            _connected = true;
            CommandBridge.DeviceConnectionStatusSend("FLP-STD", true);
            SetStatusText("CONNECTED", "FLP-STD connected successfully.\nAdjust flap position offsets below.");
            AnimateGlow(System.Windows.Media.Color.FromArgb(21, 100, 181, 246));
            _pulseGlow = (Storyboard)FindResource("PulseGlow");
            _pulseGlow?.Begin(this);
            NextBtn.IsEnabled = true;
        }

        /// <summary>
        /// A stored 0 counts as unset, so the field stays 0 and the slider is left as XAML set it.
        /// </summary>
        private void LoadSettings()
        {
            var settings = Settings.Default;

            if (settings.Flap10Position != 0)
            {
                // The property is set before the slider, so the ValueChanged raised by the slider
                // sees the same int and returns early.
                TenDegreesValue = (int)settings.Flap10Position;
                TenDegreesSlider.Value = settings.Flap10Position;
            }

            if (settings.Flap20Position != 0)
            {
                TwentyDegreesValue = (int)settings.Flap20Position;
                TwentyDegreesSlider.Value = settings.Flap20Position;
            }

            Debug.WriteLine($"Flaps Loaded - 10°: {TenDegreesValue}, 20°: {TwentyDegreesValue}");
        }

        private void SaveSettings()
        {
            var settings = Settings.Default;

            // Stores both offsets in user settings and persists them; the dirty flag is cleared
            // only after Save returns.
            settings.Flap10Position = (int)TenDegreesValue;
            settings.Flap20Position = (int)TwentyDegreesValue;

            settings.Save();
            _settingsChanged = false;

            Debug.WriteLine($"Flaps Saved - 10°: {TenDegreesValue}, 20°: {TwentyDegreesValue}");
        }

        // ── Public Methods ──────────────────────────────────
        public void UpdateFlightSim(string simVersion)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                _flightSim = simVersion;
                var simLabel = FindName("SimLabel") as TextBlock;
                if (simLabel != null)
                {
                    simLabel.Text = string.IsNullOrEmpty(simVersion) ? "—" : $"MSFS {simVersion}";
                }
            }));
        }

        /// <summary>
        /// Unlike the device status handler, this neither changes the Next button nor resends the
        /// offsets.
        /// </summary>
        public void SetConnected(bool connected)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                _connected = connected;

                if (connected)
                {
                    StatusTitle.Text = "CONNECTED";
                    StatusBody.Text = "FLP-STD connected successfully.\nAdjust flap position offsets below.";
                    AnimateGlow(System.Windows.Media.Color.FromArgb(21, 100, 181, 246));
                }
                else
                {
                    StatusTitle.Text = "DISCONNECTED";
                    StatusBody.Text = "Waiting for flaps controller connection.\nCheck device and try again.";
                    AnimateGlow(System.Windows.Media.Color.FromArgb(8, 255, 255, 255));
                }
            }));
        }

        // ── Visual Helpers ──────────────────────────────────
        private void ShowPressFeedback()
        {
            // Stop before Begin restarts the pop from its start when buttons are pressed quickly.
            var storyboard = (Storyboard)FindResource("ButtonPressPop");
            storyboard?.Stop(this);
            storyboard?.Begin(this);
        }

        private void SetStatusText(string title, string body)
        {
            StatusTitle.Text = title;
            StatusBody.Text = body;
        }

        /// <summary>
        /// Both animations run for 0.4 s from the current value. The opacity goes to 1, undoing the
        /// 0 that ResetUI sets.
        /// </summary>
        private void AnimateGlow(System.Windows.Media.Color targetColor)
        {
            GlowBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                new System.Windows.Media.Animation.ColorAnimation(targetColor, System.TimeSpan.FromSeconds(0.4)));

            StatusGlow.BeginAnimation(System.Windows.UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, System.TimeSpan.FromSeconds(0.4)));
        }

        // ── Cleanup ─────────────────────────────────────────
        private void ResetUI()
        {
            // Returns every flag to its starting state and hides the glow. Next stays disabled
            // until a link, an offset change or a save enables it.
            _connected = false;
            _settingsChanged = false;
            _actionTaken = false;
            StatusGlow.Opacity = 0;
            NextBtn.IsEnabled = false;
        }

        /// <summary>
        /// Covers only the link timer and the pulse storyboard; each flap status reset timer stops
        /// itself after one tick.
        /// </summary>
        private void StopAllTimers()
        {
            _connectTimer?.Stop();
            _pulseGlow?.Stop(this);
        }

        /// <summary>
        /// Runs on every close path, so the device is told calibration ended however the window
        /// closes.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            StopAllTimers();
            CommandBridge.FLPCalibrationSend("CalibrationHasEnded");
            UnsubscribeFromEvents();
            base.OnClosed(e);
        }

        // ── INotifyPropertyChanged ──────────────────────────
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property, for example "TenDegreesValue".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
