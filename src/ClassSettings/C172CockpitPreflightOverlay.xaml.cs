/*
 * Walks the user through an ordered cockpit preflight checklist in a WPF window, where only one
 * item is unlocked at a time. The item order comes from the Border children of ChecklistPanel when
 * the window loads. _currentIndex points at the unlocked item, _stampedItems holds the completed
 * items, and _activeItems holds the items drawn green. Input comes from mouse clicks and from
 * CommandBridge events for skip, back, checklist commands and live switch counts; each event
 * handler runs its work on the UI thread through Dispatcher.Invoke. Every path ends in
 * StampAndActivate or SetActivation, followed by UpdateProgress and ApplyLockVisuals. Once every
 * item is stamped, NEXT opens the before-starting-engine overlay and closes this window, and
 * OnClosed removes every CommandBridge handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shapes;
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings
{
    public partial class C172CockpitPreflightOverlay : Window
    {
        // ── Opacity constants ──
        private const double OpacityActive = 1.0;
        /// <summary>
        /// Used by ApplyLockVisuals for items after _currentIndex, which are still out of reach.
        /// </summary>
        private const double OpacityLocked = 0.35;

        // ── Item colors ──
        private static readonly Color DotRed = Color.FromArgb(141, 220, 50, 50);
        /// <summary>
        /// Each color pair is the "on" and "off" styling that SetActivation chooses between: green
        /// dot, tinted background and border when active, and the red dot with faint defaults when
        /// not.
        /// </summary>
        private static readonly Color DotGreen = Color.FromArgb(187, 76, 175, 80);
        private static readonly Color BorderDefault = Color.FromArgb(20, 255, 255, 255);
        private static readonly Color BorderChecked = Color.FromArgb(64, 76, 175, 80);
        private static readonly Color BgDefault = Color.FromArgb(10, 255, 255, 255);
        private static readonly Color BgChecked = Color.FromArgb(18, 76, 175, 80);

        /// <summary>
        /// Static, so other windows can reach the timer overlay created in StartButton_Click; it is
        /// assigned there together with _timeLapseOverlay.
        /// </summary>
        public static TimeLapseOverlay RunningTimeLapse { get; private set; }

        /// <summary>
        /// Kept so ResetButton_Click can restart the same timer overlay's timer.
        /// </summary>
        private TimeLapseOverlay _timeLapseOverlay;

        // ── Ordered list of checklist item tags (built from XAML at load) ──
        private List<string> _orderedTags = new();

        // ── State ──
        private int _currentIndex = 0;
        /// <summary>
        /// Tags of completed items; its Count is the "done" figure in UpdateProgress. Items are
        /// stamped only in list order, so the stamped tags normally form a prefix of _orderedTags.
        /// </summary>
        private readonly HashSet<string> _stampedItems = new();
        /// <summary>
        /// Separate from _stampedItems: a stamped item can be toggled or driven back to red without
        /// being unstamped, and UNSET can clear this on any item.
        /// </summary>
        private readonly HashSet<string> _activeItems = new();
        /// <summary>
        /// Set by the first NextButton_Click so a second Skip command or click cannot open a second
        /// engine overlay.
        /// </summary>
        private bool _nextNavigated = false;
        private bool _backNavigated = false;

        // ── Breaker tracking ──
        private const int TotalBreakers = 30;
        /// <summary>
        /// Last reported count, clamped to 0..TotalBreakers; stored even while the item is still
        /// locked.
        /// </summary>
        private int _breakersOff = 0;

        // ── Lights tracking ──
        private const int TotalLights = 8;
        private int _lightsOff = 0;

        // ── Avionics Bus 1 & 2 tracking ──
        private const int TotalAvionicsBuses = 2;
        private int _avionicsBusOff = 0;

        // ── Master Switches tracking ──
        private const int TotalMasterSwitches = 2;
        /// <summary>
        /// One count feeds two items: "Master Switch ON" shows this value, and "Master Switch OFF"
        /// shows TotalMasterSwitches minus it.
        /// </summary>
        private int _masterOnCount = 0;

        /// <summary>
        /// Sends "Acquire" before the XAML loads, places the window using the XAML Width and
        /// Height, and sets RollPitchCalSequence to 1. Only the skip and back handlers are attached
        /// here; the count and checklist handlers wait for Window_Loaded.
        /// </summary>
        public C172CockpitPreflightOverlay()
        {
            CommandBridge.AcquireControllerStateSend("Acquire");
            InitializeComponent();
            PositionOverlay();
            RenneRia.Properties.Settings.Default.RollPitchCalSequence = 1;
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        /// <summary>
        /// Handles the "Skip" command, which advances one step per call. On the intro panel it
        /// presses START. When every item is stamped it goes to the next overlay. Otherwise it
        /// force-stamps the first unstamped item.
        /// </summary>
        private void SkipPanelBox(string command)
        {
            if (command != "Skip") return;
            Dispatcher.Invoke(() =>
            {
                // StartBtn is disabled after the first press, so repeated Skip commands during the
                // slide-out animation do nothing.
                if (IntroPanel.Visibility == Visibility.Visible)
                {
                    if (StartBtn.IsEnabled) StartButton_Click(null, null);
                    return;
                }

                // The Count > 0 guard keeps an empty list (0 == 0) from jumping straight to the
                // engine overlay.
                if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                {
                    NextButton_Click(null, null);
                    return;
                }

                // Because items are stamped only in order, this is normally the tag at
                // _currentIndex.
                var current = _orderedTags.FirstOrDefault(t => !_stampedItems.Contains(t));
                if (current == null) return;

                var border = GetBorder(current);
                if (border == null) return;

                _stampedItems.Add(current);
                // Mirrors StampAndActivate, but also fills the item's count bar below, because no
                // real switch count backs a skipped item.
                _currentIndex++;
                ShowCheckmarkOverlay(border);
                SetActivation(border, current, true);

                // A skipped count item is drawn as full, for example "30 / 30 OFF" for breakers.
                // Its width uses the item's Border width, whereas live count updates prefer the
                // fill bar's parent Grid width.
                switch (current)
                {
                    case "Circuit Breakers":
                        BreakerFillBar.Width = Border_CircuitBreakers.ActualWidth;
                        BreakerCountText.Text = $"{TotalBreakers} / {TotalBreakers} OFF";
                        break;
                    case "All Lights":
                        LightsFillBar.Width = Border_AllLights.ActualWidth;
                        LightsOffCountText.Text = $"{TotalLights} / {TotalLights} OFF";
                        break;
                    case "Avionics BUS 1 and 2":
                        AvionicsBusFillBar.Width = Border_AvionicsBus12.ActualWidth;
                        AvionicsBusOffCountText.Text = $"{TotalAvionicsBuses} / {TotalAvionicsBuses} OFF";
                        break;
                    case "Master Switch ON":
                        MasterOnFillBar.Width = Border_MasterOn.ActualWidth;
                        MasterOnCountText.Text = $"{TotalMasterSwitches} / {TotalMasterSwitches} ON";
                        break;
                    case "Master Switch OFF":
                        MasterOffFillBar.Width = Border_MasterOff.ActualWidth;
                        MasterOffCountText.Text = $"{TotalMasterSwitches} / {TotalMasterSwitches} OFF";
                        break;
                }

                UpdateProgress();
                ApplyLockVisuals();

                // Scrolls to the newly unlocked item, or back to the item just stamped if it was
                // the last one.
                var nextTag = _currentIndex < _orderedTags.Count ? _orderedTags[_currentIndex] : null;
                var nextBorder = nextTag != null ? GetBorder(nextTag) : border;
                nextBorder?.BringIntoView();
            });
        }

        /// <summary>
        /// Handles the "Back" command. With nothing stamped it returns to MainWindow. Otherwise it
        /// unstamps the most recently stamped item, and moving _currentIndex back makes that item
        /// the current, unlocked one again.
        /// </summary>
        private void BackPanelBox(string command)
        {
            if (command != "Back") return;
            Dispatcher.Invoke(() =>
            {
                if (_stampedItems.Count == 0)
                {
                    BackButton_Click(null, null);
                    return;
                }

                var lastDone = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
                if (lastDone == null) return;

                var border = GetBorder(lastDone);
                if (border == null) return;

                _stampedItems.Remove(lastDone);
                _currentIndex--;

                // Only the checkmarks are hidden here; ApplyLockVisuals below shows the blink text
                // again because the item is now current and unstamped.
                foreach (var chk in FindTaggedElements(border, "ChkCircle")) chk.Visibility = Visibility.Collapsed;
                foreach (var chk in FindTaggedElements(border, "ChkMark")) chk.Visibility = Visibility.Collapsed;

                SetActivation(border, lastDone, false);

                // The bar and text are zeroed, but the stored count fields such as _breakersOff
                // keep their values, so the bar stays empty until the next count event arrives.
                switch (lastDone)
                {
                    case "Circuit Breakers":
                        BreakerFillBar.Width = 0;
                        BreakerCountText.Text = $"0 / {TotalBreakers} OFF";
                        break;
                    case "All Lights":
                        LightsFillBar.Width = 0;
                        LightsOffCountText.Text = $"0 / {TotalLights} OFF";
                        break;
                    case "Avionics BUS 1 and 2":
                        AvionicsBusFillBar.Width = 0;
                        AvionicsBusOffCountText.Text = $"0 / {TotalAvionicsBuses} OFF";
                        break;
                    case "Master Switch ON":
                        MasterOnFillBar.Width = 0;
                        MasterOnCountText.Text = $"0 / {TotalMasterSwitches} ON";
                        break;
                    case "Master Switch OFF":
                        MasterOffFillBar.Width = 0;
                        MasterOffCountText.Text = $"0 / {TotalMasterSwitches} OFF";
                        break;
                }

                UpdateProgress();
                ApplyLockVisuals();
                border?.BringIntoView();
            });
        }

        /// <summary>
        /// CommandBridge events hold references to this window's handlers. Removing all seven stops
        /// a closed window from still reacting to commands and counts.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CommandBridge.BreakerOffCountChanged -= OnBreakerOffCountChanged;
            CommandBridge.LightsOffCountChanged -= OnLightsOffCountChanged;
            CommandBridge.AvionicsBusOffCountChanged -= OnAvionicsBusOffCountChanged;
            CommandBridge.MasterSwitchOnCountChanged -= OnMasterSwitchOnCountChanged;
            CommandBridge.ChecklistCommand -= OnChecklistCommand;
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        // ── Position overlay above taskbar, bottom-right ──
        private void PositionOverlay()
        {
            // Uses the first non-primary screen if one exists; otherwise it uses the primary
            // screen.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }

            // WorkingArea excludes the taskbar and is in device pixels, so it is divided by this
            // window's DPI scale to get WPF units. For example, Right 3840 at DpiScaleX 1.5 gives
            // 2560; minus Width 400 and the 20 margin, Left becomes 2140.
            var workArea = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = workArea.Right / dpi.DpiScaleX - Width - 20;
            Top = workArea.Bottom / dpi.DpiScaleY - Height - 20;
        }

        // ── Build ordered tag list from XAML children ──
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Order follows the XAML children. Non-Border children are skipped, and a Border
            // without a Tag becomes "".
            _orderedTags = ChecklistPanel.Children
                .OfType<Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .ToList();

            _currentIndex = 0;

            // Subscribe to breaker off count
            CommandBridge.BreakerOffCountChanged += OnBreakerOffCountChanged;
            // Subscribe to lights off count
            CommandBridge.LightsOffCountChanged += OnLightsOffCountChanged;
            // Subscribe to avionics bus off count
            CommandBridge.AvionicsBusOffCountChanged += OnAvionicsBusOffCountChanged;
            // Subscribe to master switch on count
            CommandBridge.MasterSwitchOnCountChanged += OnMasterSwitchOnCountChanged;
            // Subscribed only after _orderedTags exists. Before this point, IsCurrentItem would
            // return false for every tag, so count updates would be ignored.
            CommandBridge.ChecklistCommand += OnChecklistCommand;

            // Hides the SKIP button unless the PanelSkipEnabled flag is set.
            SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled ? Visibility.Visible : Visibility.Collapsed;

            // FadeIn is a window resource storyboard started on this window.
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
        }

        // ── START button: switch from intro to checklist ──
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling START lets SkipPanelBox detect that start already happened. The actual
            // switch to the checklist happens in SlideOutIntro_Completed, once the slide-out
            // storyboard finishes.
            StartBtn.IsEnabled = false;

            // The timer overlay is stored both per instance and in the static RunningTimeLapse.
            _timeLapseOverlay = new TimeLapseOverlay();
            RunningTimeLapse = _timeLapseOverlay;
            _timeLapseOverlay.Show();

            var slideOutIntro = (Storyboard)FindResource("SlideOutIntro");
            slideOutIntro.Begin(this);
        }

        // ── Slide-out intro completed → show checklist ──
        private void SlideOutIntro_Completed(object sender, EventArgs e)
        {
            // The checklist is first drawn here: progress and lock styling are computed before
            // SlideInMain animates it in.
            IntroPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;

            // Re-position from intro size to main size (bottom stays same)
            PositionOverlay();

            UpdateProgress();
            ApplyLockVisuals();

            var slideInMain = (Storyboard)FindResource("SlideInMain");
            slideInMain.Begin(this);
        }

        // ── Check if a tag is the current unlocked item ──
        private bool IsCurrentItem(string tag)
        {
            // After the last item is stamped, _currentIndex equals Count, so no tag is current and
            // locked-item gates reject everything.
            if (_currentIndex >= _orderedTags.Count) return false;
            return _orderedTags[_currentIndex] == tag;
        }

        // ── Window drag ──
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Stamps every remaining item in order in one pass and fills each count bar as full.
        /// Afterwards done == total, which enables NEXT. Unlike SkipPanelBox, it does not scroll.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Iterates over a copy of the list.
            foreach (var tag in _orderedTags.ToList())
            {
                if (_stampedItems.Contains(tag)) continue;
                var border = GetBorder(tag);
                if (border == null) continue;

                _stampedItems.Add(tag);
                _currentIndex++;
                ShowCheckmarkOverlay(border);
                SetActivation(border, tag, true);

                switch (tag)
                {
                    case "Circuit Breakers":
                        BreakerFillBar.Width = Border_CircuitBreakers.ActualWidth;
                        BreakerCountText.Text = $"{TotalBreakers} / {TotalBreakers} OFF";
                        break;
                    case "All Lights":
                        LightsFillBar.Width = Border_AllLights.ActualWidth;
                        LightsOffCountText.Text = $"{TotalLights} / {TotalLights} OFF";
                        break;
                    case "Avionics BUS 1 and 2":
                        AvionicsBusFillBar.Width = Border_AvionicsBus12.ActualWidth;
                        AvionicsBusOffCountText.Text = $"{TotalAvionicsBuses} / {TotalAvionicsBuses} OFF";
                        break;
                    case "Master Switch ON":
                        MasterOnFillBar.Width = Border_MasterOn.ActualWidth;
                        MasterOnCountText.Text = $"{TotalMasterSwitches} / {TotalMasterSwitches} ON";
                        break;
                    case "Master Switch OFF":
                        MasterOffFillBar.Width = Border_MasterOff.ActualWidth;
                        MasterOffCountText.Text = $"{TotalMasterSwitches} / {TotalMasterSwitches} OFF";
                        break;
                }
            }
            UpdateProgress();
            ApplyLockVisuals();
        }

        // ── Item click: behaves exactly like a checklist controller command for that item ──
        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            // An unstamped item can be stamped only when it is the current item. A stamped item
            // only toggles between green and red and is never unstamped by a click.
            if (sender is not Border border) return;
            string tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;

            if (!_stampedItems.Contains(tag))
            {
                if (!IsCurrentItem(tag)) return; // locked — same gate as the controller stamp
                StampAndActivate(border, tag);
            }
            else
            {
                ToggleActivation(border, tag);
            }
        }

        // ── Checklist controller input: SET / UNSET / TOGGLE / RESET ──
        private void OnChecklistCommand(string command)
        {
            // Expected format is "CHECKLIST:<action>:<tag>". The prefix is case-sensitive, the
            // action is not, and the tag must match a Border Tag exactly. For example,
            // "CHECKLIST:set:All Lights" runs SET on "All Lights".
            if (string.IsNullOrEmpty(command) || !command.StartsWith("CHECKLIST:")) return;

            Dispatcher.Invoke(() =>
            {
                // Splitting with a limit of 3 keeps any colons inside the tag. RESET is the only
                // action that needs no tag.
                var parts = command.Split(':', 3);
                if (parts.Length < 2) return;

                string action = parts[1].ToUpperInvariant();
                if (action == "RESET") { ResetButton_Click(null, null); return; }
                if (parts.Length < 3) return;

                string tag = parts[2];
                Border border = GetBorder(tag);
                if (border == null) return;

                switch (action)
                {
                    case "SET":
                        // SET on a stamped item only turns it green again; on a locked, unstamped
                        // item it is ignored.
                        if (_stampedItems.Contains(tag)) SetActivation(border, tag, true);
                        else if (IsCurrentItem(tag)) StampAndActivate(border, tag);
                        break;
                    case "UNSET":
                        // UNSET works on any item and changes only styling; it never unstamps or
                        // moves _currentIndex.
                        SetActivation(border, tag, false);
                        break;
                    case "TOGGLE":
                        if (_stampedItems.Contains(tag)) ToggleActivation(border, tag);
                        else if (IsCurrentItem(tag)) StampAndActivate(border, tag);
                        break;
                }
            });
        }

        // ── Stamp an unchecked item and move forward ──
        private void StampAndActivate(Border border, string key)
        {
            // Callers must pass the current, unstamped item. Otherwise _currentIndex drifts away
            // from the number of stamped items, and the lock styling and IsCurrentItem go out of
            // step.
            _stampedItems.Add(key);
            _currentIndex++;

            ShowCheckmarkOverlay(border);
            SetActivation(border, key, true);
            UpdateProgress();
            ApplyLockVisuals();

            // Scroll next item into view
            var nextTag = _currentIndex < _orderedTags.Count ? _orderedTags[_currentIndex] : null;
            var nextBorder = nextTag != null ? GetBorder(nextTag) : border;
            nextBorder?.BringIntoView();
        }

        // ── Toggle a stamped item between normal and active styling ──
        private void ToggleActivation(Border border, string key) =>
            SetActivation(border, key, !_activeItems.Contains(key));

        // ── Set an item's activation state and update its dot/background styling ──
        private void SetActivation(Border border, string key, bool on)
        {
            // The dot is the first Ellipse found by FindInVisualTree inside the item. New brushes
            // are created on every call.
            if (on) _activeItems.Add(key); else _activeItems.Remove(key);

            var dot = FindInVisualTree<Ellipse>(border);
            if (dot != null) dot.Fill = new SolidColorBrush(on ? DotGreen : DotRed);

            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }

        // ── Reveal check circle + mark and hide blink text when a checklist item is stamped ──
        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            // Blink text is hidden immediately; the next ApplyLockVisuals pass moves the blink to
            // the newly current item.
            foreach (var chk in FindTaggedElements(checklistItem, "ChkCircle")) chk.Visibility = Visibility.Visible;
            foreach (var chk in FindTaggedElements(checklistItem, "ChkMark")) chk.Visibility = Visibility.Visible;
            foreach (var blink in FindTaggedElements(checklistItem, "BlinkText")) blink.Visibility = Visibility.Collapsed;
        }

        // ── Apply lock styling: dim locked items, blink next ──
        private void ApplyLockVisuals()
        {
            // Items at or before _currentIndex are fully opaque, and later items are dimmed. Only
            // the current item, if unstamped, blinks. For example, with 5 items and index 2, items
            // 0 to 2 are opaque, items 3 and 4 are at 0.35, and item 2 blinks.
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                string tag = _orderedTags[i];
                var border = GetBorder(tag);
                if (border == null) continue;

                border.Opacity = i <= _currentIndex ? OpacityActive : OpacityLocked;

                bool isNext = (i == _currentIndex) && !_stampedItems.Contains(tag);
                foreach (var blink in FindTaggedElements(border, "BlinkText"))
                    blink.Visibility = isNext ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ── Find a Border in ChecklistPanel by tag ──
        private Border GetBorder(string tag) =>
            ChecklistPanel.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == tag);

        // ── Update progress bar and NEXT button ──
        private void UpdateProgress()
        {
            int done = _stampedItems.Count;
            // Falls back to 1 to avoid dividing by zero. With an empty list, the text reads "0 /
            // 1" and NEXT stays disabled.
            int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
            double percent = (double)done / total;

            // The fill width is taken from the parent Border's current ActualWidth; if the parent
            // is not a Border, the width is left unchanged.
            var container = ProgressFill.Parent as Border;
            if (container != null) ProgressFill.Width = container.ActualWidth * percent;

            Color fillColor;
            // Example: 3 of 8 items (0.375) is blue, 4 of 8 (0.5) is amber, and 8 of 8 is green.
            if (percent >= 1.0) fillColor = Color.FromRgb(76, 175, 80);
            else if (percent >= 0.5) fillColor = Color.FromRgb(255, 183, 77);
            else fillColor = Color.FromRgb(100, 181, 246);

            ProgressColor.Color = fillColor;
            ProgressText.Text = $"{done} / {total}";

            // NEXT is enabled only when every item is stamped.
            SetNextButtonEnabled(done == total);
        }

        private void SetNextButtonEnabled(bool enabled)
        {
            NextBtn.IsEnabled = enabled;
            if (enabled)
            {
                // An angle of 0 gives a left-to-right gradient.
                NextBtn.Background = new LinearGradientBrush(Color.FromRgb(46, 125, 50), Color.FromRgb(27, 94, 32), 0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            else
            {
                NextBtn.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            }
        }

        /// <summary>
        /// Count events can be raised off the UI thread; Dispatcher.Invoke runs the update
        /// synchronously on it.
        /// </summary>
        private void OnBreakerOffCountChanged(int offCount) =>
            Dispatcher.Invoke(() => UpdateBreakerBar(offCount));

        // ── Update the circuit breaker progress bar ──
        private void UpdateBreakerBar(int offCount)
        {
            // The count is stored even while the item is locked, but it is not replayed when the
            // item unlocks, so the bar changes only on the next event.
            _breakersOff = Math.Clamp(offCount, 0, TotalBreakers);

            if (!IsCurrentItem("Circuit Breakers") && !_stampedItems.Contains("Circuit Breakers"))
                return;

            double ratio = (double)_breakersOff / TotalBreakers;
            var parentGrid = BreakerFillBar.Parent as Grid;
            // Prefers the fill bar's parent Grid width over the item's Border width. Example: 15
            // of 30 off with a 300-wide Grid gives a width of 150.
            BreakerFillBar.Width = (parentGrid?.ActualWidth ?? Border_CircuitBreakers.ActualWidth) * ratio;
            BreakerCountText.Text = $"{_breakersOff} / {TotalBreakers} OFF";

            bool allOff = (_breakersOff == TotalBreakers);
            // Styling follows the live count even after stamping: switching one breaker back on
            // turns a stamped item red but does not unstamp it.
            SetActivation(Border_CircuitBreakers, "Circuit Breakers", allOff);

            // Automatic stamping happens only while this is the current item, so reaching the full
            // count early on a locked item stamps nothing.
            if (allOff && IsCurrentItem("Circuit Breakers"))
                StampAndActivate(Border_CircuitBreakers, "Circuit Breakers");
        }

        private void OnLightsOffCountChanged(int offCount) =>
            Dispatcher.Invoke(() => UpdateLightsBar(offCount));

        // ── Update the all lights progress bar ──
        private void UpdateLightsBar(int offCount)
        {
            // Same flow as the breaker bar, over TotalLights; for example, 6 off gives a width
            // ratio of 0.75.
            _lightsOff = Math.Clamp(offCount, 0, TotalLights);

            if (!IsCurrentItem("All Lights") && !_stampedItems.Contains("All Lights"))
                return;

            double ratio = (double)_lightsOff / TotalLights;
            var parentGrid = LightsFillBar.Parent as Grid;
            LightsFillBar.Width = (parentGrid?.ActualWidth ?? Border_AllLights.ActualWidth) * ratio;
            LightsOffCountText.Text = $"{_lightsOff} / {TotalLights} OFF";

            bool allOff = (_lightsOff == TotalLights);
            SetActivation(Border_AllLights, "All Lights", allOff);

            if (allOff && IsCurrentItem("All Lights"))
                StampAndActivate(Border_AllLights, "All Lights");
        }

        private void OnAvionicsBusOffCountChanged(int offCount) =>
            Dispatcher.Invoke(() => UpdateAvionicsBusBar(offCount));

        // ── Update the avionics bus 1 and 2 progress bar ──
        private void UpdateAvionicsBusBar(int offCount)
        {
            _avionicsBusOff = Math.Clamp(offCount, 0, TotalAvionicsBuses);

            if (!IsCurrentItem("Avionics BUS 1 and 2") && !_stampedItems.Contains("Avionics BUS 1 and 2"))
                return;

            // With two buses, the bar is always at 0, half or full width.
            double ratio = (double)_avionicsBusOff / TotalAvionicsBuses;
            var parentGrid = AvionicsBusFillBar.Parent as Grid;
            AvionicsBusFillBar.Width = (parentGrid?.ActualWidth ?? Border_AvionicsBus12.ActualWidth) * ratio;
            AvionicsBusOffCountText.Text = $"{_avionicsBusOff} / {TotalAvionicsBuses} OFF";

            bool allOff = (_avionicsBusOff == TotalAvionicsBuses);
            SetActivation(Border_AvionicsBus12, "Avionics BUS 1 and 2", allOff);

            if (allOff && IsCurrentItem("Avionics BUS 1 and 2"))
                StampAndActivate(Border_AvionicsBus12, "Avionics BUS 1 and 2");
        }

        private void OnMasterSwitchOnCountChanged(int onCount) =>
            Dispatcher.Invoke(() => UpdateMasterSwitchBars(onCount));

        // ── Update both master switch progress bars (ON and OFF groups share one count) ──
        private void UpdateMasterSwitchBars(int onCount)
        {
            // Example: onCount 1 shows "1 / 2 ON" on the ON item and "1 / 2 OFF" on the OFF item.
            // A value of 3 is clamped to 2.
            _masterOnCount = Math.Clamp(onCount, 0, TotalMasterSwitches);
            int offCount = TotalMasterSwitches - _masterOnCount;

            double onParentWidth = (MasterOnFillBar.Parent as Grid)?.ActualWidth ?? Border_MasterOn.ActualWidth;
            double offParentWidth = (MasterOffFillBar.Parent as Grid)?.ActualWidth ?? Border_MasterOff.ActualWidth;

            if (IsCurrentItem("Master Switch ON") || _stampedItems.Contains("Master Switch ON"))
            {
                MasterOnFillBar.Width = onParentWidth * ((double)_masterOnCount / TotalMasterSwitches);
                MasterOnCountText.Text = $"{_masterOnCount} / {TotalMasterSwitches} ON";

                bool allOn = (_masterOnCount == TotalMasterSwitches);
                SetActivation(Border_MasterOn, "Master Switch ON", allOn);

                if (allOn && IsCurrentItem("Master Switch ON"))
                    StampAndActivate(Border_MasterOn, "Master Switch ON");
            }

            // Checked after the ON block, so if the ON block just stamped its item and OFF is next
            // in the list, OFF is updated in the same call from the same count.
            if (IsCurrentItem("Master Switch OFF") || _stampedItems.Contains("Master Switch OFF"))
            {
                MasterOffFillBar.Width = offParentWidth * ((double)offCount / TotalMasterSwitches);
                MasterOffCountText.Text = $"{offCount} / {TotalMasterSwitches} OFF";

                bool allOff = (offCount == TotalMasterSwitches);
                SetActivation(Border_MasterOff, "Master Switch OFF", allOff);

                if (allOff && IsCurrentItem("Master Switch OFF"))
                    StampAndActivate(Border_MasterOff, "Master Switch OFF");
            }
        }

        // ── Reset button ──
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears all progress and styling, but the stored count fields are kept. The final
            // ApplyLockVisuals puts the blink back on the first item.
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;

            foreach (var border in ChecklistPanel.Children.OfType<Border>())
            {
                var dot = FindInVisualTree<Ellipse>(border);
                // The dot is made visible again as well as red.
                if (dot != null) { dot.Visibility = Visibility.Visible; dot.Fill = new SolidColorBrush(DotRed); }

                foreach (var chk in FindTaggedElements(border, "ChkCircle")) chk.Visibility = Visibility.Collapsed;
                foreach (var chk in FindTaggedElements(border, "ChkMark")) chk.Visibility = Visibility.Collapsed;
                foreach (var blink in FindTaggedElements(border, "BlinkText")) blink.Visibility = Visibility.Collapsed;

                border.Background = new SolidColorBrush(BgDefault);
                border.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            BreakerFillBar.Width = 0;
            BreakerCountText.Text = $"0 / {TotalBreakers} OFF";
            LightsFillBar.Width = 0;
            LightsOffCountText.Text = $"0 / {TotalLights} OFF";
            AvionicsBusFillBar.Width = 0;
            AvionicsBusOffCountText.Text = $"0 / {TotalAvionicsBuses} OFF";
            MasterOnFillBar.Width = 0;
            MasterOnCountText.Text = $"0 / {TotalMasterSwitches} ON";
            MasterOffFillBar.Width = 0;
            MasterOffCountText.Text = $"0 / {TotalMasterSwitches} OFF";

            // The timer is reset only while that overlay is still loaded.
            if (_timeLapseOverlay != null && _timeLapseOverlay.IsLoaded)
                _timeLapseOverlay.ResetTimer();

            UpdateProgress();
            ApplyLockVisuals();
        }

        // ── Find elements by tag ──
        private static IEnumerable<UIElement> FindTaggedElements(DependencyObject parent, string tag)
        {
            // Depth-first, lazy search that yields every descendant with a matching Tag, including
            // matches nested inside an earlier match.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Tag?.ToString() == tag)
                    yield return fe;
                foreach (var found in FindTaggedElements(child, tag))
                    yield return found;
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Close below runs OnClosed, which removes every CommandBridge handler from this
            // window.
            if (_nextNavigated) return;
            _nextNavigated = true;
            NextBtn.IsEnabled = false;

            var engineOverlay = new C172BeforeStartingEngineOverlay();
            engineOverlay.Show();
            Close();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Reuses an open MainWindow if there is one; otherwise it creates a new one before
            // this window closes.
            var existing = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (existing != null)
            {
                existing.Show();
                existing.Activate();
            }
            else
            {
                existing = new MainWindow();
                existing.Show();
            }
            Close();
        }
    }
}
