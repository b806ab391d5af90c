/*
 * Runs an ordered WPF checklist over the tagged Border items in ChecklistPanel. An item can be
 * stamped only when it is the current one, and after that a click toggles it between green
 * (active) and red. The stamped set, active set and current index are copied into static fields,
 * so progress survives closing and reopening the window within the same process. Input arrives as
 * item clicks, the Skip, Back, Next and Reset buttons, and CommandBridge events that are
 * subscribed in the constructor and removed on close. Each change refreshes progress and lock
 * opacity. Next stops the time lapse, records flight time and end time, rebuilds the session
 * snapshot and opens the summary window.
 */
using RenneRia.ClassSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using RenneRia.Properties;
using Color = System.Windows.Media.Color;
using static RenneRia.VisualTreeSearch;

namespace RenneRia
{ 
    public partial class C172AfterLandingSecuringOverlay : Window
    {
      


        // ─────────────────────────────────────────────────────────────
        // Colour constants
        // ─────────────────────────────────────────────────────────────
        private static readonly System.Windows.Media.Color DotRed = System.Windows.Media.Color.FromArgb(0x8D, 0xDC, 0x32, 0x32);
        /// <summary>
        /// The dot, border and background colours come in pairs. SetActivation picks the green dot
        /// with the checked border and background when an item is active, and the red dot with the
        /// default border and background when it is not.
        /// </summary>
        private static readonly System.Windows.Media.Color DotGreen = System.Windows.Media.Color.FromArgb(0xBB, 0x4C, 0xAF, 0x50);
        private static readonly System.Windows.Media.Color BorderDefault = System.Windows.Media.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BorderChecked = System.Windows.Media.Color.FromArgb(0x40, 0x4C, 0xAF, 0x50);
        private static readonly System.Windows.Media.Color BgDefault = System.Windows.Media.Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BgChecked = System.Windows.Media.Color.FromArgb(0x12, 0x4C, 0xAF, 0x50);

        /// <summary>
        /// Items at or before the current index are drawn fully opaque. Later items are dimmed to
        /// show they cannot be stamped yet.
        /// </summary>
        private const double OpacityActive = 1.0;
        private const double OpacityLocked = 0.35;

        // ─────────────────────────────────────────────────────────────
        // State
        // ─────────────────────────────────────────────────────────────
        private readonly TimeLapseOverlay _timeLapse;
        private readonly Window _callerWindow;
        /// <summary>
        /// Holds the non-empty Tag strings of the panel's Border children, in panel order. It stays
        /// empty until Window_Loaded fills it.
        /// </summary>
        private List<string> _orderedTags = new();
        /// <summary>
        /// This is the index in _orderedTags of the item that may be stamped next. Every stamp adds
        /// one and every Back-command unstamp subtracts one. When it equals the tag count, no item
        /// is current.
        /// </summary>
        private int _currentIndex = 0;

        /// <summary>
        /// A stamped item keeps its checkmark. Being active is separate: it is only the green or
        /// red state, which a later click on a stamped item flips without unstamping it.
        /// </summary>
        private readonly HashSet<string> _stampedItems = new();
        private readonly HashSet<string> _activeItems = new();


        // ─────────────────────────────────────────────────────────────
        // Persisted progress — survives across open/close
        // ─────────────────────────────────────────────────────────────
        private static readonly HashSet<string> _savedStampedItems = new();
        /// <summary>
        /// These statics are shared by every instance and live for the whole process. They are not
        /// written to application settings.
        /// </summary>
        private static readonly HashSet<string> _savedActiveItems = new();
        private static int _savedCurrentIndex = 0;

        /// <summary>
        /// Both arguments are optional. When no time lapse is passed, NextButton_Click records zero
        /// flight time.
        /// </summary>
        public C172AfterLandingSecuringOverlay(Window callerWindow = null, TimeLapseOverlay timeLapse = null)
        {
            // Components must exist before PositionOverlay reads Width and Height.
            InitializeComponent();
            PositionOverlay();

            _callerWindow = callerWindow;
            _timeLapse = timeLapse;

            // CommandBridge events are static, so these handlers must be removed in OnClosed.
            // Otherwise a closed window would stay reachable and keep reacting to commands.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;

        }

