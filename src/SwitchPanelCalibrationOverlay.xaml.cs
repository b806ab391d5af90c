using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class SwitchPanelCalibrationOverlay : Window
    {
        // One entry per switch: (buttonId, label), in the order they are tested.
        private static readonly (string buttonId, string label)[] ButtonCycle = new[]
        {
            ("LED_Button",     "Standby Switch"),
            ("SB_Button",      "Standby Switch Hold"),
            ("MB_Button",      "Master Battery Sw 1"),
            ("AG_Button",      "Master Battery Sw 2"),
            ("AV1_Button",     "Avionics Switch 1"),
            ("AV2_Button",     "Avionics Switch 2"),
            ("B0",             "Beacon Light Switch"),
            ("B1",             "Landing Light Switch"),
            ("B2",             "Taxi Light Switch"),
            ("B3",             "Nav Light Switch"),
            ("B4",             "Strobe Light Switch"),
            ("B5",             "Fuel Pump Switch"),
            ("B6",             "Pitot Heat Switch"),
            ("B7",             "12V Power Switch"),
        };

        private static readonly (string axis, string barName)[] AxisBars = new[]
        {
            ("X", "BarRow0"),
            ("Y", "BarRow1"),
            ("Z", "BarRow2"),
            ("W", "BarRow3"),
        };
        
        public double SliderRow0Value { get; set; } = 50;
        public double SliderRow1Value { get; set; } = 50;
        public double SliderRow2Value { get; set; } = 50;
        public double SliderRow3Value { get; set; } = 50;

        private readonly Dictionary<string, Ellipse> _dots      = new();
        private readonly Dictionary<string, TextBlock> _dotLabels = new();

        private int  _cycleIndex   = 0;
        private int  _confirmedCount = 0;

        private readonly HashSet<string> _confirmed = new();
        private readonly Dictionary<string, ProgressBar> _axisBars = new();
        private readonly Dictionary<string, Slider> _sliders = new();

        // legacy panel: each 2-char channel name maps to a StackPanel indicator
        private static readonly (string name, string label, string panelName)[] LegacyPanels = new[]
        {
            ("B0", "BEACON",  "Ind_B0"),
            ("B1", "LANDING", "Ind_B1"),
            ("B2", "TAXI",    "Ind_B2"),
            ("B3", "NAV",     "Ind_B3"),
            ("B4", "STROBE",  "Ind_B4"),
            ("B5", "FUEL PMP","Ind_B5"),
            ("B6", "PITOT HT","Ind_B6"),
        };

        public SwitchPanelCalibrationOverlay()
        {
            InitializeComponent();
            OverlayPositionHelper.PositionBottomRight(this, 20);
        }
        
        private void InitializeSliders()
        {
            _sliders["BarRow0"] = SliderRow0;
            _sliders["BarRow1"] = SliderRow1;
            _sliders["BarRow2"] = SliderRow2;
            _sliders["BarRow3"] = SliderRow3;

            // Handlers are attached after the controls are registered, so the initial XAML value
            // of 50 does not trigger a save from here.
            SliderRow0.ValueChanged += (s, e) => OnSliderValueChanged("BarRow0", e.NewValue);
            SliderRow1.ValueChanged += (s, e) => OnSliderValueChanged("BarRow1", e.NewValue);
            SliderRow2.ValueChanged += (s, e) => OnSliderValueChanged("BarRow2", e.NewValue);
            SliderRow3.ValueChanged += (s, e) => OnSliderValueChanged("BarRow3", e.NewValue);
        }
        
        /// <summary>
        /// Each slider move writes the matching setting and saves immediately, so dragging a slider
        /// saves once per value change.
        /// </summary>
        private void OnSliderValueChanged(string barName, double value)
        {
            Debug.WriteLine($"[SWP] Slider {barName} changed to {value:F0}%");
            
            var settings = Properties.Settings.Default;
            switch (barName)
            {
                // The cast truncates toward zero: a slider at 49.7 stores 49. Sliders run 0 to 100
                // in the XAML.
                case "BarRow0": settings.SWPSliderRow0Value = (int)value; break;
                case "BarRow1": settings.SWPSliderRow1Value = (int)value; break;
                case "BarRow2": settings.SWPSliderRow2Value = (int)value; break;
                case "BarRow3": settings.SWPSliderRow3Value = (int)value; break;
            }
            settings.Save();
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["FadeIn"]).Begin(this);
            
            // Map the four axis names to their named ProgressBar controls.

            foreach (var (axis, barName) in AxisBars)
            {
                // Bars are looked up by name; a missing bar is only logged, and events for that
                // axis are then ignored.
                if (FindName(barName) is ProgressBar bar)
                    _axisBars[axis] = bar;
                else
                    Debug.WriteLine($"[SWP Overlay] missing bar '{barName}'");
            }
            
            InitializeSliders();
            

            // Indicators are built before the first label is shown; both only touch controls
            // already created by InitializeComponent.
            BuildIndicators();
            SetCentralLabel(_cycleIndex);
            
            // Subscribe
            CommandBridge.SWPCalibrationValue += OnCalibrationPulse;
            CommandBridge.SWPAxisValue        += OnAxisChanged;
            CommandBridge.SWPButtonState += OnButtonState;
        }
        private void OnAxisChanged(string axis, float value)
        {
            // Axis events can arrive off the UI thread, so the ProgressBar update is marshalled
            // through the Dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                // Axis names not in AxisBars (X, Y, Z, W), or whose bar was not found at load, are
                // dropped silently.
                if (_axisBars.TryGetValue(axis, out var bar))
                    bar.Value = Math.Clamp(value, 0f, 1f);
            });
        }
        
        private void OnButtonState(string buttonId, string state)
        {
            Debug.WriteLine("Button Status" + buttonId + " " + state);
            // Button events are also marshalled to the UI thread; _cycleIndex and _confirmed are
            // only read and written there.
            Dispatcher.BeginInvoke(() =>
            {
                // Only advance if this is the currently highlighted switch.
                if (_cycleIndex >= ButtonCycle.Length || _confirmedCount >= ButtonCycle.Length)
                    return;
                // Events for any switch other than the highlighted one are ignored, so pressing
                // switches out of order never advances the cycle.
                if (ButtonCycle[_cycleIndex].buttonId != buttonId)
                    return;

                // Flash green, mark confirmed, advance.
                SetCentralRingColor(green: true);
                // HashSet.Add returns false for an id already confirmed, so a second press of the
                // same switch after the cycle wraps still advances but does not count twice toward
                // the total.
                if (_confirmed.Add(buttonId))
                {
                    _confirmedCount++;
                    // The 14th distinct confirmation ends the cycle here, so no advance timer is
                    // started and the label stays on "ALL CONFIRMED".
                    if (_confirmedCount >= ButtonCycle.Length)
                    {
                        OnAllConfirmed();
                        return;
                    }
                }

                // The 420 ms delay keeps the green flash visible before the label moves on. Each
                // accepted press starts its own timer, so two quick presses of the same switch
                // inside that window can advance the index twice.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // The modulo wraps back to the first switch after the last, e.g. index 13
                    // becomes (13 + 1) % 14 = 0.
                    _cycleIndex = (_cycleIndex + 1) % ButtonCycle.Length;
                    SetCentralLabel(_cycleIndex);
                };
                timer.Start();
            });
        }
        
        private void OnCalibrationPulse(string controlId)
        {
        }
        
        private void SetCentralLabel(int index, bool isGreen = false)
        {
            // Indexes past the end of the cycle leave the label unchanged rather than throwing.
            if (index >= ButtonCycle.Length) return;
            var (_, label) = ButtonCycle[index];
            CentralLabel.Text = label;
            SetCentralRingColor(isGreen);

            InstructionTitle.Text = "PRESS THE HIGHLIGHTED SWITCH";
            InstructionBody.Text  = $"Waiting for: {label}";
        }

        private void SetCentralRingColor(bool green)
        {
            if (green)
            {
                CentralRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0x4C, 0xAF, 0x50));
                CentralRing.Background  = new SolidColorBrush(Color.FromArgb(0x22, 0x4C, 0xAF, 0x50));
                CentralDot.Fill         = new SolidColorBrush(Color.FromArgb(0xFF, 0x4C, 0xAF, 0x50));
                CentralLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x81, 0xC7, 0x84));
            }
            else
            {
                CentralRing.BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
                CentralRing.Background  = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
                CentralDot.Fill         = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                CentralLabel.Foreground = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
            }
        }

        /// <summary>
        /// Runs once every switch in ButtonCycle has been confirmed; it enables NEXT and shows the
        /// success overlay.
        /// </summary>
        private void OnAllConfirmed()
        {
            CentralLabel.Text = "ALL CONFIRMED";
            CentralLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x81, 0xC7, 0x84));
            SetCentralRingColor(true);
            InstructionTitle.Text = "ALL SWITCHES CONFIRMED";
            InstructionBody.Text  = "Every switch has been detected.\nPress NEXT to continue.";
            InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x81, 0xC7, 0x84));

            // Tint the glow green
            if (GlowBrush is not null)
            {
                GlowBrush.Color = Color.FromArgb(0x22, 0x4C, 0xAF, 0x50);
            }
            // PulseGlow repeats forever, so beginning it again restarts the glow animation rather
            // than stacking a second one.
            if (Resources["PulseGlow"] is Storyboard ans)
                ans.Begin(this);

            NextBtn.IsEnabled = true;

            // Success overlay fade-in + out
            SuccessOverlay.IsHitTestVisible = true;
            if (Resources["SuccessPop"] is Storyboard pop)
                pop.Begin(this);

            // The overlay stays fully visible for 2.5 s, then fades over 0.8 s; only after the
            // fade completes does it stop taking clicks.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1, To = 0,
                Duration = new Duration(TimeSpan.FromSeconds(0.8)),
                BeginTime = TimeSpan.FromSeconds(2.5)
            };
            fadeOut.Completed += (_, _) => SuccessOverlay.IsHitTestVisible = false;
            SuccessOverlay.BeginAnimation(OpacityProperty, fadeOut);
        }
        
        /// <summary>
        /// Each indicator StackPanel's XAML content is replaced by a ring, a dot and a label.
        /// Panels that cannot be found are skipped, and their names never enter _dots or
        /// _dotLabels.
        /// </summary>
        private void BuildIndicators()
        {
            foreach (var (name, label, panelName) in LegacyPanels)
            {
                if (FindName(panelName) is not StackPanel panel)
                    continue;

                // The legacy XAML body is replaced with an indicator:
                // a ring with a dot inside, plus a small label below.
                panel.Orientation   = Orientation.Vertical;
                panel.HorizontalAlignment = HorizontalAlignment.Center;
                panel.Margin = new Thickness(2, 2, 2, 4);

                // Outer ring
                var ring = new Border
                {
                    Width             = 36,
                    Height            = 36,
                    CornerRadius      = new CornerRadius(18),
                    BorderThickness   = new Thickness(2),
                    BorderBrush       = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)),
                    Background        = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Inner dot
                var dot = new Ellipse
                {
                    Width  = 14, Height = 14,
                    Fill   = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                };

                var grid = new Grid { Width = 36, Height = 36 };
                grid.Children.Add(dot);

                ring.Child = grid;

                // Label
                var lbl = new TextBlock
                {
                    Text                = label,
                    FontFamily          = new System.Windows.Media.FontFamily("Montserrat"),
                    FontSize            = 7.5,
                    FontWeight          = FontWeights.Bold,
                    Foreground          = new SolidColorBrush(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment       = TextAlignment.Center,
                    Margin              = new Thickness(0, 3, 0, 0),
                    TextWrapping        = TextWrapping.Wrap,
                    Width               = 52
                };

                // The existing children are cleared first, so running this twice would not
                // duplicate the ring and label.
                panel.Children.Clear();
                panel.Children.Add(ring);
                panel.Children.Add(lbl);

                _dots[name]      = dot;
                _dotLabels[name] = lbl;
            }
        }

        
        /// <summary>
        /// Starting resets all progress, so a restart after BACK begins from the first switch with
        /// nothing confirmed.
        /// </summary>
        private void IntroStart_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.SWPCalibrationSend("SWPCalibrationHasStarted");
            
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility  = Visibility.Visible;
            // NEXT is enabled as soon as the cycle starts, so the user can skip ahead without
            // confirming every switch.
            NextBtn.IsEnabled = true;
            if (Resources["PulseGlow"] is Storyboard pulse)
                pulse.Begin(this);
            _cycleIndex      = 0;
            _confirmedCount  = 0;
            _confirmed.Clear();
            SetCentralLabel(0);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.SWPCalibrationSend("SWPCalibrationHasEnded");
            
            MainPanel.Visibility = Visibility.Collapsed;
            IntroPanel.Visibility = Visibility.Visible;
            ResetCycle();
        }

        /// <summary>
        /// This window is hidden, not closed, so its CommandBridge subscriptions stay active while
        /// the breaker panel overlay is shown.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.SWPCalibrationSend("SWPCalibrationHasEnded");
            
            var breakerPanelCalibrationOverlay = new BreakerPanelCalibrationOverlay(this);
            breakerPanelCalibrationOverlay.Show();
            this.Hide();
        }
        
        /// <summary>
        /// Closing triggers OnClosed, which unsubscribes the CommandBridge handlers.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.SWPCalibrationSend("SWPCalibrationHasEnded");
            Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "The central ring shows the switch currently being tested.\n\n" +
                "Toggle the matching physical switch — it will flash green\n" +
                "then advance to the next switch automatically.\n\n" +
                "Complete all 14 switches to finish calibration.\n\n" +
                "The 4 progress bars show the live position of each knob.\n\n" +
                "The sliders below each progress bar allow you to set the\ndefault values for each axis.",
                "Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// DragMove is needed because WindowStyle is None, which leaves the window with no title
        /// bar to drag.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        /// <summary>
        /// Clears confirmation progress and the live bars, and restores the intro instruction text.
        /// </summary>
        private void ResetCycle()
        {
            _cycleIndex     = 0;
            _confirmedCount = 0;
            _confirmed.Clear();

            // Drop any axis values back to 0 (we don't have a way to query the
            // hardware's current reading until the next frame arrives).
            foreach (var (_, bar) in _axisBars)
                bar.Value = 0;

            InstructionTitle.Text = "TOGGLE EACH LIGHT SWITCH";
            InstructionBody.Text  = "Toggle each light switch (On/Off).\nGrey = waiting  •  Green = signal received";
            InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xAA, 0xAA, 0xAA));
            SetCentralLabel(0);
        }

        /// <summary>
        /// The handlers are removed before base.OnClosed so that events arriving after close are
        /// not dispatched to a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CommandBridge.SWPCalibrationValue -= OnCalibrationPulse;
            CommandBridge.SWPAxisValue        -= OnAxisChanged;
            CommandBridge.SWPButtonState -= OnButtonState;
            base.OnClosed(e);
        }
    }
}
