/*
 * Shows a session stopwatch window near the top-right of the first non-primary screen, or of the
 * primary screen when there is only one. A one-second DispatcherTimer adds a second to _elapsed on
 * each tick and refreshes the text. StartTimer and StopTimer switch the ticker, the pulsing
 * storyboard, the pause glyph and the status label together. RecordLap measures from the previous
 * lap mark, and ResetTimer clears all counters and leaves the timer paused.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class TimeLapseOverlay : Window
    {
        private readonly DispatcherTimer _ticker;
        private Storyboard? _pulseStoryboard;

        /// <summary>
        /// Counted in whole ticks rather than read from a clock, so it advances only while the
        /// ticker runs.
        /// </summary>
        private TimeSpan _elapsed    = TimeSpan.Zero;
        /// <summary>
        /// Elapsed value at the last lap mark; each lap is the difference from it.
        /// </summary>
        private TimeSpan _lapStart   = TimeSpan.Zero;
        private int      _lapCount   = 0;
        private bool     _paused     = false;

        public TimeLapseOverlay()
        {
            InitializeComponent();
            // Runs after InitializeComponent so Width already holds the value from the markup.
            PositionOverlay();

            _ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _ticker.Tick += Ticker_Tick;
        }

        // ── Position at top-right of the secondary display (or primary if only one) ──

        private void PositionOverlay()
        {
            var secondaryScreen = System.Windows.Forms.Screen.PrimaryScreen; // fallback

            // Pick second screen if available
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { secondaryScreen = s; break; }

            var area = secondaryScreen.WorkingArea;
            var dpi  = System.Windows.Media.VisualTreeHelper.GetDpi(this);

            // WorkingArea is in device pixels, while Left and Top are device-independent units,
            // hence the division by the DPI scale. At 150 percent a right edge of 3840 becomes
            // 2560, and the window's right side sits 14 units inside it.
            Left = area.Right / dpi.DpiScaleX - Width  - 14;
            Top  = area.Top / dpi.DpiScaleY + 14;
        }

        // ── Loaded ─────────────────────────────────────────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _pulseStoryboard = (Storyboard)FindResource("PulseRec");
            // Begun as controllable so the later Pause and Resume calls affect it.
            _pulseStoryboard.Begin(this, true);

            var slide = (Storyboard)FindResource("SlideIn");
            slide.Begin(this);

            // StartTimer can also be called before Loaded; the storyboard is then still null and
            // the ?. skips it.
            StartTimer();
        }

        // ── Timer control (called externally as well) ──────────────────────────────

        public void StartTimer()
        {
            _paused = false;
            _ticker.Start();
            _pulseStoryboard?.Resume(this);
            PauseBtn.Content      = "⏸";
            StatusLabel.Text      = "ELAPSED · FLIGHT SESSION";
        }

        public void StopTimer()
        {
            _ticker.Stop();
            _paused = true;
            _pulseStoryboard?.Pause(this);
            PauseBtn.Content = "▶";
            StatusLabel.Text = "PAUSED";
        }

        public void ResetTimer()
        {
            // Resetting leaves the overlay paused; StartTimer must be called to count again.
            StopTimer();
            _elapsed    = TimeSpan.Zero;
            _lapStart   = TimeSpan.Zero;
            _lapCount   = 0;
            UpdateDisplay();
            LapText.Text = "LAP —";
        }

        public void RecordLap()
        {
            _lapCount++;
            var lapDuration = _elapsed - _lapStart;
            _lapStart = _elapsed;
            // With _elapsed at 5:00 and the last mark at 2:00, the first lap shows "LAP 1
            // 00:03:00".
            LapText.Text = $"LAP {_lapCount}  {FormatTime(lapDuration)}";
        }

        // ── Tick ───────────────────────────────────────────────────────────────────

        private void Ticker_Tick(object? sender, EventArgs e)
        {
            _elapsed = _elapsed.Add(TimeSpan.FromSeconds(1));
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            TimerText.Text = FormatTime(_elapsed);
        }

        /// <summary>
        /// Hours come from TotalHours so they don't wrap at 24: 25 h 3 min 4 s formats as 25:03:04.
        /// </summary>
        private static string FormatTime(TimeSpan t) =>
            $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";

        // ── Button handlers ────────────────────────────────────────────────────────

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_paused) StartTimer();
            else         StopTimer();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopped before closing so no further tick runs.
            _ticker.Stop();
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();

        public TimeSpan Elapsed => _elapsed;
        public bool     IsPaused => _paused;
    }
}
