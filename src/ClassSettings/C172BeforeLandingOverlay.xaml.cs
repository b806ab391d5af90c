/*
 * Runs a before-landing checklist window in which the tagged Border items of ChecklistPanel must
 * be stamped in panel order. Stamping an item moves _currentIndex forward, which unlocks the next
 * item. A stamped item can then be toggled between a green and a red look without changing
 * progress. Stamping, unstamping, skipping and resetting copy progress into static sets, and
 * Window_Loaded replays them, so reopening the window shows the same state. Skip and Back commands
 * from CommandBridge stamp or unstamp one item at a time, or move to the next or previous overlay
 * when nothing is left to do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings
{
    public partial class C172BeforeLandingOverlay : Window
    {
        // ── State ────────────────────────────────────────────────────────────
        private List<string> _orderedTags = new();
        /// <summary>
        /// Position in _orderedTags of the next item that may be stamped. Every stamp adds one and
        /// every unstamp takes one away, so in the normal flow it equals the number of stamped
        /// items.
        /// </summary>
        private int _currentIndex = 0;  // highest unlocked index
        private readonly HashSet<string> _stampedItems = new();
        /// <summary>
        /// Tags drawn in the green "on" state. A stamped item can be toggled off, so this set can
        /// be smaller than _stampedItems.
        /// </summary>
        private readonly HashSet<string> _activeItems = new();

        // Persists across overlay open/close — not per-instance
        private static readonly HashSet<string> _savedStampedItems = new();
        /// <summary>
        /// These static fields are shared by every instance in the process, which is what lets a
        /// newly created window pick up earlier progress.
        /// </summary>
        private static readonly HashSet<string> _savedActiveItems = new();
        private static int _savedCurrentIndex = 0;

        private const double OpacityActive = 1.0;
        private const double OpacityLocked = 0.35;

        private readonly Window? _callerWindow;

        public C172BeforeLandingOverlay(Window? callerWindow = null)
        {
            InitializeComponent();
            // Must come after InitializeComponent, because the position is worked out from the
            // Width and Height set there.
            PositionOverlay();
            _callerWindow = callerWindow;

            // These are static events, so the handlers have to be removed in OnClosed, or a closed
            // window would go on reacting to commands.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        private void SkipPanelBox(string command)
        {
            if (command == "Skip")
            {
                // Runs the body on this window's UI thread whatever thread raised the command,
                // since it touches WPF elements.
                this.Dispatcher.Invoke(() =>
                {
                    // The Count > 0 check stops an empty checklist from counting as complete,
                    // because 0 == 0 would otherwise skip straight ahead.
                    if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                    {
                        // All items done — skip directly to next overlay
                        NextButton_Click(null!, null!);
                    }
                    else
                    {
                        // Stamp the next unchecked item
                        var nextTag = _orderedTags.FirstOrDefault(t => !_stampedItems.Contains(t));
                        // Picks the first unstamped tag in panel order, which may not be the one
                        // at _currentIndex, and does not apply the IsCurrentItem check used for
                        // mouse clicks.
                        if (nextTag is null) return;

                        var border = GetBorder(nextTag);
                        if (border is null) return;

                        // Same steps as StampAndActivate: record the stamp and advance the index
                        // first, so that ApplyLockVisuals unlocks the following item, then
                        // persist.
                        _stampedItems.Add(nextTag);
                        _currentIndex++;
                        ShowCheckmarkOverlay(border);
                        SetActivation(border, nextTag, on: true);
                        UpdateProgress();
                        ApplyLockVisuals();
                        PersistProgress();
                    }
                });
            }
        }

        private void BackPanelBox(string command)
        {
            if (command == "Back")
            {
                this.Dispatcher.Invoke(() =>
                {
                    // With nothing stamped there is nothing to undo, so the command moves to the
                    // previous overlay instead.
                    if (_stampedItems.Count == 0)
                    {
                        // Nothing to un-check — go back to previous overlay
                        BackButton_Click(null!, null!);
                    }
                    else
                    {
                        // Find the last checked item in order and uncheck it
                        var lastTag = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
                        if (lastTag is null) return;

                        var border = GetBorder(lastTag);
                        if (border is null) return;

                        _stampedItems.Remove(lastTag);
                        // Decrementing re-locks the item that followed. For example, with 3 items
                        // stamped and the index at 3, one Back leaves the index at 2, so the third
                        // item becomes current again and the fourth is dimmed.
                        _currentIndex--;

                        // Hide the tick overlay
                        foreach (var el in FindTaggedElements(border, "ChkCircle"))
                            el.Visibility = Visibility.Collapsed;
                        foreach (var el in FindTaggedElements(border, "ChkMark"))
                            el.Visibility = Visibility.Collapsed;

                        SetActivation(border, lastTag, on: false);
                        UpdateProgress();
                        ApplyLockVisuals();
                        PersistProgress();
                    }
                });
            }
        }

        /// <summary>
        /// Unsubscribes the bridge handlers before the base close logic runs. Progress itself stays
        /// in the static fields.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        private void PositionOverlay()
        {
            // Uses the first non-primary screen found, and falls back to the primary screen when
            // only one is attached.
            var secondary = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (!screen.Primary) { secondary = screen; break; }
            }
            var area = secondary.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in device pixels, so it is divided by the DPI scale reported for this
            // window to get WPF units. For example, Right 3840 at scale 1.5 gives 2560, and a
            // Width of 400 gives Left = 2560 - 400 - 20 = 2140.
            Left = area.Right / dpi.DpiScaleX - Width - 20;
            Top = area.Bottom / dpi.DpiScaleY - Height - 20;
        }

        // ════════════════════════════════════════════════════════════════════
        // INITIALISATION
        // ════════════════════════════════════════════════════════════════════

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Collect tags in panel order (child index = intended sequence)
            _orderedTags = ChecklistPanel.Children
                .OfType<Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            // The tags are collected first, so GetBorder and ApplyLockVisuals can resolve them
            // while the saved state is copied into the instance sets.
            _currentIndex = _savedCurrentIndex;
            foreach (var tag in _savedStampedItems) _stampedItems.Add(tag);
            foreach (var tag in _savedActiveItems) _activeItems.Add(tag);

            // Replay visuals for previously checked items
            foreach (var tag in _stampedItems)
            {
                var border = GetBorder(tag);
                // A saved tag with no matching Border in the panel is skipped.
                if (border is null) continue;
                ShowCheckmarkOverlay(border);
                // Restores each item's on or off look, not just its tick, because a stamped item
                // may have been toggled off.
                SetActivation(border, tag, on: _activeItems.Contains(tag));
            }

            // Runs in Loaded, after layout, so the ActualWidth of the progress bar's parent is
            // known when the fill width is computed.
            UpdateProgress();
            ApplyLockVisuals();

            SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled
                ? Visibility.Visible : Visibility.Collapsed;

            // When this setting is 1, the buttons get arrow labels, and BackButton_Click just
            // closes the window.
            if (RenneRia.Properties.Settings.Default.FlightChecklistIsOpen == 1)
            {
                BackBtn.Content = "◀   BACK";
                NextBtn.Content = "NEXT   ▶";
            }

            // FindResource throws if no resource named FadeIn exists.
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
        }

        /// <summary>
        /// Clears the static sets before copying, so tags that have since been unstamped do not
        /// linger there.
        /// </summary>
        private void PersistProgress()
        {
            _savedCurrentIndex = _currentIndex;
            _savedStampedItems.Clear();
            foreach (var t in _stampedItems) _savedStampedItems.Add(t);
            _savedActiveItems.Clear();
            foreach (var t in _activeItems) _savedActiveItems.Add(t);
        }

        private bool IsCurrentItem(string tag)
        {
            // Once every item is stamped the index is past the end, for example 5 with 5 tags, and
            // no unstamped item counts as current.
            if (_currentIndex >= _orderedTags.Count) return false;
            return _orderedTags[_currentIndex] == tag;
        }

        /// <summary>
        /// Lets the borderless window be dragged by pressing the left button anywhere on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Iterates over a snapshot of the tags in panel order. A tag whose Border is missing
            // is skipped without advancing _currentIndex.
            foreach (var tag in _orderedTags.ToList())
            {
                if (_stampedItems.Contains(tag)) continue;
                var border = GetBorder(tag);
                if (border is null) continue;
                _stampedItems.Add(tag);
                _currentIndex++;
                ShowCheckmarkOverlay(border);
                SetActivation(border, tag, on: true);
            }
            // After a full skip the stamped count reaches the tag count, so UpdateProgress enables
            // NEXT.
            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            var tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;

            if (!_stampedItems.Contains(tag))
            {
                // Clicks on unstamped items other than the current one are ignored.
                // ApplyLockVisuals only dims those items; it does not disable them.
                if (!IsCurrentItem(tag)) return;
                StampAndActivate(border, tag);
            }
            else
            {
                // A stamped item only switches between the green and red look. Its stamp and
                // _currentIndex stay as they are.
                ToggleActivation(border, tag);
            }
        }

        private void StampAndActivate(Border border, string key)
        {
            _stampedItems.Add(key);
            // The order matters: the index must advance before ApplyLockVisuals runs so the next
            // item is drawn unlocked, and PersistProgress comes last so it saves the finished
            // state.
            _currentIndex++;
            ShowCheckmarkOverlay(border);
            SetActivation(border, key, on: true);
            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        private void ToggleActivation(Border border, string key)
            => SetActivation(border, key, !_activeItems.Contains(key));

        private void SetActivation(Border border, string key, bool on)
        {
            if (on) _activeItems.Add(key); else _activeItems.Remove(key);
            // The dot is the Ellipse returned by FindInVisualTree for this item. If none is found,
            // only the background and border change.
            var dot = FindInVisualTree<Ellipse>(border);
            if (dot is not null)
                dot.Fill = new SolidColorBrush(on ? DotGreen : DotRed);
            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }

        /// <summary>
        /// Colors are given as alpha, red, green, blue, so these are translucent tints over the
        /// window background.
        /// </summary>
        private static readonly Color DotRed = Color.FromArgb(141, 220, 50, 50);
        private static readonly Color DotGreen = Color.FromArgb(187, 76, 175, 80);
        private static readonly Color BorderDefault = Color.FromArgb(20, 255, 255, 255);
        private static readonly Color BorderChecked = Color.FromArgb(64, 76, 175, 80);
        private static readonly Color BgDefault = Color.FromArgb(10, 255, 255, 255);
        private static readonly Color BgChecked = Color.FromArgb(18, 76, 175, 80);

        /// <summary>
        /// Searches the item's visual tree for elements tagged ChkCircle and ChkMark and shows
        /// them, and hides any element tagged BlinkText.
        /// </summary>
        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            foreach (var el in FindTaggedElements(checklistItem, "ChkCircle"))
                el.Visibility = Visibility.Visible;
            foreach (var el in FindTaggedElements(checklistItem, "ChkMark"))
                el.Visibility = Visibility.Visible;
            foreach (var el in FindTaggedElements(checklistItem, "BlinkText"))
                el.Visibility = Visibility.Collapsed;
        }

        // ════════════════════════════════════════════════════════════════════
        // SEQUENCE LOCK
        // ════════════════════════════════════════════════════════════════════

        private void ApplyLockVisuals()
        {
            // Only changes opacity. Whether an item is clickable is decided in CheckItem_Click.
            // For example, with the index at 2, items 0 to 2 are drawn at 1.0 and the rest at
            // 0.35.
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                var tag = _orderedTags[i];
                var border = GetBorder(tag);
                if (border is null) continue;

                // Items at or before currentIndex are clickable; rest are dimmed
                bool unlocked = i <= _currentIndex;
                border.Opacity = unlocked ? OpacityActive : OpacityLocked;
            }
        }

        /// <summary>
        /// Linear search by tag string that returns the first matching Border in the panel, or null
        /// when there is none.
        /// </summary>
        private Border? GetBorder(string tag)
            => ChecklistPanel.Children.OfType<Border>()
               .FirstOrDefault(b => b.Tag?.ToString() == tag);

        private void UpdateProgress()
        {
            int total = _stampedItems.Count;
            // Falls back to 1 so an empty checklist divides safely and shows 0 / 1 with NEXT
            // disabled.
            int max = _orderedTags.Count > 0 ? _orderedTags.Count : 1; // actual total from panel
            double fraction = (double)total / max;

            var parent = ProgressFill.Parent as Border;
            // ProgressFill is sized against its parent Border. The width stays 0 if layout has not
            // run yet.
            if (parent is not null)
                ProgressFill.Width = parent.ActualWidth * fraction;

            // For example, 3 of 8 is 0.375 and shows blue, 4 of 8 is 0.5 and shows orange, and
            // only 8 of 8 shows green.
            Color highlight = fraction < 0.5
                ? Color.FromRgb(0x64, 0xB5, 0xF6)
                : fraction < 1.0
                    ? Color.FromRgb(0xFF, 0xB7, 0x4D)
                    : Color.FromRgb(0x4C, 0xAF, 0x50);

            ProgressColor.Color = highlight;
            ProgressText.Text = $"{total} / {max}";

            // Enable NEXT only when every item is checked
            var allDone = total == max;
            SetNextButtonEnabled(allDone);
        }

        private void SetNextButtonEnabled(bool enabled)
        {
            // The colors are set directly here because disabling alone would keep whatever brushes
            // the last call left on the button.
            NextBtn.IsEnabled = enabled;

            if (enabled)
            {
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(0x2E, 0x7D, 0x32),
                    Color.FromRgb(0x1B, 0x5E, 0x20), 0);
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

        /// <summary>
        /// Clears both the instance state and the static state, so reopening the window after a
        /// reset starts from the first item.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;
            _savedStampedItems.Clear();
            _savedActiveItems.Clear();
            _savedCurrentIndex = 0;

            foreach (var border in ChecklistPanel.Children.OfType<Border>())
            {
                var dot = FindInVisualTree<Ellipse>(border);
                if (dot is not null)
                {
                    // Makes the dot visible again and sets it red, and hides each item's tick.
                    dot.Visibility = Visibility.Visible;
                    dot.Fill = new SolidColorBrush(DotRed);
                }
                foreach (var el in FindTaggedElements(border, "ChkCircle"))
                    el.Visibility = Visibility.Collapsed;
                foreach (var el in FindTaggedElements(border, "ChkMark"))
                    el.Visibility = Visibility.Collapsed;
                border.Background = new SolidColorBrush(BgDefault);
                border.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            UpdateProgress();
            ApplyLockVisuals();
        }

        /// <summary>
        /// Walks the visual tree depth first, yielding a matching element before its descendants,
        /// and keeps searching inside matches. The parent itself is never tested.
        /// </summary>
        private static IEnumerable<UIElement> FindTaggedElements(DependencyObject parent, string tag)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Tag?.ToString() == tag)
                    yield return fe;
                foreach (var found in FindTaggedElements(child, tag))
                    yield return found;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (RenneRia.Properties.Settings.Default.FlightChecklistIsOpen == 1)
            {
                Close();
            }
            else
            {
                // Opens the cruising-flight calibration overlay with 0 and then closes this
                // window. Closing runs OnClosed, which drops the command subscriptions.
                var overlay = new CruisingFlightCalibrationOverlay(0);
                overlay.Show();
                Close();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Hands control to the normal-landing overlay. This checklist's progress stays in the
            // static fields for the next time it opens.
            C172NormalLandingOverlay l = new C172NormalLandingOverlay(null);
            l.Show();
            Close();
        }
    }
}
