/*
 * Runs a WPF overlay that walks the user through an ordered checklist, where each item is a tagged
 * Border inside ChecklistPanel and can only be stamped in sequence. Window_Loaded reads the tag
 * order into _orderedTags, and _currentIndex then points at the next item to stamp. Mouse clicks,
 * the Skip button and the CommandBridge "Skip"/"Back" commands all change _stampedItems and
 * _currentIndex. After each change they refresh the progress bar, the lock dimming and the scroll
 * position. Next becomes usable only when every item is stamped. The Next and Back handlers open
 * the following or previous overlay and close this one, and OnClosed detaches the bridge handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Structs;
using Forms = System.Windows.Forms;
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings
{
    public partial class C172BeforeTakeoffOverlay : Window
    {
        /// <summary>
        /// Paired colors for the dot, background and border of an item: SetActivation picks one of
        /// each pair by active state, and ResetButton_Click restores the default ones.
        /// </summary>
        private static readonly System.Windows.Media.Color DotRed = System.Windows.Media.Color.FromArgb(0x8D, 0xDC, 0x32, 0x32);
        private static readonly System.Windows.Media.Color DotGreen = System.Windows.Media.Color.FromArgb(0xBB, 0x4C, 0xAF, 0x50);
        private static readonly System.Windows.Media.Color BorderDefault = System.Windows.Media.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BorderChecked = System.Windows.Media.Color.FromArgb(0x40, 0x4C, 0xAF, 0x50);
        private static readonly System.Windows.Media.Color BgDefault = System.Windows.Media.Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BgChecked = System.Windows.Media.Color.FromArgb(0x12, 0x4C, 0xAF, 0x50);

        /// <summary>
        /// Items at or before _currentIndex are drawn at full opacity, and later items are dimmed
        /// to the locked value.
        /// </summary>
        private const double OpacityActive = 1.0;
        private const double OpacityLocked = 0.35;

        /// <summary>
        /// These tags never get the blinking hint in ApplyLockVisuals; they must match the Border
        /// Tag strings exactly, or the hint will show for them.
        /// </summary>
        private static readonly HashSet<string> _normalItems = new HashSet<string>
        {
            "Parking Brake BTO", "Throttle 1000 RPM BTO", "Autopilot BTO", "Cabin PWR BTO",
            "Wing Flaps BTO", "Cabin Windows BTO", "Strobe Lights BTO", "Brakes BTO"
        };

        /// <summary>
        /// Filled in panel order by Window_Loaded; the position of a tag in this list is what order
        /// enforcement compares against _currentIndex.
        /// </summary>
        private List<string> _orderedTags = new List<string>();
        /// <summary>
        /// Each stamp adds one and each revert subtracts one, so it equals the stamped count when
        /// stamping stays in order; it can reach _orderedTags.Count, which IsCurrentItem and
        /// ScrollToCurrentItem treat as finished.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Drives progress and Next enabling, while _activeItems only drives dot and tint color and
        /// can be toggled off for a stamped item without unstamping it.
        /// </summary>
        private readonly HashSet<string> _stampedItems = new HashSet<string>();
        private readonly HashSet<string> _activeItems = new HashSet<string>();
        private bool _nextNavigated = false;
        private bool _backNavigated = false;

        public C172BeforeTakeoffOverlay()
        {
            InitializeComponent();
            // Runs before the window is shown and uses the Width and Height set in XAML to place
            // it.
            PositionOverlay();

            // These are static events, so OnClosed must detach both handlers or the closed window
            // would keep reacting to commands.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        /// <summary>
        /// Ignores any command other than "Skip"; the body runs through Dispatcher.Invoke so the
        /// controls are touched on the window's dispatcher thread whichever thread raised the
        /// event.
        /// </summary>
        private void SkipPanelBox(string command)
        {
            if (command != "Skip") return;
            Dispatcher.Invoke(() =>
            {
                // With everything stamped, a further Skip moves on to the next overlay; the Count
                // > 0 guard keeps an empty list from navigating at once.
                if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                {
                    NextButton_Click(null, null);
                }
                else
                {
                    // Otherwise stamps only the first unstamped item in list order, one per
                    // command, unlike SkipButton_Click which stamps all that remain.
                    string toAdvance = _orderedTags.FirstOrDefault(t => !_stampedItems.Contains(t));
                    if (toAdvance == null) return;
                    Border b = GetBorder(toAdvance);
                    if (b == null) return;
                    _stampedItems.Add(toAdvance);
                    _currentIndex++;
                    ShowCheckmarkOverlay(b);
                    SetActivation(b, toAdvance, true);
                    UpdateProgress();
                    ApplyLockVisuals();
                    ScrollToCurrentItem();
                }
            });
        }

        /// <summary>
        /// Handles "Back": reverts the last stamped item in list order, or leaves for the previous
        /// overlay when nothing is stamped.
        /// </summary>
        private void BackPanelBox(string command)
        {
            if (command != "Back") return;

            Dispatcher.Invoke(() =>
            {
                string toRevert = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
                if (toRevert == null)
                {
                    BackButton_Click(null, null);
                    return;
                }
                Border b = GetBorder(toRevert);
                if (b == null) return;
                _stampedItems.Remove(toRevert);
                // With three items stamped in order the index is 3, and after this it is 2,
                // pointing at the item just reverted so it becomes current again.
                _currentIndex--;

                // remove check overlay visuals
                var circles = FindTaggedElements(b, "ChkCircle");
                // BlinkText is not shown here; ApplyLockVisuals below re-shows it if the reverted
                // item is current and not in _normalItems.
                foreach (var el in circles) el.Visibility = Visibility.Collapsed;
                var marks = FindTaggedElements(b, "ChkMark");
                foreach (var el in marks) el.Visibility = Visibility.Collapsed;

                SetActivation(b, toRevert, false);
                UpdateProgress();
                ApplyLockVisuals();
                ScrollToCurrentItem();
            });
        }

        /// <summary>
        /// Uses the first non-primary screen if there is one, otherwise the primary, and puts the
        /// window 20 units in from the bottom-right of its working area.
        /// </summary>
        private void PositionOverlay()
        {
            Forms.Screen screen = Forms.Screen.PrimaryScreen;
            foreach (Forms.Screen s in Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }

            var workArea = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in device pixels, so it is divided by the DPI scale to get WPF units;
            // for example Right 2560 at scale 1.25 gives 2048, minus Width and 20.
            Left = workArea.Right / dpi.DpiScaleX - Width - 20;
            Top = workArea.Bottom / dpi.DpiScaleY - Height - 20;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Untagged Borders such as headers are dropped, so an index here is not the same as
            // the child's index in the panel.
            _orderedTags = ChecklistPanel.Children.OfType<Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            _currentIndex = 0;
            UpdateProgress();
            ApplyLockVisuals();
            // The Skip button is only offered when this setting is on.
            SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled ? Visibility.Visible : Visibility.Collapsed;
          
            // When this setting equals 1, the navigation buttons are relabelled with arrow text.
            if (Properties.Settings.Default.FlightChecklistIsOpen == 1)
            {
                BackBtn.Content = "◀   BACK";
                NextBtn.Content = "NEXT   ▶";
            }

            // Fade in
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
        }

        // ================================================================
        //  ORDER ENFORCEMENT
        // ================================================================

        private bool IsCurrentItem(string tag)
        {
            // Past the end means all items are done, so no tag is current and clicks on unstamped
            // items do nothing.
            if (_currentIndex >= _orderedTags.Count) return false;
            return _orderedTags[_currentIndex] == tag;
        }

        // ================================================================
        //  TITLE BAR
        // ================================================================

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stamps every remaining item in list order; tags with no matching Border are skipped
        /// without moving the index, and progress and locks are refreshed once after the loop.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // stamp all remaining items in order, with check overlay
            foreach (string tag in _orderedTags.ToList())
            {
                if (_stampedItems.Contains(tag)) continue;
                Border b = GetBorder(tag);
                if (b == null) continue;
                _stampedItems.Add(tag);
                _currentIndex++;
                ShowCheckmarkOverlay(b);
                SetActivation(b, tag, true);
            }
            UpdateProgress();
            ApplyLockVisuals();
        }

        // ================================================================
        //  CHECK ITEM CLICK
        // ================================================================

        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Only Borders with a non-empty Tag react to clicks.
            Border border = sender as Border;
            if (border == null) return;
            string tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;

            // An unstamped item is accepted only if it is the current one, which is what keeps the
            // list in order.
            if (!_stampedItems.Contains(tag))
            {
                // only allow clicking the CURRENT next item
                if (!IsCurrentItem(tag)) return;
                StampAndActivate(border, tag);
            }
            else
            {
                // already stamped — clicking toggles dot color (cosmetic, no check removal)
                ToggleActivation(border, tag);
            }
        }

        /// <summary>
        /// The index moves before ApplyLockVisuals and ScrollToCurrentItem run, so both see the
        /// following item as current.
        /// </summary>
        private void StampAndActivate(Border border, string key)
        {
            _stampedItems.Add(key);
            _currentIndex++;

            // green dot + active state
            ShowCheckmarkOverlay(border);
            SetActivation(border, key, true);

            UpdateProgress();
            ApplyLockVisuals();
            ScrollToCurrentItem();
        }

        /// <summary>
        /// Does nothing once the index is past the end or the next tag has no Border.
        /// </summary>
        private void ScrollToCurrentItem()
        {
            if (_currentIndex >= _orderedTags.Count) return;
            string nextTag = _orderedTags[_currentIndex];
            Border nextBorder = GetBorder(nextTag);
            if (nextBorder == null) return;

            // Defer slightly so layout has updated after opacity/check changes
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => nextBorder.BringIntoView()));
        }

        private void ToggleActivation(Border border, string key)
        {
            // The new state is the opposite of membership in _activeItems, so repeated clicks on a
            // stamped item alternate between the two colors.
            SetActivation(border, key, !_activeItems.Contains(key));
        }

        private void SetActivation(Border border, string key, bool on)
        {
            // The set records the state so ToggleActivation can flip it later.
            if (on) _activeItems.Add(key); else _activeItems.Remove(key);

            // find dot and recolor
            var dot = FindInVisualTree<Ellipse>(border);
            // Only the Ellipse returned by FindInVisualTree is recolored; if none is found, the
            // background and border are still tinted.
            if (dot != null) dot.Fill = new SolidColorBrush(on ? DotGreen : DotRed);

            // border & bg tint
            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }

        /// <summary>
        /// Shows the check circle and mark on the item and hides its blinking hint; it does not
        /// change any state sets.
        /// </summary>
        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            var circles = FindTaggedElements(checklistItem, "ChkCircle");
            foreach (var el in circles) el.Visibility = Visibility.Visible;
            var marks = FindTaggedElements(checklistItem, "ChkMark");
            foreach (var el in marks) el.Visibility = Visibility.Visible;

            // Stop the blinking "Check REQUIRED" once the item has been stamped
            var blinks = FindTaggedElements(checklistItem, "BlinkText");
            foreach (var el in blinks) el.Visibility = Visibility.Collapsed;
        }

        // ================================================================
        //  LOCK / UNLOCK VISUALS
        // ================================================================

        private void ApplyLockVisuals()
        {
            // Example: with _currentIndex 2, items 0 to 2 are fully opaque and items 3 onward are
            // dimmed.
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                string tag = _orderedTags[i];
                Border border = GetBorder(tag);
                if (border == null) continue;
                border.Opacity = (i <= _currentIndex) ? OpacityActive : OpacityLocked;

                // Show the blinking "Check REQUIRED" hint only on the current
                // non-normal item — once it becomes the active item.
                bool isNormal = _normalItems.Contains(tag);
                // The hint shows on at most one item: the one at _currentIndex, if it is unstamped
                // and not in _normalItems.
                bool isCurrent = !isNormal && i == _currentIndex && !_stampedItems.Contains(tag);
                var blinks = FindTaggedElements(border, "BlinkText");
                foreach (var el in blinks) el.Visibility = isCurrent ? Visibility.Visible : Visibility.Collapsed;
            }

            // also sync header panel opacity (items without a name/tag)
            SyncHeaderOpacity();
        }

        /// <summary>
        /// Every untagged Border in the panel gets the same opacity, based on whether the
        /// "Altimeter PFD BARO" position has been reached; if that tag is absent, headers keep
        /// their current opacity.
        /// </summary>
        private void SyncHeaderOpacity()
        {
            // The "Altimeter & Flight Instruments" header belongs to the altimeter
            // checklist group — make it unlocked once the group is active.
            int firstTagIdx = _orderedTags.IndexOf("Altimeter PFD BARO");
            if (firstTagIdx < 0) return;

            // Walk the panel: find Borders that have no name and are above the first tagged item
            var allBorders = ChecklistPanel.Children.OfType<Border>().ToList();
            foreach (var b in allBorders)
            {
                string tag = b.Tag?.ToString();
                if (!string.IsNullOrEmpty(tag)) continue; // tagged items handled above
                // header borders — unlock when the group of first item is unlocked
                b.Opacity = (firstTagIdx <= _currentIndex) ? OpacityActive : OpacityLocked;
            }
        }

        /// <summary>
        /// Searches the panel's direct Border children on every call and returns the first whose
        /// Tag matches; a duplicate tag only ever resolves to the first one, and null means no
        /// match.
        /// </summary>
        private Border GetBorder(string tag)
        {
            return ChecklistPanel.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == tag);
        }

        private void UpdateProgress()
        {
            int done = _stampedItems.Count;
            // An empty list uses 1 as the total to avoid dividing by zero, so the text reads "0 /
            // 1" and Next stays disabled.
            int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
            double ratio = (double)done / total;

            // progress bar width
            Border parent = ProgressFill.Parent as Border;
            // The fill width is a fraction of the parent Border's ActualWidth; for example 4 of 8
            // done gives half the track.
            if (parent != null) ProgressFill.Width = parent.ActualWidth * ratio;

            // progress bar color red → orange → green
            System.Windows.Media.Color col;
            // At 1.0 the final color is used, from 0.5 up to below 1.0 the middle one, and below
            // 0.5 the first.
            if (ratio >= 1.0) col = System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50);
            else if (ratio >= 0.5) col = System.Windows.Media.Color.FromRgb(0xFF, 0xB7, 0x4D);
            else col = System.Windows.Media.Color.FromRgb(0x64, 0xB5, 0xF6);
            ProgressColor.Color = col;

            ProgressText.Text = $"{done} / {total}";
            // Next is enabled only when the stamped count equals the total.
            SetNextButtonEnabled(done == total);
        }

        /// <summary>
        /// Sets IsEnabled and swaps brushes, so the look of the button matches whether it can be
        /// clicked.
        /// </summary>
        private void SetNextButtonEnabled(bool enabled)
        {
            NextBtn.IsEnabled = enabled;
            if (enabled)
            {
                NextBtn.Background = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32), System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20), 0);
                NextBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255));
                NextBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
            else
            {
                NextBtn.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
                NextBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
            }
        }

        /// <summary>
        /// Clears both state sets and the index, then restores each Border's dot, overlays, hint
        /// and tint; the refresh afterwards re-shows the hint on the first item if it is not in
        /// _normalItems.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;

            foreach (var border in ChecklistPanel.Children.OfType<Border>())
            {
                var dot = FindInVisualTree<Ellipse>(border);
                if (dot != null) { dot.Visibility = Visibility.Visible; dot.Fill = new SolidColorBrush(DotRed); }

                var circles = FindTaggedElements(border, "ChkCircle");
                foreach (var el in circles) el.Visibility = Visibility.Collapsed;
                var marks = FindTaggedElements(border, "ChkMark");
                foreach (var el in marks) el.Visibility = Visibility.Collapsed;
                var blinks = FindTaggedElements(border, "BlinkText");
                foreach (var el in blinks) el.Visibility = Visibility.Collapsed;

                border.Background = new SolidColorBrush(BgDefault);
                border.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            UpdateProgress();
            ApplyLockVisuals();
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily yields every FrameworkElement below the
        /// parent, not the parent itself, whose Tag text equals the given tag; elements not yet in
        /// the visual tree are not found.
        /// </summary>
        private static IEnumerable<UIElement> FindTaggedElements(DependencyObject parent, string tag)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Tag?.ToString() == tag) yield return fe;
                foreach (var found in FindTaggedElements(child, tag)) yield return found;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaches the static bridge handlers subscribed in the constructor.
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        // ================================================================
        //  NAVIGATION
        // ================================================================

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Shows the next overlay before closing this one, and closing triggers OnClosed;
            // SkipPanelBox calls this with null arguments.
            var overlay = new C172NormalTakeoffOverlay();
            overlay.Show();
            Close();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the previous overlay and closes this one; BackPanelBox calls this with null
            // arguments when nothing is stamped.
            C172StartingEngineOverlay PC = new C172StartingEngineOverlay();
            PC.Show();
            Close();
        }
    }
}
