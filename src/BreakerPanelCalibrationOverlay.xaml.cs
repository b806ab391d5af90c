/*
 * Runs one step of a WPF calibration wizard that confirms a breaker panel's controls are being
 * detected. The window subscribes to static CommandBridge events when it is built and moves each
 * one onto the UI thread. Its handlers then update instruction text, flash a central indicator,
 * and count the first valid signal from each of seven controls: five magnetos key positions, SW3
 * and ALT_STAT. Reaching seven lights everything green and plays a success animation. The buttons
 * send start and end commands back through CommandBridge, persist the chosen panel mode, and move
 * between the intro panel, the previous overlay and a ParkingBrakeOverlay.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Media;
using RenneRia.Properties;

namespace RenneRia
{
    /// <summary>
    /// Breaker panel calibration overlay — Magnetos key (5-position rotary) + ALT FIELD + ALT STATIC AIR.
    /// </summary>
    public partial class BreakerPanelCalibrationOverlay : Window
    {
        /// <summary>
        /// Maps a key control ID to a slot index from 0 to 4. That index is used for
        /// _positionNames, _positionXOffsets, _magnetosSlots and _magnetosSlotDots alike, so all
        /// five arrays must stay in the same order. For example, KEY4 maps to index 3, which is
        /// BOTH, slot 3 and an X offset of 180.
        /// </summary>
        private Dictionary<string, int> _magnetosKeyMap = new Dictionary<string, int>
        {
            { "KEY1", 0 },
            { "KEY2", 1 },
            { "KEY3", 2 },
            { "KEY4", 3 },
            { "KEY5", 4 }
        };

        private readonly string[] _positionNames = { "OFF", "R", "L", "BOTH", "START" };
        /// <summary>
        /// Horizontal offsets in pixels for the sliding key graphic, spaced 60 apart.
        /// SlideKeyToPosition animates KeyTransform.X to one of these values.
        /// </summary>
        private readonly double[] _positionXOffsets = { 0, 60, 120, 180, 240 };

        /// <summary>
        /// Window to return to from BackButton_Click. When it is null, Back resets this window to
        /// its intro panel instead of closing.
        /// </summary>
        private Window _previousOverlay;
        /// <summary>
        /// Target for _activatedCount: five key positions plus SW3 and ALT_STAT. It is also shown
        /// as the progress denominator.
        /// </summary>
        private const int TOTAL = 7;

        /// <summary>
        /// Filled by InitializeMagnetosUI on Loaded and null before that. The code that reads these
        /// arrays null-checks each entry because activation events can arrive earlier.
        /// </summary>
        private Border[] _magnetosSlots = new Border[5];
        private Ellipse[] _magnetosSlotDots = new Ellipse[5];
        /// <summary>
        /// Records whether each control has already been counted, so repeated signals never raise
        /// _activatedCount twice. The constructor seeds all seven keys, so the indexer reads in
        /// OnControlActivated cannot miss.
        /// </summary>
        private Dictionary<string, bool> _activated = new Dictionary<string, bool>();
        /// <summary>
        /// The next three dictionaries are keyed by control ID ("SW3", "ALT_STAT"). BuildIndicator
        /// fills them with the controls it creates at runtime. An ID whose panel was not found has
        /// no entries, and lighting it up does nothing.
        /// </summary>
        private Dictionary<string, Ellipse> _systemDots = new Dictionary<string, Ellipse>();
        private Dictionary<string, TextBlock> _systemLabels = new Dictionary<string, TextBlock>();
        private Dictionary<string, Border> _systemRings = new Dictionary<string, Border>();

        private int _activatedCount = 0;
        private bool _showDebug = false;
        /// <summary>
        /// Set both by mode buttons and by incoming mode events. The buttons store "CircuitBreaker"
        /// or "IgnitionPanel", while events store the raw strings such as "CircuitBreakerMode".
        /// Nothing in this window reads the value back.
        /// </summary>
        private string _selectedBreakerMode = "Standard";

        public BreakerPanelCalibrationOverlay() : this(null)
        {
        }

        public BreakerPanelCalibrationOverlay(Window previousOverlay)
        {
            InitializeComponent();
            // Positions the window at the bottom-right of the screen with a 20 pixel margin.
            OverlayPositionHelper.PositionBottomRight(this, 20);

            _previousOverlay = previousOverlay;

            // Seeds KEY1 to KEY5 as false so their keys match _magnetosKeyMap exactly.
            for (int i = 0; i < 5; i++)
                _activated[$"KEY{i + 1}"] = false;
            _activated["SW3"] = false;
            _activated["ALT_STAT"] = false;

            // Subscribes in the constructor, so events can arrive before Window_Loaded has built
            // the indicators. CommandBridge's events are static, so they keep a reference to this
            // window until UnsubscribeFromEvents runs.
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            CommandBridge.BreakerCalibrationValue += OnControlActivated;
            CommandBridge.BreakerCalibration += OnCalibrationCommand;
            CommandBridge.BreakerToggled += OnBreakerToggled;
            CommandBridge.BreakerMode += OnBreakerModeChanged;
            CommandBridge.BreakerOffCountChanged += OnBreakerOffCountChanged;
            CommandBridge.DeviceConnectionStatus += OnDeviceConnectionStatus;
        }

        /// <summary>
        /// Mirrors SubscribeToEvents handler for handler. It runs from both CloseButton_Click and
        /// OnClosed, and removing a handler that is no longer attached is a no-op in C#.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            CommandBridge.BreakerCalibrationValue -= OnControlActivated;
            CommandBridge.BreakerCalibration -= OnCalibrationCommand;
            CommandBridge.BreakerToggled -= OnBreakerToggled;
            CommandBridge.BreakerMode -= OnBreakerModeChanged;
            CommandBridge.BreakerOffCountChanged -= OnBreakerOffCountChanged;
            CommandBridge.DeviceConnectionStatus -= OnDeviceConnectionStatus;
        }

        private void OnDeviceConnectionStatus(string deviceName, bool isConnected)
        {
            // Invoke blocks the raising thread until the UI update finishes. Only the "BRK-STD"
            // device is acted on; other device names are ignored.
            Dispatcher.Invoke(() =>
            {
                if (deviceName == "BRK-STD")
                {
                    if (!isConnected)
                    {
                        InstructionTitle.Text = "DEVICE DISCONNECTED";
                        InstructionBody.Text = "Breaker panel device disconnected.\nPlease check connection and restart calibration.";
                        // Disables NEXT while disconnected. Reconnecting re-enables it and
                        // restores the standard three-step instructions, whatever the progress
                        // count is.
                        NextBtn.IsEnabled = false;
                    }
                    else
                    {
                        InstructionTitle.Text = "ACTIVATE EACH CONTROL";
                        InstructionBody.Text = "1. Rotate magnetos key through all 5 positions\n   (OFF → RIGHT → LEFT → BOTH → START)\n2. Toggle ALT FIELD breaker\n3. Toggle ALT STATIC AIR switch";
                        NextBtn.IsEnabled = true;
                    }
                }
            });
        }

        private void OnBreakerOffCountChanged(int offCount)
        {
            // Only logs the count, marshalled to the UI thread; no UI state changes.
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[BreakerOverlay] Breaker off count: {offCount}");
            });
        }

        private void OnBreakerModeChanged(string mode)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[BreakerOverlay] Mode changed: {mode}");
                _selectedBreakerMode = mode;

                // Only these three mode strings change the instructions. Any other value is still
                // stored in _selectedBreakerMode but leaves the text as it was.
                if (mode == "CircuitBreakerMode")
                {
                    InstructionTitle.Text = "CIRCUIT BREAKER MODE";
                    InstructionBody.Text = "Circuit breaker simulation mode activated.\nUse the breakers to continue calibration.";
                }
                else if (mode == "IgnitionPanelMode")
                {
                    InstructionTitle.Text = "IGNITION PANEL MODE";
                    InstructionBody.Text = "Ignition panel simulation mode activated.\nUse the magnetos key to continue calibration.";
                }
                else if (mode == "FailureOverlay")
                {
                    InstructionTitle.Text = "FAILURE OVERLAY MODE";
                    InstructionBody.Text = "Failure simulation mode activated.\nSystem failures will be simulated during calibration.";
                }
            });
        }

        private void OnBreakerToggled(string switchId, bool isOn)
        {
            Dispatcher.Invoke(() =>
            {
                Debug.WriteLine($"[BreakerOverlay] Breaker toggled: {switchId} = {(isOn ? "ON" : "OFF")}");

                // Every toggle flashes the central indicator and beeps, whether or not the switch
                // counts toward calibration. Counting happens only through OnControlActivated.
                ShowGreenPulse(switchId);

                // Captures the title shown before the temporary "BREAKER TOGGLED" message so the
                // timer can put it back.
                string originalTitle = InstructionTitle.Text;
                InstructionTitle.Text = "BREAKER TOGGLED";
                InstructionBody.Text = $"{switchId} turned {(isOn ? "ON" : "OFF")}";

                // A new one-shot timer is created per toggle and stops itself on its first tick.
                // After 1.5 s it restores the instructions, but only while calibration is still
                // incomplete. Once all seven controls are confirmed, the completion message is
                // left in place.
                var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                resetTimer.Tick += (s, e) =>
                {
                    resetTimer.Stop();
                    if (_activatedCount < TOTAL)
                    {
                        InstructionTitle.Text = originalTitle;
                        InstructionBody.Text = "1. Rotate magnetos key through all 5 positions\n   (OFF → RIGHT → LEFT → BOTH → START)\n2. Toggle ALT FIELD breaker\n3. Toggle ALT STATIC AIR switch";
                    }
                };
                resetTimer.Start();
            });
        }

        /// <summary>
        /// Handle calibration command from Breaker Panel
        /// </summary>
        private void OnCalibrationCommand(string command)
        {
            // BeginInvoke queues the update asynchronously, unlike the Invoke used by the device,
            // mode and toggle handlers. Commands other than the two named ones are logged and
            // otherwise ignored.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Debug.WriteLine($"[Breaker Calibration] Command received: {command}");
                if (command == "CalibrationHasStarted")
                {
                    InstructionTitle.Text = "CALIBRATION ACTIVE";
                    InstructionBody.Text = "Now press each control to calibrate.";
                }
                else if (command == "CalibrationHasEnded")
                {
                    InstructionTitle.Text = "ACTIVATE EACH CONTROL";
                    InstructionBody.Text = "1. Rotate magnetos key through all 5 positions\n   (OFF → RIGHT → LEFT → BOTH → START)\n2. Toggle ALT FIELD breaker\n3. Toggle ALT STATIC AIR switch";
                }
            }));
        }

        /// <summary>
        /// Green pulse animation for detected controls
        /// </summary>
        private void ShowGreenPulse(string controlId)
        {
            // Looks the central ring, dot and label up by name, so the method silently does
            // nothing if the ring or dot is missing. The label is optional.
            var mainRing = FindName("CentralRing") as Border;
            var mainDot = FindName("CentralDot") as Ellipse;
            var mainLabel = FindName("CentralLabel") as TextBlock;

            if (mainRing != null && mainDot != null)
            {
                // Green with alpha 204 of 255 (about 80%) for the border and alpha 34 (about 13%)
                // for the fill; the same pair is used for every "detected" state in this window.
                mainRing.BorderBrush = new SolidColorBrush(Color.FromArgb(204, 76, 175, 80));
                mainRing.Background = new SolidColorBrush(Color.FromArgb(34, 76, 175, 80));
                mainDot.Fill = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

                if (mainLabel != null)
                {
                    mainLabel.Text = $"{controlId} DETECTED";
                    mainLabel.Foreground = new SolidColorBrush(Color.FromArgb(255, 129, 199, 132));
                }

                // Each run fades from 1.0 to 0.3 over 150 ms and back again. It repeats twice, so
                // the flash lasts 2 × (150 + 150) = 600 ms and ends at 1.0.
                var flashOut = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.3,
                    Duration = TimeSpan.FromMilliseconds(150),
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(2),
                    FillBehavior = FillBehavior.HoldEnd
                };
                flashOut.Completed += (s, e) =>
                {
                    mainDot.Opacity = 1.0;
                    mainRing.Opacity = 1.0;
                };
                mainDot.BeginAnimation(OpacityProperty, flashOut);
                // Clone gives the ring its own copy of the timeline, separate from the dot's.
                mainRing.BeginAnimation(OpacityProperty, flashOut.Clone());

                // Any exception from playing the system beep is swallowed, so audio problems
                // cannot interrupt the visual feedback.
                try { SystemSounds.Beep.Play(); } catch { }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Indexing Resources with a missing key throws, so "FadeIn" must exist. The
            // null-conditional only covers a resource that is present but null.
            var fade = (Storyboard)Resources["FadeIn"];
            fade?.Begin(this);

            // Must run before any slot can light up. Key events that arrive earlier still count,
            // but their slot visuals are skipped by the null checks.
            InitializeMagnetosUI();
            BuildSystemIndicators();
        }

        private void InitializeMagnetosUI()
        {
            // Copies the named XAML elements into arrays so a slot can be addressed by the index
            // from _magnetosKeyMap.
            _magnetosSlots[0] = MagnetosPos0;
            _magnetosSlots[1] = MagnetosPos1;
            _magnetosSlots[2] = MagnetosPos2;
            _magnetosSlots[3] = MagnetosPos3;
            _magnetosSlots[4] = MagnetosPos4;

            _magnetosSlotDots[0] = MagnetosDot0;
            _magnetosSlotDots[1] = MagnetosDot1;
            _magnetosSlotDots[2] = MagnetosDot2;
            _magnetosSlotDots[3] = MagnetosDot3;
            _magnetosSlotDots[4] = MagnetosDot4;
        }

        private void BuildSystemIndicators()
        {
            BuildIndicator("SW3", "ALT FIELD", "Ind_SW3");
            BuildIndicator("ALT_STAT", "ALT STATIC", "Ind_ALT_STAT");
        }

        private void BuildIndicator(string id, string label, string panelName)
        {
            // Exits quietly when the named element is absent or not a StackPanel. That control
            // then has no registered visuals, although its activation still counts.
            if (FindName(panelName) is not StackPanel parent) return;

            parent.Orientation = Orientation.Vertical;
            parent.HorizontalAlignment = HorizontalAlignment.Center;
            parent.Margin = new Thickness(2, 2, 2, 4);

            // A 60×60 border with a 30 corner radius draws as a circle. The faint white border and
            // fill are the "waiting" look that ResetIndicators restores.
            var ring = new Border
            {
                Width = 60,
                Height = 60,
                CornerRadius = new CornerRadius(30),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255)),
                Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var dot = new Ellipse { Width = 18, Height = 18 };
            dot.Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
            dot.HorizontalAlignment = HorizontalAlignment.Center;
            dot.VerticalAlignment = VerticalAlignment.Center;

            var grid = new Grid { Width = 60, Height = 60 };
            grid.Children.Add(dot);
            ring.Child = grid;

            var labelText = new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily("Montserrat"),
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Width = 80
            };

            // Clearing first makes a rebuild replace the panel's contents instead of adding a
            // second ring and label.
            parent.Children.Clear();
            parent.Children.Add(ring);
            parent.Children.Add(labelText);

            // Registers the created elements under the control ID. LightUpSystemIndicator and
            // ResetIndicators find them here.
            _systemDots[id] = dot;
            _systemLabels[id] = labelText;
            _systemRings[id] = ring;
        }

        /// <summary>
        /// Called when ANY control is activated
        /// </summary>
        private void OnControlActivated(string controlId, int value)
        {
            // Queued asynchronously onto the UI thread, so activations are processed in the order
            // they were posted.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Debug.WriteLine($"[Breaker Calibration] Control: {controlId}, Value: {value}");
                if (_showDebug && DebugOutput != null)
                    DebugOutput.Text = $"Last: {controlId} = {value}";

                // The pulse runs for every signal, including repeats and unknown IDs, before
                // deciding whether the signal counts.
                ShowGreenPulse(controlId);

                // For key positions the value argument is ignored: the first arrival of each KEYn
                // counts once, whatever its value.
                if (_magnetosKeyMap.ContainsKey(controlId))
                {
                    int position = _magnetosKeyMap[controlId];

                    if (!_activated[controlId])
                    {
                        _activated[controlId] = true;
                        _activatedCount++;

                        LightUpMagnetosSlot(position);
                        // The key graphic slides to the newly detected position, not necessarily
                        // the highest one reached so far. For example, KEY5 then KEY2 leaves it at
                        // an offset of 60.
                        SlideKeyToPosition(position);

                        if (MagnetosStatus != null)
                        {
                            MagnetosStatus.Text = $"✓ {_positionNames[position]} position detected";
                            MagnetosStatus.Foreground = new SolidColorBrush(Color.FromArgb(255, 129, 199, 132));
                        }

                        // KeyIndicator is presumably hidden at opacity 0 until the first key
                        // position arrives. ResetIndicators sets it back to 0.
                        if (KeyIndicator != null && KeyIndicator.Opacity == 0)
                            KeyIndicator.Opacity = 1;
                    }
                }
                else if (controlId == "SW3")
                {
                    // SW3 and ALT_STAT count only on a value of 1. A 0, or any other value, just
                    // pulses and leaves progress unchanged.
                    if (!_activated["SW3"] && value == 1)
                    {
                        _activated["SW3"] = true;
                        _activatedCount++;
                        LightUpSystemIndicator("SW3");
                    }
                }
                else if (controlId == "ALT_STAT")
                {
                    if (!_activated["ALT_STAT"] && value == 1)
                    {
                        _activated["ALT_STAT"] = true;
                        _activatedCount++;
                        LightUpSystemIndicator("ALT_STAT");
                    }
                }

                // Progress is refreshed on every call, even when nothing new was counted.
                // ProgressLabel is assumed present whenever OverallProgress is.
                if (OverallProgress != null)
                {
                    OverallProgress.Value = _activatedCount;
                    ProgressLabel.Text = $"{_activatedCount} / {TOTAL}";
                }

                // Example: KEY1 to KEY5 bring the count to 5, SW3 = 1 makes 6, and ALT_STAT = 1
                // makes 7, which triggers completion. The count then stays at 7, so any later
                // signal runs OnAllActivated again.
                if (_activatedCount >= TOTAL)
                    OnAllActivated();

            }));
        }

        private void LightUpMagnetosSlot(int position)
        {
            // Guards the array indexing. The values in _magnetosKeyMap always fall in 0–4, so this
            // only matters for other callers.
            if (position < 0 || position >= _magnetosSlots.Length) return;

            var slot = _magnetosSlots[position];
            var dot = _magnetosSlotDots[position];

            if (slot != null)
            {
                slot.BorderBrush = new SolidColorBrush(Color.FromArgb(204, 76, 175, 80));
                slot.Background = new SolidColorBrush(Color.FromArgb(34, 76, 175, 80));
            }
            if (dot != null)
                dot.Fill = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
        }

        private void SlideKeyToPosition(int position)
        {
            // No bounds check here: position must be 0–4. OnControlActivated only passes values
            // taken from _magnetosKeyMap.
            double targetX = _positionXOffsets[position];

            // The animation has only a To value, so it starts from wherever X currently is and
            // eases out over 0.3 s.
            var slideAnim = new DoubleAnimation(targetX, new Duration(TimeSpan.FromSeconds(0.3)))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            KeyTransform?.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slideAnim);

            if (KeyIndicator != null)
            {
                // Dims KeyIndicator to 0.3 and back over 0.4 s in total. With no AutoReverse hold
                // override, it keeps the end value of 1.0.
                var pulseAnim = new DoubleAnimation(1.0, 0.3, new Duration(TimeSpan.FromSeconds(0.2)))
                {
                    AutoReverse = true
                };
                KeyIndicator.BeginAnimation(OpacityProperty, pulseAnim);
            }
        }

        private void LightUpSystemIndicator(string controlId)
        {
            // The ring is only recoloured when the dot was found. The label is handled on its own,
            // so a control with only a label still turns green.
            if (_systemDots.TryGetValue(controlId, out var dot))
            {
                dot.Fill = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));
                if (_systemRings.TryGetValue(controlId, out var ring))
                {
                    ring.BorderBrush = new SolidColorBrush(Color.FromArgb(204, 76, 175, 80));
                    ring.Background = new SolidColorBrush(Color.FromArgb(34, 76, 175, 80));
                }
            }
            if (_systemLabels.TryGetValue(controlId, out var lbl))
                lbl.Foreground = new SolidColorBrush(Color.FromArgb(255, 129, 199, 132));
        }

        private void OnAllActivated()
        {
            InstructionTitle.Text = "ALL CONTROLS CONFIRMED";
            InstructionBody.Text = "All magnetos positions, ALT FIELD, and ALT STATIC AIR have been detected.\nPress NEXT to continue.";
            // Turns the instruction text green. ResetIndicators restores the grey foreground.
            InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(255, 129, 199, 132));

            // The "PulseGlow" and "SuccessPop" storyboards must exist as resources, because the
            // cast indexer throws on a missing key. GlowBrush is tinted green before the glow
            // starts.
            var glowAnim = (Storyboard)Resources["PulseGlow"];
            if (GlowBrush != null)
                GlowBrush.Color = Color.FromArgb(34, 76, 175, 80);
            glowAnim?.Begin(this);

            NextBtn.IsEnabled = true;

            var successPop = (Storyboard)Resources["SuccessPop"];
            if (SuccessOverlay != null)
            {
                // The overlay takes mouse input while it is shown. The fade-out starts 2.5 s after
                // the pop and lasts 0.8 s, and its Completed handler turns hit testing off again
                // so the overlay stops intercepting clicks once invisible.
                SuccessOverlay.IsHitTestVisible = true;
                successPop?.Begin(this);

                var fadeOut = new DoubleAnimation(1.0, 0.0,
                    new Duration(TimeSpan.FromSeconds(0.8)))
                {
                    BeginTime = TimeSpan.FromSeconds(2.5)
                };
                fadeOut.Completed += (_, _) => SuccessOverlay.IsHitTestVisible = false;
                SuccessOverlay.BeginAnimation(OpacityProperty, fadeOut);
            }
        }

        // ────────────────────────────────────────────────────
        //  BUTTON HANDLERS
        // ────────────────────────────────────────────────────

        private void IntroStart_Click(object sender, RoutedEventArgs e)
        {
            // Tells the panel calibration has started, then swaps the intro for the main panel.
            // NEXT is enabled here, before any control has been counted.
            CommandBridge.BreakerCalibrationSend("CalibrationHasStarted");

            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;

            NextBtn.IsEnabled = true;
            var glowAnim = (Storyboard)Resources["PulseGlow"];
            glowAnim?.Begin(this);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Every exit from this step (Back, Next and Close) sends "CalibrationHasEnded" first.
            CommandBridge.BreakerCalibrationSend("CalibrationHasEnded");

            if (_previousOverlay != null)
            {
                // Returns to the previous overlay and closes this one. OnClosed then removes the
                // event handlers.
                _previousOverlay.Show();
                _previousOverlay.Activate();
                Close();
            }
            else
            {
                // Without a previous overlay the window stays open. It goes back to the intro and
                // clears all progress.
                MainPanel.Visibility = Visibility.Collapsed;
                IntroPanel.Visibility = Visibility.Visible;
                ResetIndicators();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.BreakerCalibrationSend("CalibrationHasEnded");

            // Passes this window to the next step and only hides it. It stays subscribed to
            // CommandBridge events and keeps its progress until it is closed.
            var parkingBrakeOverlay = new ParkingBrakeOverlay(this);
            parkingBrakeOverlay.Show();
            Hide();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CommandBridge.BreakerCalibrationSend("CalibrationHasEnded");
            // Unsubscribes before Close. OnClosed unsubscribes again, which is harmless for C#
            // events.
            UnsubscribeFromEvents();
            Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Breaker Panel Calibration\n\n" +
                "CIRCUIT BREAKER MODE — Activates circuit breaker simulation mode\n\n" +
                "IGNITION PANEL MODE — Activates ignition panel simulation mode\n\n" +
                "Then follow the steps:\n" +
                "1. Rotate magnetos key through all 5 positions\n" +
                "   (OFF → RIGHT → LEFT → BOTH → START)\n" +
                "2. Toggle ALT FIELD breaker\n" +
                "3. Toggle ALT STATIC AIR switch\n\n" +
                "Each control lights up green when detected.\n\n" +
                "Grey ring = waiting  •  Green ring = signal received",
                "Breaker Panel Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CircuitBreakerModeButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[BREAKER] CIRCUIT BREAKER MODE button clicked");

            // Keeps the current background so a 200 ms one-shot timer can restore it, giving the
            // button a short green click flash.
            var originalColor = CircuitBreakerModeBtn.Background;
            CircuitBreakerModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, args) =>
            {
                CircuitBreakerModeBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            _selectedBreakerMode = "CircuitBreaker";
            // Stores the mode as 0 for CircuitBreaker (1 is IgnitionPanel) and saves the setting
            // immediately. The mode string is then sent to the panel.
            RenneRia.Properties.Settings.Default.BreakerPanelMode = 0; // 0 = CircuitBreaker
            RenneRia.Properties.Settings.Default.Save();
            CommandBridge.BreakerModeSend("CircuitBreakerMode");

            // Sets the same text that OnBreakerModeChanged shows for "CircuitBreakerMode", so the
            // screen matches whether the mode came from the button or from the panel.
            InstructionTitle.Text = "CIRCUIT BREAKER MODE";
            InstructionBody.Text = "Circuit breaker simulation mode activated.\nUse the breakers to continue calibration.";
        }

        private void IgnitionPanelModeButton_Click(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[BREAKER] IGNITION PANEL MODE button clicked");

            // Same flash, persist and send sequence as the circuit breaker button, storing mode 1
            // and sending "IgnitionPanelMode".
            var originalColor = IgnitionPanelModeBtn.Background;
            IgnitionPanelModeBtn.Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, args) =>
            {
                IgnitionPanelModeBtn.Background = originalColor;
                timer.Stop();
            };
            timer.Start();

            _selectedBreakerMode = "IgnitionPanel";
            RenneRia.Properties.Settings.Default.BreakerPanelMode = 1; // 1 = IgnitionPanel
            RenneRia.Properties.Settings.Default.Save();
            CommandBridge.BreakerModeSend("IgnitionPanelMode");

            InstructionTitle.Text = "IGNITION PANEL MODE";
            InstructionBody.Text = "Ignition panel simulation mode activated.\nUse the magnetos key to continue calibration.";
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged by any left-button press that reaches the
            // window.
            DragMove();
        }

        private void ResetIndicators()
        {
            // Restores the state produced by the constructor and BuildIndicator, so calibration
            // can start over from 0 / 7.
            _activatedCount = 0;
            if (OverallProgress != null) { OverallProgress.Value = 0; ProgressLabel.Text = $"0 / {TOTAL}"; }
            NextBtn.IsEnabled = true;
            InstructionTitle.Text = "ACTIVATE EACH CONTROL";
            InstructionBody.Text = "1. Rotate magnetos key through all 5 positions\n   (OFF → RIGHT → LEFT → BOTH → START)\n2. Toggle ALT FIELD breaker\n3. Toggle ALT STATIC AIR switch";
            InstructionBody.Foreground = new SolidColorBrush(Color.FromArgb(255, 170, 170, 170));

            // Snapshots the keys with ToArray so the dictionary is not being enumerated while its
            // values are rewritten.
            foreach (var k in _activated.Keys.ToArray()) _activated[k] = false;

            for (int i = 0; i < _magnetosSlots.Length; i++)
            {
                if (_magnetosSlots[i] != null)
                {
                    _magnetosSlots[i].BorderBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
                    _magnetosSlots[i].Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                }
                if (_magnetosSlotDots[i] != null)
                    _magnetosSlotDots[i].Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
            }

            // Puts the key graphic back at the OFF offset and hides it again until the next key
            // position arrives.
            if (KeyTransform != null)
                KeyTransform.X = 0;
            if (KeyIndicator != null)
                KeyIndicator.Opacity = 0;

            if (MagnetosStatus != null)
            {
                MagnetosStatus.Text = "Waiting for key rotation...";
                MagnetosStatus.Foreground = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
            }

            // Resets only the indicators that BuildIndicator registered. It uses the same grey
            // alphas (85, 68, 24 and 136) that it applied when building them.
            foreach (var kv in _systemDots)
            {
                var id = kv.Key; var dot = kv.Value;
                dot.Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
                if (_systemRings.TryGetValue(id, out var r))
                {
                    r.BorderBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
                    r.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                }
            }
            foreach (var lbl in _systemLabels.Values)
                lbl.Foreground = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255));
        }

        protected override void OnClosed(EventArgs e)
        {
            // Handles every way the window can close, so the static CommandBridge events stop
            // calling into a closed window.
            UnsubscribeFromEvents();
            base.OnClosed(e);
        }
    }
}
