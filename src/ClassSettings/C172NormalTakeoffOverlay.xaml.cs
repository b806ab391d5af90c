/*
 * Runs a draggable WPF checklist window for the normal-takeoff stage, whose items are the tagged
 * Borders in ChecklistPanel in panel order. Clicks stamp items one at a time in that order. Once
 * stamped, an item's dot toggles between green and red. The stamped set, active set and current
 * index are copied into static fields by PersistProgress, and Window_Loaded restores them, so a
 * later instance resumes where an earlier one stopped. Skip and Back commands from CommandBridge
 * step through the items one by one. The Next and Back buttons open the neighbouring stage windows
 * and close this one. Stamping one item can hide the window while a yoke calibration overlay runs,
 * and that overlay shows it again through OnYokeCalibrationComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings
{
    public partial class C172NormalTakeoffOverlay : Window
    {
        /// <summary>
        /// FromArgb takes alpha first, so these are translucent tints. Each Default/Checked or
        /// Red/Green pair is the off and on look that SetActivation and ResetButton_Click apply.
        /// </summary>
        private static readonly Color DotRed = Color.FromArgb(141, 220, 50, 50);
        private static readonly Color DotGreen = Color.FromArgb(187, 76, 175, 80);
        private static readonly Color BorderDefault = Color.FromArgb(20, 255, 255, 255);
        private static readonly Color BorderChecked = Color.FromArgb(64, 76, 175, 80);
        private static readonly Color BgDefault = Color.FromArgb(10, 255, 255, 255);
        private static readonly Color BgChecked = Color.FromArgb(18, 76, 175, 80);
        private const double OpacityActive = 1.0;
        private const double OpacityLocked = 0.35;
        /// <summary>
        /// Filled in Window_Loaded. An item's index here decides whether it is locked and whether
        /// it is the one that may be stamped next.
        /// </summary>
        private List<string> _orderedTags = new List<string>();
        /// <summary>
        /// Position of the next item that may be stamped. It rises by one per stamp and falls by
        /// one per Back command.
        /// </summary>
        private int _currentIndex = 0;
        private readonly HashSet<string> _stampedItems = new HashSet<string>();
        /// <summary>
        /// Items shown green. A stamped item can be in or out of this set after ToggleActivation,
        /// and Back removes the item from it.
        /// </summary>
        private readonly HashSet<string> _activeItems = new HashSet<string>();
        /// <summary>
        /// Static, so these outlive the window and are shared by every instance of the class. Only
        /// PersistProgress and ResetButton_Click write them.
        /// </summary>
        private static readonly HashSet<string> _savedStampedItems = new HashSet<string>();
        private static readonly HashSet<string> _savedActiveItems = new HashSet<string>();
        private static int _savedCurrentIndex = 0;

        public C172NormalTakeoffOverlay()
        {
            InitializeComponent();
            PositionOverlay();
            // Removed again in OnClosed, so a closed window stops handling commands.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        private void OpenYokeOverlay()
        {
            // Passing this lets the calibration overlay call OnYokeCalibrationComplete on this
            // same instance.
            var overlay = new YokeFlightCalibrationOverlay(2, this);
            overlay.Show();
            // Hide rather than Close keeps the in-memory progress and the command subscriptions
            // alive until the window is shown again.
            Hide();
        }

        public void OnYokeCalibrationComplete()
        {
            Show();
        }

        private void SkipPanelBox(string command)
        {
            if (command == "Skip")
            {
                // Invoke runs the body on the window's dispatcher thread, since it changes
                // controls.
                Dispatcher.Invoke(() =>
                {
                    // With every item stamped, Skip moves on to the next stage. The Count > 0
                    // guard stops an empty checklist from jumping ahead. For example, 6 tags with
                    // 6 stamped calls NextButton_Click.
                    if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                        NextButton_Click(null!, null!);
                    else
                    {
                        // Picks the first unstamped item in panel order. This is not necessarily
                        // _orderedTags[_currentIndex].
                        string? nextTag = _orderedTags.FirstOrDefault(t => !_stampedItems.Contains(t));
                        if (nextTag == null) return;
                        Border? border = GetBorder(nextTag);
                        if (border == null) return;
                        _stampedItems.Add(nextTag);
                        _currentIndex++;
                        // Like the Skip button and StampAndActivate, this path calls
                        // PersistProgress.
                        ShowCheckmarkOverlay(border);
                        SetActivation(border, nextTag, true);
                        UpdateProgress();
                        ApplyLockVisuals();
                        PersistProgress();
                    }
                });
            }
        }

        private void BackPanelBox(string command)
        {
            if (command != "Back") return;
            Dispatcher.Invoke(() =>
            {
                // With nothing stamped, Back returns to the previous stage window instead.
                if (_stampedItems.Count == 0) BackButton_Click(null!, null!);
                else
                {
                    // Undoes the last stamped item in panel order: its checkmark is hidden, its
                    // dot goes red, and the item is locked again by the index decrement.
                    string? prevTag = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
                    if (prevTag == null) return;
                    Border? border = GetBorder(prevTag);
                    if (border == null) return;
                    _stampedItems.Remove(prevTag);
                    _currentIndex--;
                    foreach (var ch in FindTaggedElements(border, "ChkCircle"))
                        ch.Visibility = Visibility.Hidden;
                    foreach (var ch in FindTaggedElements(border, "ChkMark"))
                        ch.Visibility = Visibility.Hidden;
                    SetActivation(border, prevTag, false);
                    UpdateProgress();
                    ApplyLockVisuals();
                    PersistProgress();
                }
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        private void PositionOverlay()
        {
            // Uses the first non-primary screen if there is one, otherwise the primary screen.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens) if (!s.Primary) { screen = s; break; }
            var bounds = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in device pixels, so dividing by the DPI scale gives WPF units. For
            // example, a Right of 3840 at a scale of 1.5 is 2560; with Width 400 and the 20
            // margin, Left becomes 2140. This places the window at the bottom-right corner.
            Left = bounds.Right / dpi.DpiScaleX - Width - 20;
            Top = bounds.Bottom / dpi.DpiScaleY - Height - 20;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A null Tag becomes "" and is dropped, so untagged Borders never count toward
            // progress.
            _orderedTags = ChecklistPanel.Children.OfType<Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            // Copies the static sets rather than sharing them, so later edits only reach the
            // statics through PersistProgress.
            _currentIndex = _savedCurrentIndex;
            foreach (var t in _savedStampedItems)   _stampedItems.Add(t);
            foreach (var t in _savedActiveItems)    _activeItems.Add(t);

            // Reapplies the checkmark and dot colour for restored stamps. Tags no longer present
            // in the panel are skipped.
            foreach (var tag in _stampedItems)
            {
                var border = GetBorder(tag);
                if (border == null) continue;
                ShowCheckmarkOverlay(border);
                SetActivation(border, tag, _activeItems.Contains(tag));
            }

            UpdateProgress();
            ApplyLockVisuals();
            SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled ? Visibility.Visible : Visibility.Collapsed;

            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
        }

        /// <summary>
        /// Called after each stamp or undo so that a new instance sees the latest state.
        /// </summary>
        private void PersistProgress()
        {
            _savedCurrentIndex = _currentIndex;
            _savedStampedItems.Clear();
            foreach (var t in _stampedItems)   _savedStampedItems.Add(t);
            _savedActiveItems.Clear();
            foreach (var t in _activeItems)    _savedActiveItems.Add(t);
        }

        /// <summary>
        /// Returns false once the index passes the end, so after every item is stamped no unstamped
        /// click is accepted.
        /// </summary>
        private bool IsCurrentItem(string tag)
            => _currentIndex < _orderedTags.Count && _orderedTags[_currentIndex] == tag;

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Stamps every remaining item in order. Each stamp advances _currentIndex, so starting
            // from 2 of 7 the index ends at 7.
            foreach (var t in _orderedTags.ToList())
            {
                if (_stampedItems.Contains(t)) continue;
                Border? b = GetBorder(t);
                if (b == null) continue;
                _stampedItems.Add(t);
                _currentIndex++;
                ShowCheckmarkOverlay(b);
                SetActivation(b, t, true);
            }
            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
        }

        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            string? key = border.Tag?.ToString();
            if (string.IsNullOrEmpty(key)) return;

            if (!_stampedItems.Contains(key))
            {
                // Unstamped items react only when they are the current one. Clicks on later,
                // locked items are ignored.
                if (!IsCurrentItem(key)) return;
                StampAndActivate(border, key);
            }
            else
            {
                ToggleActivation(border, key);
            }
        }

        private void StampAndActivate(Border border, string key)
        {
            _stampedItems.Add(key);
            _currentIndex++;
            ShowCheckmarkOverlay(border);
            SetActivation(border, key, true);
            UpdateProgress();
            ApplyLockVisuals();
            PersistProgress();
            // In in-flight calibration, stamping this item hides the overlay and opens yoke
            // calibration. The window comes back through OnYokeCalibrationComplete. Progress is
            // persisted first. The flight checklist alone runs without calibration overlays.
            if (key == "Elevator Nosewheel TO" && RenneRia.Properties.Settings.Default.FlightChecklistIsOpen != 1) OpenYokeOverlay();
        }

        private void ToggleActivation(Border border, string key)
            => SetActivation(border, key, !_activeItems.Contains(key));

        private void SetActivation(Border border, string key, bool on)
        {
            if (on) _activeItems.Add(key); else _activeItems.Remove(key);
            // The first Ellipse found in the item's visual tree is taken as its status dot.
            var dot = FindInVisualTree<Ellipse>(border);
            if (dot != null) dot.Fill = new SolidColorBrush(on ? DotGreen : DotRed);
            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }

        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            foreach (var el in FindTaggedElements(checklistItem, "ChkCircle")) el.Visibility     = Visibility.Visible;
            foreach (var el in FindTaggedElements(checklistItem, "ChkMark"))   el.Visibility      = Visibility.Visible;
            // The blinking prompt text is hidden once an item carries a checkmark.
            foreach (var el in FindTaggedElements(checklistItem, "BlinkText")) el.Visibility      = Visibility.Hidden;
        }

        private void ApplyLockVisuals()
        {
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                string tag = _orderedTags[i];
                var border = GetBorder(tag);
                if (border == null) continue;
                // Items up to and including the current index are fully opaque, and later ones are
                // dimmed. With _currentIndex 2, items 0 to 2 show at 1.0 and items 3 and later at
                // 0.35.
                border.Opacity = (i <= _currentIndex) ? OpacityActive : OpacityLocked;
            }
        }

        /// <summary>
        /// Linear search by Tag string. If two Borders share a tag, the first one wins.
        /// </summary>
        private Border? GetBorder(string tag)
            => ChecklistPanel.Children.OfType<Border>().FirstOrDefault(b => b.Tag?.ToString() == tag);

        private void UpdateProgress()
        {
            int done = _stampedItems.Count;
            // Clamping the total to 1 avoids a division by zero. An empty panel therefore reads "0
            // / 1" and keeps Next disabled.
            int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
            double pct = (double)done / total;

            if (ProgressFill.Parent is Border progressBar)
                ProgressFill.Width = progressBar.ActualWidth * pct;

            // Green at 100%, amber from 50%, blue below that. For example, 4 of 8 is exactly 0.5,
            // which gives amber.
            Color newColor = pct >= 1.0 ? Color.FromRgb(76, 175, 80)
                           : pct >= 0.5 ? Color.FromRgb(255, 183, 77)
                                        : Color.FromRgb(100, 181, 246);
            ProgressColor.Color = newColor;
            ProgressText.Text = $"{done} / {total}";
            // Next becomes clickable only when every item is stamped.
            SetNextButtonEnabled(done == total);
        }

        private void SetNextButtonEnabled(bool enabled)
        {
            NextBtn.IsEnabled = enabled;
            if (enabled)
            {
                NextBtn.Background      = new LinearGradientBrush(Color.FromRgb(46, 125, 50), Color.FromRgb(27, 94, 32), 0);
                NextBtn.BorderBrush     = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                NextBtn.Foreground      = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            else
            {
                NextBtn.Background      = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
                NextBtn.BorderBrush     = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
                NextBtn.Foreground      = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            }
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;
            // Clearing the statics here means a later instance also starts fresh, so no
            // PersistProgress call is needed.
            _savedStampedItems.Clear();
            _savedActiveItems.Clear();
            _savedCurrentIndex = 0;

            foreach (Border item in ChecklistPanel.Children.OfType<Border>())
            {
                var dot = FindInVisualTree<Ellipse>(item);
                // Sets the dot visible and red for every Border, whether it was stamped or not.
                if (dot != null) { dot.Visibility = Visibility.Visible; dot.Fill = new SolidColorBrush(DotRed); }
                foreach (var ch in FindTaggedElements(item, "ChkCircle")) ch.Visibility = Visibility.Hidden;
                foreach (var ch in FindTaggedElements(item, "ChkMark"))   ch.Visibility  = Visibility.Hidden;
                item.Background  = new SolidColorBrush(BgDefault);
                item.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            UpdateProgress();
            ApplyLockVisuals();
        }

        private static IEnumerable<System.Windows.UIElement> FindTaggedElements(
            System.Windows.DependencyObject parent, string tag)
        {
            // Walks the visual tree depth-first, yielding a parent before its matching
            // descendants. Because it is an iterator, nothing is searched until the result is
            // enumerated.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is System.Windows.FrameworkElement fe && fe.Tag?.ToString() == tag)
                    yield return fe;
                foreach (var found in FindTaggedElements(child, tag))
                    yield return found;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the neighbouring stage and then closes this window, which also triggers the
            // unsubscribes in OnClosed.
            new C172BeforeTakeoffOverlay().Show();
            Close();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            new C172EnrouteClimbCruiseOverlay().Show();
            Close();
        }
    }
}
