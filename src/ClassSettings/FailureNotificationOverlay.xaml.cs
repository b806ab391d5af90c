/*
 * Shows a small always-on-screen stack of notices, one each time a breaker switch is reported as
 * tripped or reset. The window places itself at the top-right of the first non-primary screen. It
 * subscribes to CommandBridge.BreakerToggled when loaded and unsubscribes when closed. Each event
 * is moved onto the UI thread and turned into a tinted row with an icon, label and badge. The row
 * fades in and is faded out and removed about four seconds later, with at most five rows shown at
 * once.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Border = System.Windows.Controls.Border;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace RenneRia.ClassSettings
{
    public partial class FailureNotificationOverlay : Window
    {
        // ── Breaker-state message log ─────────────────────────────────────────
        private const double ToastLifetimeSec = 4.0;
        /// <summary>
        /// When five rows are showing, a sixth push first removes the oldest, so the count never
        /// exceeds this.
        /// </summary>
        private const int MaxToasts = 5;

        /// <summary>
        /// Turns raw switch ids into panel captions; an id missing from this table is shown as-is.
        /// </summary>
        private static readonly Dictionary<string, string> BreakerLabels = new Dictionary<string, string>
        {
            { "SW1", "WARN" },
            { "SW2", "FUEL PUMP" },
            { "SW3", "ALT FIELD" },
            { "SW4", "BEACON LT" },
            { "SW5", "LAND LT" },
            { "SW6", "CABIN LTS" },
            { "SW7", "FLAPS" },
            { "SW8", "AVN 1" },
            { "SW9", "PITOT HEAT" },
            { "SW10", "NAV LTS" },
            { "SW11", "TAXI LTS" },
            { "SW12", "STROBE LTS" },
            { "SW13", "PANEL LTS" },
            { "SW14", "AVN 2" },
            { "SW15", "PFD (ESS)" },
            { "SW16", "ADC (ESS)" },
            { "SW17", "NAV1 ENG1" },
            { "SW18", "COMM 1" },
            { "SW19", "STBY IND LTS" },
            { "SW20", "STBY BATT" },
            { "SW21", "PFD (AVN1)" },
            { "SW22", "ADC (AVN1)" },
            { "SW23", "NAV1 ENG2" },
            { "SW24", "FIS" },
            { "SW25", "ADF" },
            { "SW26", "MFD" },
            { "SW27", "XPNDR" },
            { "SW28", "NAV 2" },
            { "SW29", "COMM 2" },
            { "SW30", "AUDIO" },
            { "SW31", "AUTOPILOT" }
        };

        public FailureNotificationOverlay()
        {
            InitializeComponent();
            // Reads Width, so it must run after InitializeComponent has given the window its size.
            PositionOverlay();
        }

        // ── Positioning ───────────────────────────────────────────────────────
        private void PositionOverlay()
        {
            // Falls back to the primary screen when no second screen exists; otherwise the loop
            // picks the first non-primary one.
            var secondary = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { secondary = s; break; }

            var wa = secondary.WorkingArea;
            // WorkingArea is in device pixels while Left and Top are in WPF units, so both are
            // divided by the DPI scale. For example, Right 3840 at scale 1.5 gives 2560, and a
            // 300-wide window then gets Left = 2560 - 300 - 14 = 2246.
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = (wa.Right / dpi.DpiScaleX - Width) - 14;
            Top = wa.Top / dpi.DpiScaleY + 14;
        }

        // ── Loaded ────────────────────────────────────────────────────────────
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing here and unsubscribing in OnClosed pairs the two, so a closed window is
            // no longer reachable through the static event.
            CommandBridge.BreakerToggled += OnBreakerToggled;
            var slideIn = (Storyboard)FindResource("SlideIn");
            slideIn.Begin(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Without this, the static event would keep a reference to the closed window and keep
            // calling it.
            CommandBridge.BreakerToggled -= OnBreakerToggled;
            base.OnClosed(e);
        }

        // ── Drag ──────────────────────────────────────────────────────────────
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        // ── Breaker toast ─────────────────────────────────────────────────────

        private void OnBreakerToggled(string switchId, bool isOn)
        {
            // The event may be raised on any thread, and ToastStack can only be changed on the
            // dispatcher thread, so PushToast runs there synchronously.
            Dispatcher.Invoke(() => PushToast(switchId, isOn));
        }

        private void PushToast(string switchId, bool isOn)
        {
            // Cap stack
            while (ToastStack.Children.Count >= MaxToasts)
                ToastStack.Children.RemoveAt(0);

            var label = BreakerLabels.TryGetValue(switchId, out var l) ? l : switchId;
            var accent = isOn
                ? Color.FromRgb(0x4C, 0xAF, 0x50)   // green
                : Color.FromRgb(0xEF, 0x53, 0x50);  // red

            // isOn true is shown as a reset and false as a trip, and the accent color, icon and
            // badge text all follow the same flag.
            var action = isOn ? "RESET" : "TRIPPED";
            var arrow = isOn ? "✔" : "⚡";

            // Starts fully transparent so the row does not flash at full opacity before the
            // fade-in begins. The border and background reuse the accent color with a low alpha,
            // giving a faint tint.
            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B)),
                Background = new SolidColorBrush(Color.FromArgb(0x18, accent.R, accent.G, accent.B)),
                Margin = new Thickness(0, 0, 0, 3),
                Padding = new Thickness(7, 4, 7, 4),
                Opacity = 0
            };

            // Uses a fixed 18-unit icon column, a star column so the label takes the remaining
            // width, and an auto column sized to the badge.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            var arrowTb = new System.Windows.Controls.TextBlock
            {
                Text = arrow,
                FontSize = 10,
                Foreground = new SolidColorBrush(accent),
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(arrowTb, 0);

            var labelTb = new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontFamily = new System.Windows.Media.FontFamily("Montserrat"),
                FontWeight = FontWeights.Bold,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(0xDD, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(labelTb, 1);

            var badge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromArgb(0x28, accent.R, accent.G, accent.B)),
                Padding = new Thickness(5, 1, 5, 1),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = action,
                    FontFamily = new System.Windows.Media.FontFamily("Montserrat"),
                    FontWeight = FontWeights.Bold,
                    FontSize = 7.5,
                    Foreground = new SolidColorBrush(accent)
                }
            };
            System.Windows.Controls.Grid.SetColumn(badge, 2);

            grid.Children.Add(arrowTb);
            grid.Children.Add(labelTb);
            grid.Children.Add(badge);
            row.Child = grid;
            ToastStack.Children.Add(row);

            // Fade in
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.18));
            row.BeginAnimation(OpacityProperty, fadeIn);

            // Auto-dismiss
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastLifetimeSec) };
            // The timer is stopped in its own Tick, so each row gets one dismissal. The lambda
            // captures this row, so later pushes do not affect it.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                RemoveToast(row);
            };
            timer.Start();
        }

        private void RemoveToast(Border row)
        {
            // Fades out from full opacity. The row is taken out of the stack only after the fade
            // completes, so it fades out instead of vanishing.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.35));
            fadeOut.Completed += (_, _) => ToastStack.Children.Remove(row);
            row.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void FadeOut_Completed(object sender, EventArgs e) { }
    }
}