        /// <summary>
        /// Handles the external "Skip" command by stamping only the next unstamped item, unlike
        /// SkipButton_Click, which stamps them all. Dispatcher.Invoke runs the work on this
        /// window's UI thread because it touches elements.
        /// </summary>
        private void SkipPanelBox(string command)
        {
            if (command == "Skip")
            {
                Dispatcher.Invoke(() =>
                {
                    // If everything is already stamped, just advance to next screen
                    if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                    {
                        // Once every item is stamped, another Skip command acts like Next. The
                        // Count > 0 guard stops an empty list from counting as complete.
                        NextButton_Click(null, null);
                        return;
                    }

                    // Find the next unstamped item
                    string nextTag = _orderedTags.FirstOrDefault(t => !_stampedItems.Contains(t));
                    // Example: with tags A, B, C where only A is stamped, nextTag is B and
                    // _currentIndex goes from 1 to 2, which makes C current.
                    if (nextTag == null) return;

                    var border = GetBorder(nextTag);
                    if (border == null) return;

                    _stampedItems.Add(nextTag);
                    _currentIndex++;
                    ShowCheckmarkOverlay(border);
                    SetActivation(border, nextTag, true);
                    UpdateProgress();
                    ApplyLockVisuals();
                    PersistProgress();
                });
            }
        }

        /// <summary>
        /// Handles the external "Back" command by undoing the last stamped item in panel order. If
        /// nothing is stamped yet, it leaves the screen the way the Back button does.
        /// </summary>
        private void BackPanelBox(string command)
        {
            if (command == "Back")
            {
                Dispatcher.Invoke(() =>
                {
                    // If nothing is stamped, go back to previous screen
                    if (_stampedItems.Count == 0)
                    {
                        BackButton_Click(null, null);
                        return;
                    }

                    // Find the last stamped item
                    string lastStamped = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
                    if (lastStamped == null) return;

                    var border = GetBorder(lastStamped);
                    if (border == null) return;

                    // Unstamp it
                    _stampedItems.Remove(lastStamped);
                    // Decrementing keeps the index equal to the stamp count, so the unstamped item
                    // becomes current again. Example: A and B stamped at index 2; Back unstamps B,
                    // the index drops to 1, and ApplyLockVisuals dims C.
                    _currentIndex--;

                    // Remove checkmark overlay
                    foreach (var child in FindTaggedElements(border, "ChkCircle"))
                        child.Visibility = Visibility.Collapsed;
                    foreach (var child in FindTaggedElements(border, "ChkMark"))
                        child.Visibility = Visibility.Collapsed;

                    // Clear activation state so it resets cleanly
                    SetActivation(border, lastStamped, false);

                    UpdateProgress();
                    ApplyLockVisuals();
                    PersistProgress();
                });
            }
        }

        /// <summary>
        /// Removes the static event subscriptions made in the constructor.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        // ─────────────────────────────────────────────────────────────
        // Boot
        // ─────────────────────────────────────────────────────────────
        private void PositionOverlay()
        {
            // Uses the first non-primary screen, falling back to the primary screen when only one
            // exists.
            System.Windows.Forms.Screen daldatroScreen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { daldatroScreen = s; break; }
            // WorkingArea is in device pixels, so dividing by the DPI scale converts it to WPF
            // units. The window is then placed 20 units in from the bottom-right corner. Example:
            // a right edge of 3840 at scale 1.5 becomes 2560.
            var workArea = daldatroScreen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = workArea.Right / dpi.DpiScaleX - this.Width - 20;
            Top = workArea.Bottom / dpi.DpiScaleY - this.Height - 20;
        }

