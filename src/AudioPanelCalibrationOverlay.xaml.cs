/*
 * Runs a two-button audio panel calibration step. Start on the intro panel sends a start command
 * through CommandBridge. Each control event is then moved onto the UI thread and flashes the
 * central indicator. The first time each known ID arrives, its own indicator turns green and
 * progress advances. When both IDs are counted, FINISH unlocks and a success overlay pops and
 * fades; FINISH opens the G1000 step with this window as its previous overlay. The _activated map
 * and _activatedCount are the shared progress state: ResetIndicators clears them, and the
 * indicator dictionaries are only filled once the window has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class AudioPanelCalibrationOverlay : Window
    {
        /// <summary>
        /// Each entry is the control ID that CommandBridge reports, the caption shown under its
        /// ring, and the XAML name of the StackPanel that BuildIndicators fills for it.
        /// </summary>
        private static readonly (string Id, string Label, string Indicator)[] AllControls =
        {
            ("PILOT_SW", "PILOT", "Ind_PILOT"),
            ("COPILOT_SW", "COPILOT", "Ind_COPILOT")
        };

        /// <summary>
        /// Keyed by control ID from AllControls; a true value means that button has already counted
        /// toward progress, so repeat presses are ignored.
        /// </summary>
        private readonly Dictionary<string, bool> _activated = new();
        /// <summary>
        /// These three maps are filled by BuildIndicators and hold no entry for a control whose
        /// StackPanel is missing, so every lookup in them uses TryGetValue.
        /// </summary>
        private readonly Dictionary<string, Ellipse> _dots = new();
        private readonly Dictionary<string, TextBlock> _labels = new();
        private readonly Dictionary<string, Border> _rings = new();
        /// <summary>
        /// Counts distinct confirmed buttons and is compared against TOTAL, which equals the number
        /// of entries in AllControls.
        /// </summary>
        private int _activatedCount = 0;
        private const int TOTAL = 2;

        private bool _showDebug = false;
        private string _lastPressedButton = "";

        /// <summary>
        /// When it ticks it stops itself, so it fires at most once per start, and puts the central
        /// indicator back to waiting unless calibration is complete.
        /// </summary>
        private DispatcherTimer _pulseResetTimer;

        private readonly Window _previousOverlay;

        /// <summary>
        /// With no previous overlay, the Back button returns to the intro panel instead of
        /// switching windows.
        /// </summary>
        public AudioPanelCalibrationOverlay() : this(null) { }

        public AudioPanelCalibrationOverlay(Window previousOverlay)
        {
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
            _previousOverlay = previousOverlay;

            // Seeds every known ID as not yet pressed; OnControlActivated ignores IDs that are
            // missing from this map.
            foreach (var (id, _, _) in AllControls)
                _activated[id] = false;
            _pulseResetTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _pulseResetTimer.Tick += (s, e) =>
            {
                _pulseResetTimer.Stop();
                if (_activatedCount < TOTAL)
                {
                    ResetCentralIndicatorToWaiting();
                }
            };
        }
        /// <summary>
        /// Indicators are built and CommandBridge handlers attached only here, so no control events
        /// are handled before the window has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var fadeIn = (Storyboard)Resources["FadeIn"];
            fadeIn?.Begin(this);

            BuildIndicators();

            CommandBridge.AudioPanelCalibrationValue += OnControlActivated;
            CommandBridge.AudioPanelCalibration += OnCalibrationCommand;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
        }

        private void OnCalibrationCommand(string command)
        {
            Dispatcher.BeginInvoke(() =>
            {
                System.Diagnostics.Debug.WriteLine($"[Audio Panel Calibration] Command received: {command}");
            });
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Invoke is synchronous, so the caller waits until the instruction text has been
            // updated; any other device name, or a connect report, changes nothing.
            Dispatcher.Invoke(() =>
            {
                if (deviceName == "G1T-ADP" && !isConnected)
                {
                    InstructionTitle.Text = "DEVICE DISCONNECTED";
                    InstructionBody.Text = "Audio panel device disconnected.\nPlease check connection and restart calibration.";
                }
            });
        }


        private void BuildIndicators()
        {
            foreach (var (id, label, stackPanelName) in AllControls)
            {
                // If the named element is missing or is not a StackPanel, this control gets no
                // visuals, but its entry in _activated still lets it count toward progress.
                if (FindName(stackPanelName) is not StackPanel sp) continue;

                sp.Orientation = Orientation.Vertical;
                sp.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                sp.Margin = new Thickness(2, 2, 2, 4);

                // An 80 by 80 border with corner radius 40 draws a full circle, which holds the
                // centred dot.
                var ring = new Border
                {
                    Width = 80,
                    Height = 80,
                    CornerRadius = new CornerRadius(40),
                    BorderThickness = new Thickness(3),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(68, 255, 255, 255)),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                var dot = new Ellipse
                {
                    Width = 24,
                    Height = 24,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 255, 255, 255)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                var ringGrid = new Grid { Width = 80, Height = 80 };
                ringGrid.Children.Add(dot);
                ring.Child = ringGrid;

                var lbl = new TextBlock
                {
                    Text = label,
                    FontFamily = new FontFamily("Montserrat"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(136, 255, 255, 255)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0)
                };

                // Clearing first replaces whatever the XAML placed in the panel.
                sp.Children.Clear();
                sp.Children.Add(ring);
                sp.Children.Add(lbl);

                _dots[id] = dot;
                _labels[id] = lbl;
                _rings[id] = ring;
            }
        }

        /// <summary>
        /// Runs on whatever thread CommandBridge raises the event on, so all UI work is queued to
        /// the dispatcher.
        /// </summary>
        private void OnControlActivated(string controlId)
        {
            Dispatcher.BeginInvoke(() =>
            {
                System.Diagnostics.Debug.WriteLine($"[Audio Panel Calibration] Control activated: {controlId}");

                _lastPressedButton = controlId;

                if (_showDebug)
                {
                    DebugOutput.Text = $"Last command: {controlId}";
                }

                // The central flash comes before the guards, so unknown IDs and repeat presses
                // still flash and beep but never change progress.
                ShowGreenPulse(controlId);

                if (!_activated.ContainsKey(controlId)) return;
                if (_activated[controlId]) return;

                // For example, PILOT_SW then PILOT_SW then COPILOT_SW gives a count of 1, 1, then
                // 2; the second PILOT_SW returns at the check above.
                _activated[controlId] = true;
                _activatedCount++;

                if (_dots.TryGetValue(controlId, out var dot))
                {
                    dot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 76, 175, 80));
                    if (_rings.TryGetValue(controlId, out var ring))
                    {
                        ring.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 76, 175, 80));
                        ring.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 76, 175, 80));
                    }
                }

                if (_labels.TryGetValue(controlId, out var lbl))
                    lbl.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 129, 199, 132));

                OverallProgress.Value = _activatedCount;
                ProgressLabel.Text = $"{_activatedCount} / {TOTAL}";

                // Stripping _SW from the ID gives the label text, so PILOT_SW shows as "PILOT
                // button detected".
                if (_activatedCount == 1)
                {
                    InstructionTitle.Text = "ONE BUTTON CONFIRMED";
                    InstructionBody.Text = $"{controlId.Replace("_SW", "")} button detected.\nPress the other button to complete calibration.";
                    AnimateGlow(System.Windows.Media.Color.FromArgb(34, 76, 175, 80));
                }

                // The >= test still finishes the step if the count ever goes past TOTAL.
                if (_activatedCount >= TOTAL)
                    OnAllActivated();
            });
        }

        /// <summary>
        /// Turns the shared central indicator green for any incoming ID, then blinks its opacity
        /// and reverts once the blink ends.
        /// </summary>
        private void ShowGreenPulse(string controlId)
        {
            CentralDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 76, 175, 80));
            CentralRing.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 76, 175, 80));
            CentralRing.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 76, 175, 80));

            CentralLabel.Text = $"{controlId.Replace("_SW", "")} PRESSED";
            CentralLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 129, 199, 132));

            // Each run fades for 150 ms and reverses, and it repeats twice, so one blink lasts
            // about 600 ms. FillBehavior.Stop returns opacity to its base value afterwards.
            var pulseAnim = new DoubleAnimation
            {
                From = 1.0,
                To = 0.3,
                Duration = TimeSpan.FromMilliseconds(150),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                FillBehavior = FillBehavior.Stop
            };

            // Before completion the central indicator drops back to waiting after each blink; once
            // all buttons are confirmed it stays green at full opacity.
            pulseAnim.Completed += (s, e) =>
            {
                if (_activatedCount < TOTAL)
                {
                    ResetCentralIndicatorToWaiting();
                }
                else
                {
                    CentralDot.Opacity = 1.0;
                    CentralRing.Opacity = 1.0;
                }
            };

            CentralDot.BeginAnimation(OpacityProperty, pulseAnim);
            // The ring gets its own copy of the animation so the dot and the ring each run a
            // separate timeline.
            CentralRing.BeginAnimation(OpacityProperty, pulseAnim.Clone());

            try
            {
                // Errors from playing the system sound are swallowed so that a sound failure
                // cannot stop the indicator update.
                SystemSounds.Beep.Play();
            }
            catch { }
        }

        /// <summary>
        /// Restores the translucent white look and the "Waiting..." text, and sets both opacities
        /// back to 1.
        /// </summary>
        private void ResetCentralIndicatorToWaiting()
        {
            CentralDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 255, 255, 255));
            CentralRing.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(68, 255, 255, 255));
            CentralRing.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255));
            CentralLabel.Text = "Waiting...";
            CentralLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 255, 255, 255));

            CentralDot.Opacity = 1;
            CentralRing.Opacity = 1;
        }


        /// <summary>
        /// Called once, when the count reaches TOTAL; it only changes the UI, and nothing is sent
        /// through CommandBridge until a button is clicked.
        /// </summary>
        private void OnAllActivated()
        {
            InstructionTitle.Text = "ALL BUTTONS CONFIRMED";
            InstructionBody.Text = "Both Pilot and Copilot buttons have been detected.\nPress FINISH to complete calibration.";
            InstructionBody.Foreground = new SolidColorBrush(
                System.Windows.Media.Color.FromArgb(255, 129, 199, 132));

            var pulseGlow = (Storyboard)Resources["PulseGlow"];
            GlowBrush.Color = System.Windows.Media.Color.FromArgb(34, 76, 175, 80);
            pulseGlow?.Begin(this);

            NextBtn.IsEnabled = true;

            var successPop = (Storyboard)Resources["SuccessPop"];
            SuccessOverlay.IsHitTestVisible = true;
            successPop?.Begin(this);

            // The success overlay stays visible for 2.5 s and then fades out over 0.8 s.
            var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(0.8)))
            {
                BeginTime = TimeSpan.FromSeconds(2.5)
            };
            // Hit testing is turned off after the fade, so the invisible overlay stops catching
            // clicks meant for the controls beneath it.
            fadeOut.Completed += (_, _) => SuccessOverlay.IsHitTestVisible = false;
            SuccessOverlay.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void IntroStart_Click(object sender, RoutedEventArgs e)
        {
            // The start command is sent before the progress reset, and any earlier progress is
            // discarded each time calibration is started.
            CommandBridge.AudioPanelCalibrationSend("CalibrationHasStarted");
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            NextBtn.IsEnabled = false;

            ResetIndicators();

            var pulseGlow = (Storyboard)Resources["PulseGlow"];
            pulseGlow?.Begin(this);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.AudioPanelCalibrationSend("CalibrationHasEnded");
            // With a previous overlay, that window is shown and this one closed; otherwise this
            // window returns to its intro panel with progress cleared and stays subscribed.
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
                ResetIndicators();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.AudioPanelCalibrationSend("CalibrationHasEnded");
            
            // This window is only hidden, not closed, so it keeps its state and CommandBridge
            // subscriptions and can be shown again as the previous overlay.
            var g1000Overlay = new G1000CalibrationOverlay(this as Window);
            g1000Overlay.Show();
            
            this.Hide();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.AudioPanelCalibrationSend("CalibrationHasEnded");
            // OnClosed unsubscribes the same handlers again as Close runs.
            UnsubscribeEvents();
            this.Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Press the PILOT and COPILOT buttons on your audio panel.\n\n" +
                "• Grey ring = waiting for signal\n" +
                "• Green flashing ring = signal received\n" +
                "• Green solid ring = button confirmed\n\n" +
                "The FINISH button unlocks once both buttons are confirmed.\n\n" +
                "Press Ctrl+Shift+D to show debug output.",
                "Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Starting a drag from a left-button press anywhere on the window lets the borderless
        /// overlay be moved.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();


        /// <summary>
        /// Puts progress, instruction text, all indicators and the central indicator back to their
        /// starting state; it does not change which panel is visible.
        /// </summary>
        private void ResetIndicators()
        {
            _activatedCount = 0;
            OverallProgress.Value = 0;
            ProgressLabel.Text = $"0 / {TOTAL}";
            NextBtn.IsEnabled = false;
            InstructionTitle.Text = "PRESS PILOT & COPILOT BUTTONS";
            InstructionBody.Text = "Press the PILOT and COPILOT buttons on your audio panel.\nGrey = waiting  •  Green = signal received";
            InstructionBody.Foreground = new SolidColorBrush(
                System.Windows.Media.Color.FromArgb(255, 170, 170, 170));

            // Iterating over a copied key array lets values be changed while looping through the
            // keys.
            foreach (var key in _activated.Keys.ToArray()) _activated[key] = false;
            foreach (var (id, dot) in _dots)
            {
                dot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 255, 255, 255));
                if (_rings.TryGetValue(id, out var ring))
                {
                    ring.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(68, 255, 255, 255));
                    ring.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255));
                }
            }
            foreach (var lbl in _labels.Values)
                lbl.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(136, 255, 255, 255));

            ResetCentralIndicatorToWaiting();
        }

        /// <summary>
        /// Animates the glow brush towards the given colour and the glow's opacity to 1, each over
        /// 0.4 s.
        /// </summary>
        private void AnimateGlow(System.Windows.Media.Color targetColor)
        {
            GlowBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                new ColorAnimation(targetColor, TimeSpan.FromSeconds(0.4)));
            InstructionGlow.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromSeconds(0.4)));
        }

        /// <summary>
        /// Detaches the three handlers attached in Window_Loaded, so CommandBridge no longer calls
        /// into this window.
        /// </summary>
        private void UnsubscribeEvents()
        {
            CommandBridge.AudioPanelCalibrationValue -= OnControlActivated;
            CommandBridge.AudioPanelCalibration -= OnCalibrationCommand;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timer keeps a pending tick from touching a closed window's controls.
            _pulseResetTimer?.Stop();
            UnsubscribeEvents();
            base.OnClosed(e);
        }
    }
}
