/*
 * Lets the user tune a trim wheel's sensitivity, center offset and direction swap, keeping them in
 * application settings and pushing them through CommandBridge. The constructor loads the saved
 * values and subscribes to CommandBridge events. The intro button switches to the main panel and
 * announces calibration start; after a 1.2-second one-shot timer it marks the device connected and
 * sends the current values. Slider moves go through the SensitivityValue and CenterValue setters,
 * which send to the device only while _isLocked is false. Next saves, hides this window and opens
 * MIPOverlay; closing unsubscribes and announces calibration end.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenneRia.Properties;

namespace RenneRia
{
    public partial class TrimWheelOverlay : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Window that Back shows again; when null, Back either returns to the intro panel or
        /// closes.
        /// </summary>
        private readonly Window? _previousOverlay;
        /// <summary>
        /// One-shot timer created for each connect sequence; its tick calls OnDeviceLinked.
        /// </summary>
        private DispatcherTimer? _connectTimer;
        /// <summary>
        /// Pulse storyboard started once the device is linked and stopped by StopAllTimers.
        /// </summary>
        private Storyboard? _pulseGlow;
        private System.Threading.Timer? _directionResetTimer;

        private static readonly Color GreenActive = Color.FromRgb(76, 175, 80);
        private static readonly Color WhiteIdle = Colors.White;

        /// <summary>
        /// Decides, together with _actionTaken, whether NEXT is enabled; it is set by linking,
        /// connection events and SetConnected, and cleared by ResetUI.
        /// </summary>
        private bool _connected = false;
        private string _flightSim = "—";
        
        // TRW Settings
        private int _sensitivity = 50;
        /// <summary>
        /// Center offset, stored as TRWCenterValue; the help text gives its range as -100 to 100.
        /// </summary>
        private int _centerOffset = 0;
        /// <summary>
        /// Direction swap flag, which is sent and stored as 1 or 0.
        /// </summary>
        private bool _swapDirection = false;
        /// <summary>
        /// Set by any sent edit or by a swap, and cleared only by SaveSettings.
        /// </summary>
        private bool _settingsChanged = false;
        private bool _actionTaken = true;
        /// <summary>
        /// Starts true, so the setters skip their send branch while LoadSettings applies the saved
        /// values, and those early calls never touch NextBtn; it also makes incoming sensitivity
        /// values be dropped.
        /// </summary>
        private bool _isLocked = true;

        public int SensitivityValue
        {
            get => _sensitivity;
            set
            {
                // The equal-value return stops the slider-to-setter loop from sending again. For
                // example, when an incoming 40 sets this property and then the slider, the
                // slider's ValueChanged calls back with 40 and returns here.
                if (_sensitivity == value) return;
                _sensitivity = value;
                OnPropertyChanged(nameof(SensitivityValue));
                
                // The null check lets the setter run before the named label exists.
                if (SensitivityValueLabel != null)
                    SensitivityValueLabel.Text = value.ToString();
                
                // Only allow changes if not locked
                if (!_isLocked)
                {
                    // Only the send branch is gated; while locked, the field, PropertyChanged and
                    // label above are still updated, but nothing reaches the device and the change
                    // is not flagged.
                    _settingsChanged = true;
                    _actionTaken = true;
                    NextBtn.IsEnabled = _connected && _actionTaken;
                    
                    // Send to device
                    CommandBridge.TRWSensitivityValueSend(value);
                    
                    // SendTrimCommand only writes to debug output; the device send is the
                    // CommandBridge call above.
                    SendTrimCommand("sensitivity", value);
                }
            }
        }

        public int CenterValue
        {
            get => _centerOffset;
            set
            {
                if (_centerOffset == value) return;
                _centerOffset = value;
                OnPropertyChanged(nameof(CenterValue));
                
                if (CenterValueLabel != null)
                    CenterValueLabel.Text = value.ToString();
                
                // The same lock flag gates the center offset's send branch, so while locked a
                // center slider move updates the value and label but is not sent; SaveButton_Click
                // sends it in any state.
                if (!_isLocked)
                {
                    _settingsChanged = true;
                    _actionTaken = true;
                    NextBtn.IsEnabled = _connected && _actionTaken;
                    
                    // Send to device
                    CommandBridge.TRWCalibrationValueSend("center", value);
                    
                    SendTrimCommand("center", value);
                }
            }
        }

        /// <summary>
        /// Passes no previous window, so Back takes its fallback path.
        /// </summary>
        public TrimWheelOverlay() : this(null) { }

        public TrimWheelOverlay(Window? previousOverlay)
        {
            // Must run first because LoadSettings writes to the sliders, the lock button and the
            // swap button.
            InitializeComponent();
            RenneRia.OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;
            LoadSettings(); // **This loads saved settings**
            // Subscribing after LoadSettings means any device value handled later is applied on
            // top of the saved one.
            SubscribeToEvents();
        }

        // Subscribe to events
        private void SubscribeToEvents()
        {
            CommandBridge.FlightSim += OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
            CommandBridge.TRWSensitivityValue += OnSensitivityValueReceived;
            CommandBridge.TRWCalibrationValue += OnCalibrationValueReceived;
            CommandBridge.TRWCalibration += OnCalibrationModeChanged;
        }

        // Unsubscribe from events
        private void UnsubscribeFromEvents()
        {
            CommandBridge.FlightSim -= OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
            CommandBridge.TRWSensitivityValue -= OnSensitivityValueReceived;
            CommandBridge.TRWCalibrationValue -= OnCalibrationValueReceived;
            CommandBridge.TRWCalibration -= OnCalibrationModeChanged;
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Events may arrive off the UI thread; Invoke runs the body on the UI thread and waits
            // for it.
            Dispatcher.Invoke(() =>
            {
                // Reports for any other device name are ignored.
                if (deviceName == "TRW-STD")
                {
                    _connected = isConnected;
                    
                    if (isConnected)
                    {
                        SetStatusText("CONNECTED", "TRW-STD connected successfully.\nAdjust trim wheel settings below.");
                        // An alpha of 21 out of 255 gives a faint glow in the same green as
                        // GreenActive.
                        AnimateGlow(Color.FromArgb(21, 76, 175, 80));
                        // Here the connection alone enables NEXT, and every connect report sends
                        // the three current values again, with swap as 1 or 0.
                        NextBtn.IsEnabled = true;
                        
                        // Send initial values to device
                        CommandBridge.TRWSensitivityValueSend(SensitivityValue);
                        CommandBridge.TRWCalibrationValueSend("center", CenterValue);
                        CommandBridge.TRWCalibrationValueSend("swap", _swapDirection ? 1 : 0);
                    }
                    else
                    {
                        SetStatusText("DISCONNECTED", "Waiting for trim wheel connection.\nCheck device and try again.");
                        AnimateGlow(Color.FromArgb(8, 255, 255, 255));
                        NextBtn.IsEnabled = false;
                    }
                }
            });
        }

        private void OnSensitivityValueReceived(int value)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[TrimWheelOverlay] Sensitivity received: {value}");
                // While locked, the value is dropped; while unlocked, the setter sends it back to
                // the device through TRWSensitivityValueSend.
                if (!_isLocked)
                {
                    SensitivityValue = value;
                    SensitivitySlider.Value = value;
                }
            });
        }

        private void OnCalibrationValueReceived(string command, int value)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[TrimWheelOverlay] Calibration received - {command}: {value}");

                // Sensitivity is lock-gated as in OnSensitivityValueReceived, while center and
                // swap are applied in any lock state; other command names are only logged.
                if (command == "sensitivity" && !_isLocked)
                {
                    SensitivityValue = value;
                    SensitivitySlider.Value = value;
                }
                else if (command == "center")
                {
                    CenterValue = value;
                    CenterSlider.Value = value;
                }
                else if (command == "swap")
                {
                    // Any value other than 1 clears the flag; unlike the swap button, this neither
                    // sends the value back nor marks settings as changed.
                    _swapDirection = (value == 1);
                    UpdateSwapButtonUI();
                }
            });
        }

        private void OnCalibrationModeChanged(string command)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine("[TrimWheelOverlay] Calibration mode: " + command);
                
                // Only these two command strings change the status text; others are just logged.
                if (command == "CalibrationHasStarted")
                {
                    SetStatusText("CALIBRATION MODE", "Trim wheel calibration active.\nAdjust sensitivity and center offset.");
                }
                else if (command == "CalibrationHasEnded")
                {
                    // When not connected, calibration end leaves the current status text in place.
                    if (_connected)
                    {
                        SetStatusText("CONNECTED", "TRW-STD connected successfully.\nAdjust trim wheel settings below.");
                    }
                }
            });
        }

        private void OnFlightSimChanged(string simVersion)
        {
            Dispatcher.Invoke(() =>
            {
                _flightSim = simVersion;
                // The lookup by name means nothing happens if no element is named SimLabel.
                if (FindName("SimLabel") is TextBlock lbl)
                {
                    // Null or empty shows a dash; for example, "24" shows "MSFS 24".
                    lbl.Text = string.IsNullOrEmpty(simVersion) ? "—" : $"MSFS {simVersion}";
                }
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // If the FadeIn resource is missing, the window appears without the animation.
            if (FindResource("FadeIn") is Storyboard sb)
                sb.Begin(this);
            
            // Query flight connection status
            CommandBridge.flightSimChecker("CHECK");

            // Send sensitivity value from saved settings
            CommandBridge.TRWSensitivityValueSend(SensitivityValue);
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Dragging from anywhere that reaches this handler moves the window.
            DragMove();
        }

        private void IntroOpen_Click(object sender, RoutedEventArgs e)
        {
            // ShowMainPanel announces calibration start before the connect timer begins.
            ShowMainPanel();
            BeginConnectSequence();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Timers stop before closing so a pending connect tick cannot run; OnClosed repeats
            // the stop and the unsubscribe.
            StopAllTimers();
            UnsubscribeFromEvents();
            Close();
        }

        private void LockToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as unlocked.
            _isLocked = LockToggleButton.IsChecked ?? false;
            
            if (_isLocked)
            {
                // Locked state - Only sensitivity is locked
                LockIcon.Text = "🔒";
                SensitivitySlider.IsEnabled = false;
                SensitivitySlider.Opacity = 0.5;
                // The center slider stays enabled in both states; only the sensitivity slider is
                // disabled and dimmed to half opacity.
                CenterSlider.IsEnabled = true;
                CenterSlider.Opacity = 1.0;
                
                SetStatusText("SENSITIVITY LOCKED", "Sensitivity adjustment is locked. Click the lock icon to adjust sensitivity values. Center offset can still be adjusted.");
            }
            else
            {
                // Unlocked state - Everything enabled
                LockIcon.Text = "🔓";
                SensitivitySlider.IsEnabled = true;
                SensitivitySlider.Opacity = 1.0;
                CenterSlider.IsEnabled = true;
                CenterSlider.Opacity = 1.0;
                
                SetStatusText("SENSITIVITY UNLOCKED", "Sensitivity can now be adjusted freely. Center offset remains adjustable.");
            }
            
            // The lock state only goes to debug output through SendTrimCommand; nothing is sent
            // through CommandBridge.
            SendTrimCommand("lock", _isLocked ? 1 : 0);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping first keeps a pending 1200 ms connect tick from marking the device
            // connected after the intro panel returns.
            StopAllTimers();
            if (_previousOverlay != null)
            {
                _previousOverlay.Show();
                _previousOverlay.Activate();
                Close();
            }
            else
            {
                // Without a previous window, an unconnected session goes back to the intro panel,
                // while a connected one closes and so runs OnClosed.
                if (!_connected)
                    ShowIntroPanel();
                else
                    Close();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllTimers();
            // Settings are saved and calibration end is announced before handing off.
            SaveSettings();
            CommandBridge.TRWCalibrationSend("CalibrationHasEnded");
            var mip = new MIPOverlay(this);
            mip.Show();
            // Hide rather than Close, so OnClosed does not run: the subscriptions stay active, and
            // the new MIPOverlay holds this window as its previous one.
            Hide();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Trim Wheel Calibration\n\n" +
                "🔒 LOCK — Locks/unlocks sensitivity and center offset adjustments\n\n" +
                "SENSITIVITY — Wheel input multiplier (0-100)\n\n" +
                "CENTER OFFSET — Null-point adjustment (-100 to 100)\n\n" +
                "SWAP — Reverses trim direction\n\n" +
                "SAVE — Saves your calibration values\n\n" +
                "NEXT — Saves settings and proceeds",
                "Trim Wheel Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void SensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates toward zero, so 42.9 becomes 42 and -3.7 becomes -3.
            SensitivityValue = (int)e.NewValue;
        }

        private void CenterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            CenterValue = (int)e.NewValue;
        }

        private void SwapDirectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Swap is not lock-gated; every press flips the flag, restyles the button, enables
            // NEXT when connected and sends the new 1 or 0.
            _swapDirection = !_swapDirection;
            UpdateSwapButtonUI();
            _actionTaken = true;
            NextBtn.IsEnabled = _connected && _actionTaken;
            ShowPressFeedback();
            
            SendTrimCommand("swap", _swapDirection ? 1 : 0);
            _settingsChanged = true;
            CommandBridge.TRWCalibrationValueSend("swap", _swapDirection ? 1 : 0);
        }

        private void UpdateSwapButtonUI()
        {
            // A new horizontal gradient brush is built on each call: dark green when swapped,
            // slate when not.
            SwapBtn.Content = _swapDirection ? "SWAP ✓" : "SWAP";
            
            if (_swapDirection)
            {
                SwapBtn.Background = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 0)
                };
                ((System.Windows.Media.LinearGradientBrush)SwapBtn.Background).GradientStops.Clear();
                ((System.Windows.Media.LinearGradientBrush)SwapBtn.Background).GradientStops.Add(
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(46, 125, 50), 0));
                ((System.Windows.Media.LinearGradientBrush)SwapBtn.Background).GradientStops.Add(
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(27, 94, 32), 1));
            }
            else
            {
                SwapBtn.Background = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 0)
                };
                ((System.Windows.Media.LinearGradientBrush)SwapBtn.Background).GradientStops.Clear();
                ((System.Windows.Media.LinearGradientBrush)SwapBtn.Background).GradientStops.Add(
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(44, 62, 80), 0));
                ((System.Windows.Media.LinearGradientBrush)SwapBtn.Background).GradientStops.Add(
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(26, 37, 47), 1));
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves first, then sends all three values through TRWCalibrationValueSend, including
            // sensitivity, whatever the lock state.
            SaveSettings();
            ShowPressFeedback();
            SetStatusText("SETTINGS SAVED", "Trim wheel settings have been saved successfully.");
            AnimateGlow(Color.FromArgb(21, 76, 175, 80));
            
            // Re-enable NEXT button after save
            _actionTaken = true;
            NextBtn.IsEnabled = _connected && _actionTaken;
            
            // Send all settings to device
            CommandBridge.TRWCalibrationValueSend("sensitivity", SensitivityValue);
            CommandBridge.TRWCalibrationValueSend("center", CenterValue);
            CommandBridge.TRWCalibrationValueSend("swap", _swapDirection ? 1 : 0);
        }

        private void ShowIntroPanel()
        {
            IntroPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowMainPanel()
        {
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            // Every switch to the main panel announces calibration start to CommandBridge.
            CommandBridge.TRWCalibrationSend("CalibrationHasStarted");
        }

        private void BeginConnectSequence()
        {
            ResetUI();
            SetStatusText("CONNECTING", "Establishing link to TRW-STD device.\nWaiting for trim wheel...");

            // Each call builds a new timer; the tick stops it first, so OnDeviceLinked runs once
            // per sequence.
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
            // Marks the device connected when the timer fires, without waiting for any reply, and
            // broadcasts that status for TRW-STD.
            _connected = true;
            CommandBridge.DeviceConnectionStatusSend("TRW-STD", true);
            SetStatusText("CONNECTED", "TRW-STD connected successfully.\nAdjust trim wheel settings below.");
            AnimateGlow(Color.FromArgb(21, 76, 175, 80));
            // The storyboard is kept in a field so StopAllTimers can stop it; a missing resource
            // leaves it null.
            _pulseGlow = FindResource("PulseGlow") as Storyboard;
            _pulseGlow?.Begin(this);
            NextBtn.IsEnabled = true;
            
            // Send initial values to device
            CommandBridge.TRWSensitivityValueSend(SensitivityValue);
            CommandBridge.TRWCalibrationValueSend("center", CenterValue);
            CommandBridge.TRWCalibrationValueSend("swap", _swapDirection ? 1 : 0);
        }

        private void LoadSettings()
        {
            // A stored sensitivity of 0 is treated as unset and loads as 50, while 30 loads as 30;
            // center loads as stored, and swap is on only for a stored 1.
            var settings = Properties.Settings.Default;
            
            // Load saved values or use defaults
            SensitivityValue = settings.TRWSensitivityValue != 0 ? settings.TRWSensitivityValue : 50;
            CenterValue = settings.TRWCenterValue;
            _swapDirection = settings.TRWSwapTrim == 1;
            
            // Update UI controls with loaded values
            if (SensitivitySlider != null)
                SensitivitySlider.Value = SensitivityValue;
            if (CenterSlider != null)
                CenterSlider.Value = CenterValue;
            
            // The swap button is restyled here because _swapDirection was set directly rather than
            // through a setter.
            UpdateSwapButtonUI();
            
            // Always start locked
            _isLocked = true;
            
            // Update lock UI
            if (LockToggleButton != null)
            {
                // Setting IsChecked in code does not raise Click, so the slider states below are
                // set by hand.
                LockToggleButton.IsChecked = true;
                LockIcon.Text = "🔒";
            }
            
            // Only lock sensitivity, not center offset
            if (SensitivitySlider != null)
            {
                // Matches the locked branch of LockToggleButton_Click.
                SensitivitySlider.IsEnabled = false;
                SensitivitySlider.Opacity = 0.5;
            }
            if (CenterSlider != null)
            {
                CenterSlider.IsEnabled = true; // Center is NOT locked
                CenterSlider.Opacity = 1.0;
            }
        }

        private void SaveSettings()
        {
            var settings = Properties.Settings.Default;
            settings.TRWSensitivityValue = SensitivityValue;
            settings.TRWCenterValue = CenterValue;
            settings.TRWSwapTrim = _swapDirection ? 1 : 0;
            // Writes the values to the application settings that LoadSettings reads on the next
            // construction.
            settings.Save();
            _settingsChanged = false;
            Debug.WriteLine($"Trim Saved - Sensitivity: {SensitivityValue}, Center: {CenterValue}, Swap: {_swapDirection}");
        }

        // Logs a trim command
        private void SendTrimCommand(string command, int value)
        {
            Debug.WriteLine($"[TRW] {command}: {value}");
        }

        // For external updates
        public void UpdateFlightSim(string simVersion)
        {
            // Does the same as OnFlightSimChanged, for callers outside CommandBridge.
            Dispatcher.Invoke(() =>
            {
                _flightSim = simVersion;
                if (FindName("SimLabel") is TextBlock lbl)
                {
                    lbl.Text = string.IsNullOrEmpty(simVersion) ? "—" : $"MSFS {simVersion}";
                }
            });
        }

        // For external updates
        public void SetConnected(bool connected)
        {
            // Sets the status text and glow but, unlike OnDeviceConnectionStatus, leaves NextBtn
            // and the device values untouched.
            Dispatcher.Invoke(() =>
            {
                _connected = connected;
                if (connected)
                {
                    StatusTitle.Text = "CONNECTED";
                    StatusBody.Text = "TRW-STD connected successfully.\nAdjust trim wheel settings below.";
                    AnimateGlow(Color.FromArgb(21, 76, 175, 80));
                }
                else
                {
                    StatusTitle.Text = "DISCONNECTED";
                    StatusBody.Text = "Waiting for trim wheel connection.\nCheck device and try again.";
                    AnimateGlow(Color.FromArgb(8, 255, 255, 255));
                }
            });
        }

        // Helper methods
        private void ShowPressFeedback()
        {
            var pop = FindResource("ButtonPressPop") as Storyboard;
            // Stopping before Begin restarts the pop from its start when the button is pressed
            // again mid-animation.
            pop?.Stop(this);
            pop?.Begin(this);
        }

        private void SetStatusText(string title, string body)
        {
            // The null checks let status be set even before the named elements exist.
            if (StatusTitle != null) StatusTitle.Text = title;
            if (StatusBody != null) StatusBody.Text = body;
        }

        private void AnimateGlow(Color targetColor)
        {
            if (GlowBrush != null)
            {
                // Animates from the current color to the target over 0.4 seconds, replacing any
                // color animation already running on the brush.
                var anim = new ColorAnimation(targetColor, TimeSpan.FromSeconds(0.4));
                GlowBrush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
            }

            if (StatusGlow != null)
            {
                // Fades the status glow to full opacity alongside the color change.
                StatusGlow.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.4)));
            }
        }

        private void ResetUI()
        {
            // Clears the connection and change flags at the start of each connect sequence, while
            // NEXT stays enabled.
            _connected = false;
            _settingsChanged = false;
            _actionTaken = false;

            if (StatusGlow != null) StatusGlow.Opacity = 0;
            if (NextBtn != null) NextBtn.IsEnabled = true;
        }

        private void StopAllTimers()
        {
            _connectTimer?.Stop();
            _pulseGlow?.Stop(this);
            // The threading timer is disposed, since it has no Stop method.
            _directionResetTimer?.Dispose();
        }

        protected override void OnClosed(EventArgs e)
        {
            StopAllTimers();
            // Calibration end is announced on every close, even when Next already announced it.
            CommandBridge.TRWCalibrationSend("CalibrationHasEnded");
            UnsubscribeFromEvents();
            base.OnClosed(e);
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name when no argument is given; the setters pass it
        /// explicitly with nameof.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