        /// <summary>
        /// Restoring runs here rather than in the constructor because the item templates' Ellipse
        /// and tagged children must already be in the visual tree for lookups to find them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _orderedTags = ChecklistPanel.Children
                .OfType<Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            // ── Restore persisted state ──────────────────────────────
            _currentIndex = _savedCurrentIndex;
            // The instance sets start empty on a new window, so they are filled from the static
            // copies.
            foreach (var item in _savedStampedItems) _stampedItems.Add(item);
            foreach (var item in _savedActiveItems) _activeItems.Add(item);

            // Restore visuals for already-stamped items
            foreach (var key in _stampedItems)
            {
                // A saved tag with no matching Border is skipped.
                var border = GetBorder(key);
                if (border == null) continue;
                ShowCheckmarkOverlay(border);
                SetActivation(border, key, _activeItems.Contains(key));
            }

            // UpdateProgress also enables or disables Next, so a fully restored checklist opens
            // with Next ready.
            UpdateProgress();
            ApplyLockVisuals();

            // ── SKIP button visibility ───────────────────────────────
            SkipBtn.Visibility = RenneRia.Properties.Settings.Default.PanelSkipEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;

            //back chedckbox safety
            if (Properties.Settings.Default.FlightChecklistIsOpen == 1)
            {
                // When this setting equals 1, the button labels are replaced. BackButton_Click
                // also only closes the window in that case.
                BackBtn.Content = "◀   BACK";
                NextBtn.Content = "NEXT   ▶";
            }

            // Fade in
            var fadeIn = (Storyboard)FindResource("FadeIn");
            // FindResource throws if no resource named "FadeIn" is reachable from this window.
            fadeIn.Begin(this);
        }

        // ─────────────────────────────────────────────────────────────
        // Persist current built state into static fields
        // ─────────────────────────────────────────────────────────────
        private void PersistProgress()
        {
            // The static sets are readonly, so their contents are replaced rather than the fields
            // being reassigned.
            _savedCurrentIndex = _currentIndex;
            _savedStampedItems.Clear();
            foreach (var item in _stampedItems) _savedStampedItems.Add(item);
            _savedActiveItems.Clear();
            foreach (var item in _activeItems) _savedActiveItems.Add(item);
        }

        // ─────────────────────────────────────────────────────────────
        // Helpers
        // ─────────────────────────────────────────────────────────────
        private bool IsCurrentItem(string tag)
        {
            // Past the end there is no current item, so clicks on unstamped items are ignored.
            if (_currentIndex >= _orderedTags.Count) return false;
            return _orderedTags[_currentIndex] == tag;
        }

        // ─────────────────────────────────────────────────────────────
        // Drag
        // ─────────────────────────────────────────────────────────────
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        // ─────────────────────────────────────────────────────────────
        // Close button — just closes, does NOT reset
        // ─────────────────────────────────────────────────────────────
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        // ─────────────────────────────────────────────────────────────
        // SKIP — stamp all unstamped items in order as done
        // ─────────────────────────────────────────────────────────────
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Stamp every item not yet stamped
            foreach (var tag in _orderedTags.ToList())
            {
                // Already-stamped items are left alone, including any red state the user toggled.
                // The loop works over a copied list of tags.
                if (_stampedItems.Contains(tag)) continue;
                var border = GetBorder(tag);
                if (border == null) continue;

                // Each newly stamped item adds one to the index. After the loop the index has
                // moved past every item that was stamped.
                _stampedItems.Add(tag);
                _currentIndex++;
                ShowCheckmarkOverlay(border);
                SetActivation(border, tag, true);
            }

            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        // ─────────────────────────────────────────────────────────────
        // Stamp checkmark — one click, only the current item
        // ─────────────────────────────────────────────────────────────
        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a Border with a non-empty Tag counts as a checklist item.
            if (sender is not Border border) return;
            string key = border.Tag?.ToString();
            if (string.IsNullOrEmpty(key)) return;

