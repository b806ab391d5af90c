/*
 * Runs an ordered checklist in a WPF overlay window. Each tagged Border in ChecklistPanel is one
 * item, and the order of the children is the order of the checklist. Only the item at
 * _currentIndex can be stamped by a click, and a stamped item can then be toggled between active
 * (green) and inactive (red). Stamping and unstamping copy the progress into static _saved fields,
 * so a later instance restores it in Window_Loaded. Skip and Back commands arrive through
 * CommandBridge events, which are subscribed in the constructor and removed in OnClosed; Next and
 * Back replace this window with the adjacent checklist overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Input;
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings
{
    public partial class C172NormalLandingOverlay : Window
    {
        /// <summary>
        /// Colour arguments are alpha, red, green, blue; the dot is red while an item is inactive
        /// and green while it is active.
        /// </summary>
        private static readonly Color DotRed = Color.FromArgb(141, 220, 50, 50);
        private static readonly Color DotGreen = Color.FromArgb(187, 76, 175, 80);
        /// <summary>
        /// Items at or before the current index are drawn at full opacity, and later items are
        /// dimmed to show they are locked.
        /// </summary>
        private const double OpacityActive = 1.00;
        private const double OpacityLocked = 0.35;
        private static readonly Color BorderDefault = Color.FromArgb(20, 255, 255, 255);
        private static readonly Color BorderChecked = Color.FromArgb(64, 76, 175, 80);
        private static readonly Color BgDefault = Color.FromArgb(10, 255, 255, 255);
        private static readonly Color BgChecked = Color.FromArgb(18, 76, 175, 80);

        private readonly Window _callerWindow;

        /// <summary>
        /// Filled in Window_Loaded and empty until then, so the methods that index into it do
        /// nothing useful before the window has loaded.
        /// </summary>
        private List<string> _orderedTags = new List<string>();
        /// <summary>
        /// Index in _orderedTags of the next item to stamp; it reaches _orderedTags.Count once
        /// every item is stamped.
        /// </summary>
        private int _currentIndex = 0;
        private readonly HashSet<string> _stampedItems = new HashSet<string>();
        /// <summary>
        /// Activation is tracked apart from stamping because a stamped item can be toggled off;
        /// unstamping an item also turns it off.
        /// </summary>
        private readonly HashSet<string> _activeItems = new HashSet<string>();
        /// <summary>
        /// These are static, so saved progress outlives the window and is shared by every instance
        /// in the process until ResetButton_Click clears it.
        /// </summary>
        private static readonly HashSet<string> _savedStampedItems = new HashSet<string>();
        private static readonly HashSet<string> _savedActiveItems = new HashSet<string>();
        private static int _savedCurrentIndex = 0;

        // Constructor
        public C172NormalLandingOverlay(Window callerWindow = null)
        {
            // PositionOverlay reads Width and Height, so it runs after InitializeComponent has
            // applied the markup.
            InitializeComponent();
            PositionOverlay();
            _callerWindow = callerWindow;
            // The events are static, so they hold a reference to this window until OnClosed
            // unsubscribes.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        // For Command Bridge
        private void SkipPanelBox(string command)
        {
            if (command == "Skip")
            {
                // Dispatcher.Invoke runs the body synchronously on the window's thread, which the
                // UI updates below need if the bridge raises the event from another thread.
                Dispatcher.Invoke(() =>
                {
                    // Check if all items are already stamped
                    if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                    {
                        // Just advance without skipping
                        NextButton_Click(null, null);
                        // The Count > 0 guard stops an empty checklist from counting as complete;
                        // in that case nextTag is null and nothing happens.
                        return;
                    }

                    // Skip stamps only the first unstamped item. For example, with tags A, B and C
                    // and only A stamped, B is stamped and _currentIndex moves from 1 to 2.
                    string nextTag = _orderedTags.FirstOrDefault(t => !_stampedItems.Contains(t));
                    if (nextTag == null) return;
                    var border = GetBorder(nextTag);
                    if (border == null) return;

                    // Items are stamped in order, so incrementing the index keeps it pointing at
                    // the next unstamped tag.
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

        // For Command Bridge
        private void BackPanelBox(string command)
        {
            if (command == "Back")
            {
                Dispatcher.Invoke(() =>
                {
                    // Check if everything is empty first to go to the previous panel
                    if (_stampedItems.Count == 0)
                    {
                        // With nothing stamped there is nothing to undo, so Back returns to the
                        // previous checklist.
                        BackButton_Click(null, null);
                        return;
                    }

                    // Because stamping is sequential, the last stamped tag is the one at
                    // _currentIndex - 1. For example, with A and B stamped and index 2, B is
                    // unstamped and the index becomes 1.
                    string lastStampedTag = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
                    if (lastStampedTag == null) return;
                    var border = GetBorder(lastStampedTag);
                    if (border == null) return;

                    _stampedItems.Remove(lastStampedTag);
                    _currentIndex--;

                    // Hide the checkmark and circle overlay
                    foreach (var el in FindTaggedElements(border, "ChkCircle"))
                        el.Visibility = Visibility.Hidden;

                    foreach (var el in FindTaggedElements(border, "ChkMark"))
                        el.Visibility = Visibility.Hidden;

                    SetActivation(border, lastStampedTag, false);
                    UpdateProgress();
                    ApplyLockVisuals();
                    PersistProgress();
                });
            }
        }

        // Unsubscribes from the command bridge when the overlay closes
        protected override void OnClosed(EventArgs e)
        {
            // Without this, the static events would keep calling into a closed window.
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        // Sets the overlay near the bottom right of the screen
        private void PositionOverlay()
        {
            // Prefers the first non-primary screen and falls back to the primary screen when only
            // one exists.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var scr in System.Windows.Forms.Screen.AllScreens)
                if (!scr.Primary) { screen = scr; break; }

            var area = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in device pixels, so it is divided by the DPI scale to get WPF units,
            // with a 20-unit margin. For example, a right edge of 3840 at scale 1.5 gives 2560,
            // and a width of 400 puts Left at 2140.
            Left = area.Right / dpi.DpiScaleX - this.Width - 20;
            Top = area.Bottom / dpi.DpiScaleY - this.Height - 20;
        }

        // Takes saved progress and restores it, so when it's reloaded it doesnt start from the beginning
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Borders without a tag are skipped; this list defines both the checklist order and
            // the progress total.
            _orderedTags = ChecklistPanel.Children
                .OfType<System.Windows.Controls.Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            // Copies the static saved state into the per-instance sets. Later changes touch only
            // the instance sets until PersistProgress copies them back.
            _currentIndex = _savedCurrentIndex;
            foreach (var tag in _savedStampedItems) _stampedItems.Add(tag);
            foreach (var tag in _savedActiveItems) _activeItems.Add(tag);

            // Restore visual state for previously stamped items
            foreach (var tag in _stampedItems)
            {
                // Only stamped items need their visuals restored; unstamped ones keep the look
                // defined in the markup.
                var border = GetBorder(tag);
                if (border == null) continue;
                ShowCheckmarkOverlay(border);
                SetActivation(border, tag, _activeItems.Contains(tag));
            }

            UpdateProgress();
            ApplyLockVisuals();

            // Hidden rather than Collapsed, so the button keeps its layout space.
            SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled
                ? Visibility.Visible
                : Visibility.Hidden;

            // FindResource throws if the FadeIn resource is missing.
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
        }

        // Saves current progress to _saved fields so it persists when reopened
        private void PersistProgress()
        {
            // The saved sets are cleared and refilled, not merged, so removals such as an unstamp
            // are kept.
            _savedCurrentIndex = _currentIndex;
            _savedStampedItems.Clear();
            foreach (var tag in _stampedItems) _savedStampedItems.Add(tag);
            _savedActiveItems.Clear();
            foreach (var tag in _activeItems) _savedActiveItems.Add(tag);
        }

        // Checks if the current item is the next expected item in the checklist
        private bool IsCurrentItem(string tag)
        {
            // This guard avoids an out-of-range index after the last item is stamped.
            if (_currentIndex >= _orderedTags.Count) return false;
            return _orderedTags[_currentIndex] == tag;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();

        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => Close();

        // Skip everything that's not already stamped
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Stamps every remaining item and turns it on. With 5 tags and 2 stamped, the index
            // goes from 2 to 5 and all items show full opacity.
            foreach (var tag in _orderedTags.ToList())
            {
                if (_stampedItems.Contains(tag)) continue;
                var border = GetBorder(tag);
                if (border == null) continue;

                _stampedItems.Add(tag);
                _currentIndex++;
                ShowCheckmarkOverlay(border);
                SetActivation(border, tag, true);
            }

            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        // Checks / activates the checklist item if it's the current one
        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicks from anything other than a tagged Border are ignored.
            var border = sender as Border;
            if (border == null) return;
            string tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;

            // An unstamped item can be stamped only in turn; clicking a stamped item flips its
            // activation instead.
            if (!_stampedItems.Contains(tag))
            {
                if (!IsCurrentItem(tag)) return;
                StampAndActivate(border, tag);
            }
            else
            {
                ToggleActivation(border, tag);
            }
        }

        // Stamps the item as completed, activates it, and advances to the next item
        private void StampAndActivate(Border border, string key)
        {
            // The bookkeeping comes first because UpdateProgress and ApplyLockVisuals read the
            // updated set and index.
            _stampedItems.Add(key);
            _currentIndex++;

            ShowCheckmarkOverlay(border);
            SetActivation(border, key, true);

            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        // Toggles the item between active/inactive state
        private void ToggleActivation(Border border, string key)
        {
            bool isOn = _activeItems.Contains(key);
            SetActivation(border, key, !isOn);
        }

        // Sets the activation state of an item — green dot + green tint when on, red dot + default when off
        private void SetActivation(Border border, string key, bool on)
        {
            if (on) _activeItems.Add(key);
            else _activeItems.Remove(key);

            // The first Ellipse found in the item's visual tree is treated as its status dot.
            var dot = FindInVisualTree<Ellipse>(border);
            if (dot != null)
                dot.Fill = new SolidColorBrush(on ? DotGreen : DotRed);

            // A new brush is created on each call instead of reusing a shared one.
            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }

        // Shows the circle and checkmark overlay on a stamped checklist item
        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            foreach (var el in FindTaggedElements(checklistItem, "ChkCircle"))
                el.Visibility = Visibility.Visible;

            foreach (var el in FindTaggedElements(checklistItem, "ChkMark"))
                el.Visibility = Visibility.Visible;

            // Once an item is stamped, its BlinkText prompt is hidden.
            foreach (var el in FindTaggedElements(checklistItem, "BlinkText"))
                el.Visibility = Visibility.Hidden;
        }

        // Dims borders that are not yet the current item
        private void ApplyLockVisuals()
        {
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                string tag = _orderedTags[i];
                var border = GetBorder(tag);
                if (border == null) continue;

                // For example, with _currentIndex at 2, items 0 to 2 are at full opacity and items
                // 3 onward are at 0.35.
                border.Opacity = i <= _currentIndex ? OpacityActive : OpacityLocked;
            }
        }

        // Returns the border element with the given tag, or null if it couldn't be found
        private Border GetBorder(string tag)
            => ChecklistPanel.Children
                .OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == tag);

        // Updates the progress bar and label
        private void UpdateProgress()
        {
            int stamped = _stampedItems.Count;
            // With no tags the total is forced to 1 so the division cannot be by zero, and the
            // label reads "0 / 1".
            int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
            // For example, 3 of 8 gives 0.375, which is blue; 4 of 8 reaches 0.5 and turns amber;
            // 8 of 8 turns green.
            double pct = (double)stamped / total;

            // The fill width is taken from its parent track. Before layout the track's ActualWidth
            // is 0, so the fill stays empty until a later update.
            if (ProgressFill.Parent is Border track)
                ProgressFill.Width = track.ActualWidth * pct;

            Color c;
            if (pct >= 1.0) c = Color.FromRgb(76, 175, 80);
            else if (pct >= 0.5) c = Color.FromRgb(255, 183, 77);
            else c = Color.FromRgb(100, 181, 246);

            ProgressColor.Color = c;
            // Next is enabled only when stamped equals total, so an empty checklist (0 of 1) never
            // enables it.
            ProgressText.Text = $"{stamped} / {total}";

            // Next button is enabled only when everything is stamped
            SetNextButtonEnabled(stamped == total);
        }

        // When everything is complete the user can navigate to the next panel
        private void SetNextButtonEnabled(bool enabled)
        {
            NextBtn.IsEnabled = enabled;

            if (enabled)
            {
                // A gradient angle of 0 runs the gradient horizontally, from left to right.
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(46, 125, 50),
                    Color.FromRgb(27, 94, 32), 0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
            else
            {
                NextBtn.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            }
        }

        // Resets all items, activations, and progress back to the beginning
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // The static saved state is cleared as well, so reopening the window also starts from
            // the first item.
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;
            _savedStampedItems.Clear();
            _savedActiveItems.Clear();
            _savedCurrentIndex = 0;

            foreach (var border in ChecklistPanel.Children.OfType<Border>())
            {
                var dot = FindInVisualTree<Ellipse>(border);
                if (dot != null)
                {
                    dot.Visibility = Visibility.Visible;
                    dot.Fill = new SolidColorBrush(DotRed);
                }

                foreach (var el in FindTaggedElements(border, "ChkCircle"))
                    el.Visibility = Visibility.Hidden;

                foreach (var el in FindTaggedElements(border, "ChkMark"))
                    el.Visibility = Visibility.Hidden;

                border.Background = new SolidColorBrush(BgDefault);
                border.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            // With the index back at 0, only the first item is shown at full opacity.
            UpdateProgress();
            ApplyLockVisuals();
        }

        // Helper method: finds all elements in the visual tree that match a specific tag
        private static IEnumerable<UIElement> FindTaggedElements(DependencyObject parent, string tag)
        {
            // Searches depth-first and lazily, and keeps descending below a match, so nested
            // elements with the same tag are found too.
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

        // Go back to the Before Landing Checklist 
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Show runs before Close; closing this window triggers OnClosed, which unsubscribes
            // from the bridge.
            var checklist = new C172BeforeLandingOverlay(null);
            checklist.Show();
            this.Close();
        }

        // Go to next Checklist
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {

            // Opens the next overlay with this window as its caller and passes on
            // RunningTimeLapse, then closes this one.
            var checklist = new C172AfterLandingSecuringOverlay(this, C172CockpitPreflightOverlay.RunningTimeLapse);
            checklist.Show();
            this.Close();
        }
    }
}
