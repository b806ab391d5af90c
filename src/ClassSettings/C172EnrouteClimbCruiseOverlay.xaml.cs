/*
 * Runs a WPF overlay window that walks the user through an ordered checklist of tagged Border
 * items: it stamps them one at a time, tracks a progress bar, dims the items after the current
 * position, and opens the previous or next overlay. Tags are read from ChecklistPanel on load.
 * Progress is held in three instance fields: the stamped set, the highlighted set and the current
 * index. Stamping, skipping and undoing copy these into static fields, so a later instance of the
 * window restores them. Input comes from item clicks, the Skip and Reset buttons, and Skip/Back
 * commands raised through CommandBridge, which are moved onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings
{
    public partial class C172EnrouteClimbCruiseOverlay : Window
    {
        /// <summary>
        /// ApplyLockVisuals gives full opacity to items at or before the current index and the
        /// locked opacity to every item after it.
        /// </summary>
        private const double OpacityActive = 1.0;
        private const double OpacityLocked = 0.35;

        // ── Colors ──────────────────────────────────────────────────────
        private static readonly Color DotRed = Color.FromArgb(0x8D, 0xDC, 0x32, 0x32);
        /// <summary>
        /// SetActivation gives the dot colours to the first Ellipse found inside an item: the red
        /// one when the item is not highlighted, the green one when it is.
        /// </summary>
        private static readonly Color DotGreen = Color.FromArgb(0xBB, 0x4C, 0xAF, 0x50);
        /// <summary>
        /// SetActivation and Reset use these border colours for plain and highlighted items.
        /// </summary>
        private static readonly Color BorderDefault = Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
        private static readonly Color BorderChecked = Color.FromArgb(0x40, 0x4C, 0xAF, 0x50);
        /// <summary>
        /// These are the matching item background colours for plain and highlighted items.
        /// </summary>
        private static readonly Color BgDefault = Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF);
        private static readonly Color BgChecked = Color.FromArgb(0x12, 0x4C, 0xAF, 0x50);


        // ── Cross-window persistence (static = survives window instances) ─
        private static readonly HashSet<string> _savedStampedItems = new HashSet<string>();
        /// <summary>
        /// These static fields outlive any single window. PersistProgress writes them,
        /// Window_Loaded reads them back, and Reset clears them.
        /// </summary>
        private static readonly HashSet<string> _savedActiveItems = new HashSet<string>();
        private static int _savedCurrentIndex = 0;

        private readonly Window _callerWindow;
        /// <summary>
        /// Window_Loaded fills this in ChecklistPanel order, so it stays empty until the window has
        /// loaded. The position of a tag in the list defines the order in which items must be
        /// stamped.
        /// </summary>
        private List<string> _orderedTags = new List<string>();
        /// <summary>
        /// This index points at the next item to stamp. Each stamp adds one and each undo subtracts
        /// one, so it equals the list count once everything is stamped.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// This holds the tags that have been stamped, so their checkmark is shown and they count
        /// towards progress.
        /// </summary>
        private readonly HashSet<string> _stampedItems = new HashSet<string>();
        private readonly HashSet<string> _activeItems = new HashSet<string>();  // items currently highlighted

        public C172EnrouteClimbCruiseOverlay(Window callerWindow = null)
        {
            InitializeComponent();
            // Runs before the window is loaded, so the Width and Height used here are the values
            // set in XAML.
            PositionOverlay();
            _callerWindow = callerWindow;
            Properties.Settings.Default.RollPitchCalSequence = 3;
            // The events are static, so they keep a reference to this window. OnClosed removes
            // both handlers so a closed window no longer reacts to commands.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        private void SkipPanelBox(string command)
        {
            if (command == "Skip")
            {
                // Invoke runs the handler on the window's UI thread, because it touches UI
                // elements. The caller waits until the handler finishes.
                Dispatcher.Invoke(() =>
                {
                    // If everything done, go to next page
                    if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                    {
                        NextButton_Click(null, null);
                        return;
                    }

                    // Otherwise skip just the current item
                    string nextTag = _orderedTags
                        .FirstOrDefault(t => !_stampedItems.Contains(t));

                    // This is null when no tags were collected. The first unstamped tag in list
                    // order is stamped, in the same way as a manual stamp.
                    if (nextTag == null) return;

                    Border border = GetBorder(nextTag);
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

        protected override void OnClosed(EventArgs e)
        {
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        private void BackPanelBox(string command)
        {
            if (command == "Back")
            {
                Dispatcher.Invoke(() =>
                {
                    // No checklist items done yet — go to previous page
                    if (_stampedItems.Count == 0)
                    {
                        BackButton_Click(null, null);
                        return;
                    }

                    // Find the last stamped item and undo it
                    string lastStamped = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
                    if (lastStamped == null) return;

                    Border border = GetBorder(lastStamped);
                    if (border == null) return;

                    _stampedItems.Remove(lastStamped);
                    _currentIndex--;

                    foreach (UIElement el in FindTaggedElements(border, "ChkCircle"))
                        el.Visibility = Visibility.Hidden;

                    foreach (UIElement el in FindTaggedElements(border, "ChkMark"))
                        el.Visibility = Visibility.Hidden;

                    SetActivation(border, lastStamped, false);
                    UpdateProgress();
                    ApplyLockVisuals();
                    PersistProgress();
                });
            }
        }

        private void PositionOverlay()
        {
            // Uses the first non-primary screen if there is one, otherwise the primary screen, and
            // places the window 20 units in from the bottom-right corner of that screen's working
            // area.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }

            var workingArea = screen.WorkingArea;
            // WorkingArea is in device pixels, so it is divided by the DPI scale to get WPF units.
            // Example: a right edge of 3840 px at scale 1.5 gives 2560, and a width of 400 puts
            // Left at 2140.
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = workingArea.Right / dpi.DpiScaleX - Width - 20;
            Top = workingArea.Bottom / dpi.DpiScaleY - Height - 20;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Collect ordered tags from checklist panel only
            _orderedTags = ChecklistPanel.Children
                .OfType<Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            // Restore persisted progress
            _currentIndex = _savedCurrentIndex;
            // Restored tags that have no matching Border in the panel stay in the set, but
            // GetBorder returns null for them and the loop below skips them.
            _stampedItems.UnionWith(_savedStampedItems);
            _activeItems.UnionWith(_savedActiveItems);

            // Apply stamped borders
            foreach (string tag in _stampedItems)
            {
                Border border = GetBorder(tag);
                if (border == null) continue;
                ShowCheckmarkOverlay(border);
                SetActivation(border, tag, _activeItems.Contains(tag));
            }

            UpdateProgress();
            ApplyLockVisuals();

            // Show/hide Skip button based on user setting
            SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled ? Visibility.Visible : Visibility.Hidden;

            // FindResource throws if no resource named FadeIn exists.
            var fadeIn = (System.Windows.Media.Animation.Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
        }

        /// <summary>Saves current progress to static fields so any instance of this overlay can restore it.</summary>
        private void PersistProgress()
        {
            // The sets are cleared and refilled instead of being replaced, because the static
            // fields are readonly.
            _savedCurrentIndex = _currentIndex;
            _savedStampedItems.Clear();
            _savedStampedItems.UnionWith(_stampedItems);
            _savedActiveItems.Clear();
            _savedActiveItems.UnionWith(_activeItems);
        }

        private bool IsCurrentItem(string tag)
        {
            // This guard returns false once every item is stamped, which keeps the indexer from
            // going out of range.
            if (_currentIndex >= _orderedTags.Count) return false;
            return _orderedTags[_currentIndex] == tag;
        }

        // ── Title bar ────────────────────────────────────────────
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        // ── Skip — check all remaining unstamped items ──
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Every unstamped item is stamped and highlighted. Example: with 5 tags, 2 stamped and
            // index 2, the loop stamps 3 items and the index becomes 5.
            foreach (string tag in _orderedTags.ToList())
            {
                if (_stampedItems.Contains(tag)) continue;

                Border border = GetBorder(tag);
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

        // ── Manual checklist item click ──────────────────────────
        // 1st click on current item → stamp green (progress advances)
        // 2nd click / later clicks  → toggle highlight on/off
        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            // The click handler only accepts a Border that has a non-empty Tag. It stamps the item
            // if it is unstamped and current; otherwise it toggles the item's highlight.
            Border border = sender as Border;
            if (border == null) return;
            string tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;

            if (!_stampedItems.Contains(tag))
            {
                // An unstamped item that is not at the current index is ignored, so items can only
                // be stamped in list order.
                if (!IsCurrentItem(tag)) return;  // out-of-order tap ignored
                StampAndActivate(border, tag);
            }
            else
            {
                ToggleActivation(border, tag);
            }
        }

        // ── Stamp: checklist UI + highlight ──────────────────────
        private void StampAndActivate(Border border, string key)
        {
            // The order matters: the index advances before ApplyLockVisuals runs, so the next item
            // is unlocked in the same pass.
            _stampedItems.Add(key);
            _currentIndex++;

            ShowCheckmarkOverlay(border);
            SetActivation(border, key, true);

            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        // ── Toggle highlight on/off ──────────────────────────────
        private void ToggleActivation(Border border, string key)
        {
            // Flips only the highlight. The stamp, the index and the progress stay unchanged.
            SetActivation(border, key, !_activeItems.Contains(key));
        }

        // ── Set activation state (dot + border highlight) ────────
        private void SetActivation(Border border, string key, bool on)
        {
            if (on) _activeItems.Add(key);
            else _activeItems.Remove(key);

            // Red dot (default) ↔ green dot (active)
            Ellipse otherDot = FindInVisualTree<Ellipse>(border);
            // The dot is the first Ellipse that FindInVisualTree returns for this item. If there
            // is none, only the border and background change.
            if (otherDot != null)
                otherDot.Fill = new SolidColorBrush(on ? DotGreen : DotRed);

            // Border highlight
            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }

        // ── Show checkmark overlay elements, hide blinking text ──
        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            // The elements are matched by their Tag values ChkCircle, ChkMark and BlinkText
            // anywhere below the item.
            foreach (UIElement el in FindTaggedElements(checklistItem, "ChkCircle"))
                el.Visibility = Visibility.Visible;

            foreach (UIElement el in FindTaggedElements(checklistItem, "ChkMark"))
                el.Visibility = Visibility.Visible;

            foreach (UIElement el in FindTaggedElements(checklistItem, "BlinkText"))
                el.Visibility = Visibility.Hidden;
        }

        // ── Apply opacity based on progress ──────────────────────
        private void ApplyLockVisuals()
        {
            double activeOpacity = OpacityActive;

            // Example: with 4 items and index 1, items 0 and 1 are shown at full opacity and items
            // 2 and 3 at the locked opacity. Once the index reaches the count, every item is at
            // full opacity.
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                string tag = _orderedTags[i];
                Border border = GetBorder(tag);
                if (border == null) continue;
                border.Opacity = (i <= _currentIndex) ? activeOpacity : OpacityLocked;
            }
        }

        // ── Utilities ────────────────────────────────────────────
        private Border GetBorder(string tag) =>
            ChecklistPanel.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == tag);

        /// <summary>
        /// GetBorder returns the first Border whose Tag matches, so if two items share a tag, only
        /// the first one is ever updated.
        /// </summary>
        private void UpdateProgress()
        {
            int done = _stampedItems.Count;
            // With no tags, the total is floored at 1 to avoid dividing by zero. The bar then
            // reads 0 / 1 and Next stays disabled.
            int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
            double ratio = (double)done / total;

            // The fill width is a share of the parent's ActualWidth, which is zero before layout
            // has run.
            Border parent = ProgressFill.Parent as Border;
            if (parent != null)
                ProgressFill.Width = parent.ActualWidth * ratio;

            Color c;
            // Example: 3 of 6 done gives a ratio of 0.5, which picks the middle colour. Only 6 of
            // 6 reaches the first colour and enables Next.
            if (ratio >= 1.0) c = Color.FromRgb(0x4C, 0xAF, 0x50);
            else if (ratio >= 0.5) c = Color.FromRgb(0xFF, 0xB7, 0x4D);
            else c = Color.FromRgb(0x64, 0xB5, 0xF6);

            ProgressColor.Color = c;
            ProgressText.Text = $"{done} / {total}";
            SetNextButtonEnabled(done == total);
        }

        private void SetNextButtonEnabled(bool enabled)
        {
            // When enabled, Next gets a gradient fill and full-white text. When disabled, it gets
            // faint translucent brushes.
            NextBtn.IsEnabled = enabled;
            if (enabled)
            {
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(0x2E, 0x7D, 0x32), Color.FromRgb(0x1B, 0x5E, 0x20), 0);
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

        // ── Reset ────────────────────────────────────────────────
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset clears both the instance state and the static copies directly, so it does not
            // call PersistProgress.
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;
            // Clear saved state so new instances start fresh
            _savedStampedItems.Clear();
            _savedActiveItems.Clear();
            _savedCurrentIndex = 0;

            foreach (var border in ChecklistPanel.Children.OfType<Border>())
            {
                string tag = border.Tag?.ToString();
                if (string.IsNullOrEmpty(tag)) continue;

                // Restore red dot
                Ellipse chk = FindInVisualTree<Ellipse>(border);
                if (chk != null)
                {
                    chk.Visibility = Visibility.Visible;
                    chk.Fill = new SolidColorBrush(DotRed);
                }

                foreach (UIElement el in FindTaggedElements(border, "ChkCircle")) el.Visibility = Visibility.Hidden;
                foreach (UIElement el in FindTaggedElements(border, "ChkMark")) el.Visibility = Visibility.Hidden;

                border.Background = new SolidColorBrush(BgDefault);
                border.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            UpdateProgress();
            ApplyLockVisuals();
        }

        /// <summary>
        /// Walks the visual tree depth first and lazily yields every FrameworkElement whose Tag
        /// text equals the given tag, including matches nested below another match.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<UIElement> FindTaggedElements(DependencyObject parent, string tag)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Tag?.ToString() == tag)
                    yield return fe;
                foreach (UIElement found in FindTaggedElements(child, tag))
                    yield return found;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing this window also runs OnClosed, which removes the CommandBridge handlers
            // before the back overlay starts to receive commands.
            var backOverlay = new C172NormalTakeoffOverlay();
            backOverlay.Show();
            Close();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // The cruise calibration sits between this phase and Before Landing, except in the
            // flight checklist alone.
            Window nextOverlay = Properties.Settings.Default.FlightChecklistIsOpen == 1
                ? new C172BeforeLandingOverlay(null)
                : new CruisingFlightCalibrationOverlay();
            // The next overlay is shown before this one closes, so there is never a moment with no
            // overlay on screen.
            nextOverlay.Show();
            Close();
        }
    }
}