            // A first click on an unstamped item that is not current does nothing. This keeps
            // stamping in panel order.
            if (!_stampedItems.Contains(key))
            {
                // First click — stamp, only if it's the current item
                if (!IsCurrentItem(key)) return;
                StampAndActivate(border, key);
            }
            else
            {
                // Re-click — toggle green ↔ red
                ToggleActivation(border, key);
            }
        }

        /// <summary>
        /// Runs the same sequence as both skip paths: record, advance, draw, refresh and persist.
        /// </summary>
        private void StampAndActivate(Border border, string key)
        {
            _stampedItems.Add(key);
            _currentIndex++;
            ShowCheckmarkOverlay(border);
            SetActivation(border, key, true);
            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        /// <summary>
        /// Only _activeItems and the visuals change here. The static copy picks up the toggle at
        /// the next PersistProgress call.
        /// </summary>
        private void ToggleActivation(Border border, string key)
        {
            bool currentlyOn = _activeItems.Contains(key);
            SetActivation(border, key, !currentlyOn);
        }

        /// <summary>
        /// Keeps _activeItems and the item's colours in step from a single flag. A new brush is
        /// created on every call.
        /// </summary>
        private void SetActivation(Border border, string key, bool on)
        {
            if (on) _activeItems.Add(key); else _activeItems.Remove(key);

            // Update the dot
            var dot = FindInVisualTree<Ellipse>(border);
            // Only the first Ellipse found beneath the item is recoloured, and only if one exists.
            if (dot != null)
                dot.Fill = new SolidColorBrush(on ? DotGreen : DotRed);

            // Update border glow
            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }

        // ─────────────────────────────────────────────────────────────
        // Checkmark overlay
        // ─────────────────────────────────────────────────────────────
        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            // Shows every element tagged ChkCircle or ChkMark anywhere beneath the item, and hides
            // any tagged BlinkText.
            foreach (var child in FindTaggedElements(checklistItem, "ChkCircle"))
                child.Visibility = Visibility.Visible;

            foreach (var child in FindTaggedElements(checklistItem, "ChkMark"))
                child.Visibility = Visibility.Visible;

            foreach (var child in FindTaggedElements(checklistItem, "BlinkText"))
                child.Visibility = Visibility.Collapsed;
        }

        // ─────────────────────────────────────────────────────────────
        // Lock visuals
        // ─────────────────────────────────────────────────────────────
        private void ApplyLockVisuals()
        {
            // Example: with five items and _currentIndex 2, items 0 to 2 get full opacity and
            // items 3 and 4 are dimmed.
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                string tag = _orderedTags[i];
                if (GetBorder(tag) is not Border border) continue;
                border.Opacity = (i <= _currentIndex) ? OpacityActive : OpacityLocked;
            }
        }

        /// <summary>
        /// Does a linear search of the panel and returns the first Border whose Tag text matches,
        /// or null if none does.
        /// </summary>
        private Border GetBorder(string tag) =>
            ChecklistPanel.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == tag);

        // ─────────────────────────────────────────────────────────────
        // Progress
        // ─────────────────────────────────────────────────────────────
        private void UpdateProgress()
        {
            // The total has a floor of 1 to avoid dividing by zero. An empty checklist therefore
            // shows "0 / 1" and keeps Next disabled.
            int done = _stampedItems.Count;
            int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
            double pct = (double)done / total;

            // The fill width is set only when its parent is a Border. It uses that track's
            // ActualWidth, which is zero before layout.
            if (ProgressFill.Parent is Border track)
                ProgressFill.Width = track.ActualWidth * pct;

            // The colour is picked by threshold: one colour at full completion, another at half or
            // more, and a third below half. Example: 3 of 6 gives 0.5, which takes the middle
            // colour.
            ProgressColor.Color = pct >= 1.0 ? Color.FromRgb(0x4C, 0xAF, 0x50)
                                : pct >= 0.5 ? Color.FromRgb(0xFF, 0xB7, 0x4D)
                                : Color.FromRgb(0x64, 0xB5, 0xF6);

            ProgressText.Text = $"{done} / {total}";

            // Next is enabled only when every item is stamped.
            SetNextButtonEnabled(done == total);
        }

        /// <summary>
        /// Besides IsEnabled, this swaps the brushes: a gradient background with solid white text
        /// when enabled, and faint translucent brushes when disabled.
        /// </summary>
        private void SetNextButtonEnabled(bool enabled)
        {
            NextBtn.IsEnabled = enabled;
            if (enabled)
            {
                NextBtn.Background = new LinearGradientBrush(Color.FromRgb(0x2E, 0x7D, 0x32), Color.FromRgb(0x1B, 0x5E, 0x20), 0D);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
            else
            {
                NextBtn.Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
            }
        }

        // ─────────────────────────────────────────────────────────────
        // RESET — clears state AND persisted statics
        // ─────────────────────────────────────────────────────────────
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset clears the static copies as well as the instance state, whereas closing the
            // window keeps them.
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;

            _savedStampedItems.Clear();
            _savedActiveItems.Clear();
            _savedCurrentIndex = 0;

            // Each tagged item gets its dot made visible and red, its checkmark elements hidden,
            // and its default border colours back.
            foreach (var border in ChecklistPanel.Children.OfType<Border>())
            {
                string tag = border.Tag?.ToString();
                if (string.IsNullOrEmpty(tag)) continue;

                var dot = FindInVisualTree<Ellipse>(border);
                if (dot != null)
                {
                    dot.Visibility = Visibility.Visible;
                    dot.Fill = new SolidColorBrush(DotRed);
                }

                foreach (var child in FindTaggedElements(border, "ChkCircle"))
                    child.Visibility = Visibility.Collapsed;
                foreach (var child in FindTaggedElements(border, "ChkMark"))
                    child.Visibility = Visibility.Collapsed;

                border.Background = new SolidColorBrush(BgDefault);
                border.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            // PersistProgress is not needed here because the statics were already cleared above.
            UpdateProgress();
            ApplyLockVisuals();
        }

        // ─────────────────────────────────────────────────────────────
        // Visual tree helpers
        // ─────────────────────────────────────────────────────────────
        private static System.Collections.Generic.IEnumerable<UIElement>
            FindTaggedElements(DependencyObject parent, string tag)
        {
            // Walks the visual tree depth-first and lazily. A match's own children are also
            // searched, so nested matches are returned as well.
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

        // ─────────────────────────────────────────────────────────────
        // BACK
        // ─────────────────────────────────────────────────────────────
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // With the setting at 1, Back only closes the window. Otherwise it opens a new
            // C172NormalLandingOverlay first and then closes.
            if (RenneRia.Properties.Settings.Default.FlightChecklistIsOpen == 1)
            {
                Close();
            }
            else
            {
                var overlay = new C172NormalLandingOverlay(null);
                overlay.Show();
                Close();
            }
        }


        // ─────────────────────────────────────────────────────────────
        // NEXT — enabled only when all items are checked
        // ─────────────────────────────────────────────────────────────
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            
            // The timer is stopped only if a time lapse exists and is not already paused.
            if (_timeLapse != null && !_timeLapse.IsPaused)
                _timeLapse.StopTimer();

            // Hours come from TotalHours so that durations over a day keep counting instead of
            // wrapping. Example: 26 h 5 min 9 s becomes "26:05:09".
            string finalTime = _timeLapse != null
           ? $"{(int)_timeLapse.Elapsed.TotalHours:D2}:{_timeLapse.Elapsed.Minutes:D2}:{_timeLapse.Elapsed.Seconds:D2}"
           : "00:00:00";

            RenneRia.Properties.Settings.Default.SavedFlightTime = finalTime;
            // The end time is stored as local time text. ActiveTimeLapse is cleared, and Save
            // persists all settings before the snapshot is rebuilt.
            RenneRia.Properties.Settings.Default.FlightEndedAt =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            RenneRia.Properties.Settings.Default.ActiveTimeLapse = "";
            RenneRia.Properties.Settings.Default.Save();
            // The summary shows the session snapshot, so it is rebuilt from the values just stored.
            SessionData.MigrateFromLegacy();

            // Close the time lapse overlay
            try { _timeLapse?.Close(); } catch { }

            // The summary window is shown before this one closes.
            var next = new CalibrationChecklistSummaryWindow();
            next.Show();
            Close();
        }

    }
}
