/*
 * Drives a step-by-step checklist overlay window. On load it reads the tagged Border items of
 * ChecklistPanel into an ordered list and auto-stamps the preflight item. After that it only lets
 * the user stamp the item at the current position, either by clicking it or through Skip and Back
 * commands raised by CommandBridge. Stamps are permanent progress kept in one set, while a second
 * set holds an on/off highlight that stamped items can toggle. After every change UpdateProgress
 * redraws the bar and gates the Next button, and ApplyLockVisuals dims locked items and moves the
 * blinking hint.
 */
using Microsoft.FlightSimulator.SimConnect;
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
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings
{
    public partial class C172BeforeStartingEngineOverlay : Window
    {
        // ----------------------------- Constructor ----------------------------------
        // Registers a proper event that will check for any message in CommandBridge
        public C172BeforeStartingEngineOverlay()
        {
            // InitializeComponent has to run before PositionOverlay, which reads the Width and
            // Height that the markup sets.
            InitializeComponent();
            PositionOverlay();

            // Register this window to catch the skip and back checkboxes in CommandBridge
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            // These subscriptions stay attached to the bridge until OnClosed removes them.
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }
        /// <summary>
        /// Handles a Skip command by stamping the first unstamped item in list order, or by moving
        /// on to the next overlay once every item is stamped. Any other command string is ignored.
        /// </summary>
        private void SkipPanelBox(string command)
        {
            if (command == "Skip")
            {
                // The command can arrive off the UI thread, so Invoke runs the body on this
                // window's dispatcher and waits for it, because the body touches WPF elements.
                Dispatcher.Invoke(() =>
                {
                    // If everything is checkmarked, then move to the next panel. Else, checkmark the next item on the list!
                    if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
                    {
                        NextButton_Click(null, null);
                    }
                    else
                    {
                        var nextTag = _orderedTags
                            .FirstOrDefault(t => !_stampedItems.Contains(t));

                        if (nextTag == null) return;

                        var border = GetBorder(nextTag);
                        if (border == null) return;

                        // Repeats the StampAndActivate steps inline, so the stamp count and
                        // _currentIndex still grow together.
                        _stampedItems.Add(nextTag);
                        _currentIndex++;
                        ShowCheckmarkOverlay(border);
                        SetActivation(border, nextTag, true);
                        UpdateProgress();
                        ApplyLockVisuals();
                    }
                });

            }
        }
        /// <summary>
        /// Handles a Back command by unstamping the last stamped item in list order. The
        /// auto-stamped preflight item is never undone here, so when it is the only stamp left the
        /// window goes back to the previous overlay instead.
        /// </summary>
        private void BackPanelBox(string command)
        {
            if (command == "Back")
            {
                Dispatcher.Invoke(() =>
                {
                    var lastTag = _orderedTags
                        .LastOrDefault(t => _stampedItems.Contains(t) && t != AutoCompleteTag);

                    if (lastTag == null)
                    {
                        BackButton_Click(null, null);
                        return;
                    }

                    var border = GetBorder(lastTag);
                    if (border == null) return;

                    // Removing the stamp and stepping _currentIndex back lets IsCurrentItem and
                    // ApplyLockVisuals treat this item as the next one to stamp again.
                    _stampedItems.Remove(lastTag);
                    _currentIndex--;

                    // Hides the check visuals that ShowCheckmarkOverlay made visible, and
                    // SetActivation below returns the dot and background to the off colors.
                    foreach (var el in FindTaggedElements(border, "ChkCircle"))
                        el.Visibility = Visibility.Hidden;
                    foreach (var el in FindTaggedElements(border, "ChkMark"))
                        el.Visibility = Visibility.Hidden;

                    SetActivation(border, lastTag, false);
                    UpdateProgress();
                    ApplyLockVisuals();
                });
            }
        }
        // Ensures the event is removed. If it's not, the event command will be saved for multiple forms and look likes it's persisting!
        protected override void OnClosed(EventArgs e)
        {
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }
        // -------------------------------------------------------------------------------------------------

        // -------------------------------- Position Overal ------------------------------------------------
        private void PositionOverlay()
        {
            // Prefers the first non-primary monitor from AllScreens and falls back to the primary
            // one when only one monitor exists.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }

            var wa = screen.WorkingArea;
            // WorkingArea is in device pixels while Left and Top are device-independent units, so
            // each edge is divided by the DPI scale. Example: Right 3840 at scale 1.5 is 2560
            // units, and with Width 400 Left becomes 2560 - 400 - 20 = 2140, which leaves a
            // 20-unit margin at the bottom-right corner.
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = wa.Right / dpi.DpiScaleX - Width - 20;
            Top = wa.Bottom / dpi.DpiScaleY - Height - 20;
        }
        // -------------------------------------------------------------------------------------------------

        // ----------------------------- Ordered Tags --------------------------------------------------------
        private List<string> _orderedTags = new();
        /// <summary>
        /// Counts the stamps made so far and also serves as the position of the item that may be
        /// stamped next. Every stamp adds one and every Back removes one.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Tag of the item stamped automatically on load and on reset; the Back command never
        /// unstamps it.
        /// </summary>
        private const string AutoCompleteTag = "Preflight Inspection";

        // ---------------------------------------------------------------
        // Two independent states per checklist item
        // ---------------------------------------------------------------
        private readonly HashSet<string> _stampedItems = new();
        /// <summary>
        /// Stamped items drive progress and are cleared only by Back or Reset. Active items only
        /// choose the colors of a stamped item and can be toggled off without changing progress.
        /// </summary>
        private readonly HashSet<string> _activeItems = new();
        // ---------------------------------------------------------------

        private const double OpacityActive = 1.0;
        /// <summary>
        /// Items past the current position are drawn at this opacity.
        /// </summary>
        private const double OpacityLocked = 0.35;
        /// <summary>
        /// The checklist order is the order of the Border children in ChecklistPanel, and a Border
        /// without a Tag gets an empty key that CheckItem_Click refuses. Both sets are keyed by tag
        /// text, so the stamped == total test in UpdateProgress assumes every Border has a distinct
        /// tag.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _orderedTags = ChecklistPanel.Children
                .OfType<Border>()
                .Select(b => b.Tag?.ToString() ?? "")
                .ToList();

            _currentIndex = 0;

            // If no Border carries the preflight tag, nothing is auto-stamped and the list starts
            // at its first item.
            var preflight = GetBorder(AutoCompleteTag);
            if (preflight != null)
                StampAndActivate(preflight, AutoCompleteTag);

            UpdateProgress();
            ApplyLockVisuals();
            // The Skip button is shown only when panel skipping is enabled in DaldatroProperties.
            SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled
                                ? Visibility.Visible
                                : Visibility.Collapsed;
            // A setting of 1 replaces both button labels with the arrowed versions.
            if (Properties.Settings.Default.FlightChecklistIsOpen == 1)
            {
                BackBtn.Content = "◀   BACK";
                NextBtn.Content = "NEXT   ▶";
            }
            // FindResource throws if no FadeIn storyboard can be found in the resources.
            var fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
    }
        // ------------------------ Checkmark Item ----------------------------------------
        private bool IsCurrentItem(string tag)
        {
            // Past the end of the list no item is current, so once all items are stamped no click
            // can stamp another.
            if (_currentIndex >= _orderedTags.Count) return false;
            return _orderedTags[_currentIndex] == tag;
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Stamps every remaining item in list order at once, and redraws progress and locks only
        /// after the loop. The loop iterates over a copy of the tag list made by ToList.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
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
        }
        // ------------------------ Checklist Item Clicks -------------------------------
        private void CheckItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Only Border senders with a non-empty tag are treated as checklist items.
            if (sender is not Border border) return;
            var tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;

            // An unstamped item is accepted only when it sits at the current position, so items
            // are stamped strictly in order and clicks on later, locked items do nothing.
            if (!_stampedItems.Contains(tag))
            {
                // First click — permanent checkmark, on by default
                if (!IsCurrentItem(tag)) return;
                StampAndActivate(border, tag);
            }
            else
            {
                // Already checkmarked — background/border act as a toggle button
                ToggleActivation(border, tag);
            }
        }

        // ------------------------ Checkmark Stamping -------------------------------
        private void StampAndActivate(Border border, string key)
        {
            // Adds the stamp, advances the position, shows the check visuals and turns the item
            // on, then refreshes the view. ApplyLockVisuals has to run after the index change so
            // that the next item unlocks.
            _stampedItems.Add(key);
            _currentIndex++;
            ShowCheckmarkOverlay(border);
            SetActivation(border, key, true);
            UpdateProgress();
            ApplyLockVisuals();
        }

        /// <summary>
        /// Flips only the active state; the stamp, the progress and the current position stay the
        /// same.
        /// </summary>
        private void ToggleActivation(Border border, string key)
            => SetActivation(border, key, !_activeItems.Contains(key));

        /// <summary>
        /// Records the state and repaints the item. The first Ellipse found under the Border
        /// becomes the dot, and new brushes are created on every call.
        /// </summary>
        private void SetActivation(Border border, string key, bool on)
        {
            if (on) _activeItems.Add(key); else _activeItems.Remove(key);

            var ellipse = FindInVisualTree<Ellipse>(border);
            if (ellipse != null)
                ellipse.Fill = new SolidColorBrush(on ? DotGreen : DotRed);

            border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
            border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
        }
        /// <summary>
        /// Turns on the elements tagged ChkCircle and ChkMark and hides the blinking hint, without
        /// touching the active state or the counts.
        /// </summary>
        private void ShowCheckmarkOverlay(Border checklistItem)
        {
            foreach (var el in FindTaggedElements(checklistItem, "ChkCircle"))
                el.Visibility = Visibility.Visible;

            foreach (var el in FindTaggedElements(checklistItem, "ChkMark"))
                el.Visibility = Visibility.Visible;

            foreach (var el in FindTaggedElements(checklistItem, "BlinkText"))
                el.Visibility = Visibility.Hidden;
        }
        // ------------------------ Apply Lock Visuals --------------------------------
        private void ApplyLockVisuals()
        {
            // Every item up to and including _currentIndex is at full opacity and later ones are
            // dimmed, and the hint blinks only on the current item while it is unstamped. Example:
            // with four items and only the first stamped, _currentIndex is 1, so items 0 and 1 are
            // bright, items 2 and 3 are at 0.35, and item 1 shows the hint.
            for (int i = 0; i < _orderedTags.Count; i++)
            {
                string tag = _orderedTags[i];
                var border = GetBorder(tag);
                if (border == null) continue;

                border.Opacity = (i <= _currentIndex) ? OpacityActive : OpacityLocked;

                bool showHint = (i == _currentIndex && !_stampedItems.Contains(tag));
                foreach (var el in FindTaggedElements(border, "BlinkText"))
                    el.Visibility = showHint ? Visibility.Visible : Visibility.Hidden;
            }
        }
        /// <summary>
        /// Returns the first Border in ChecklistPanel whose tag text matches, or null when none
        /// does.
        /// </summary>
        private Border? GetBorder(string tag)
            => ChecklistPanel.Children
                .OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == tag);

        // ------------------------ Update Count & Bar --------------------------------
        private void UpdateProgress()
        {
            int stamped = _stampedItems.Count;
            // An empty list counts as a total of one so the division is never by zero, and the
            // stamped count of 0 then keeps Next disabled.
            int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
            // Example: 7 of 10 stamped gives 0.7, so the bar fills 70 percent of its parent's
            // laid-out width and takes the middle color, which covers 0.5 up to just below 1.0.
            double pct = (double)stamped / total;

            // Progress fill bar
            var parent = ProgressFill.Parent as Border;
            // ActualWidth is zero before layout, so in that case the bar stays empty until the
            // next update.
            if (parent != null) ProgressFill.Width = parent.ActualWidth * pct;

            Color barColor;
            if (pct >= 1.0) barColor = Color.FromRgb(0x4C, 0xAF, 0x50);
            else if (pct >= 0.5) barColor = Color.FromRgb(0xFF, 0xB7, 0x4D);
            else barColor = Color.FromRgb(0x64, 0xB5, 0xF6);
            ProgressColor.Color = barColor;

            // Progress text
            ProgressText.Text = $"{stamped} / {total}";

            // ---------------------------------------------------------------
            // Next button is disabled until ALL items are stamped
            // ---------------------------------------------------------------
            SetNextButtonEnabled(stamped == total);
            // ---------------------------------------------------------------
        }

        // ---------------------------------------------------------------
        // Toggle Next button appearance and interactivity
        // ---------------------------------------------------------------
        private void SetNextButtonEnabled(bool enabled)
        {
            // Setting IsEnabled is what blocks clicks; the brushes below only change how the
            // button looks.
            NextBtn.IsEnabled = enabled;

            if (enabled)
            {
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(0x2E, 0x7D, 0x32),
                    Color.FromRgb(0x1B, 0x5E, 0x20), 0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
            else
            {
                NextBtn.Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
            }
        }
        // ---------------------------------------------------------------

        // ------------------------ Reset Button Actions --------------------------------
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears both sets and the index, restores every item's default look, then re-stamps
            // the preflight item the same way Window_Loaded does.
            _stampedItems.Clear();
            _activeItems.Clear();
            _currentIndex = 0;

            foreach (var border in ChecklistPanel.Children.OfType<Border>())
            {
                var ellipse = FindInVisualTree<Ellipse>(border);
                if (ellipse != null)
                {
                    // The dot is made visible again and painted with the off color before the
                    // preflight item is re-stamped below.
                    ellipse.Visibility = Visibility.Visible;
                    ellipse.Fill = new SolidColorBrush(DotRed);
                }

                foreach (var el in FindTaggedElements(border, "ChkCircle"))
                    el.Visibility = Visibility.Hidden;

                foreach (var el in FindTaggedElements(border, "ChkMark"))
                    el.Visibility = Visibility.Hidden;

                foreach (var el in FindTaggedElements(border, "BlinkText"))
                    el.Visibility = Visibility.Hidden;

                border.Background = new SolidColorBrush(BgDefault);
                border.BorderBrush = new SolidColorBrush(BorderDefault);
            }

            var preflight = GetBorder(AutoCompleteTag);
            if (preflight != null)
                StampAndActivate(preflight, AutoCompleteTag);

            UpdateProgress();
            ApplyLockVisuals();
        }
        // ------------------------ Checkmark Color Changes -------------------------------
        private static readonly Color DotRed = Color.FromArgb(0x8D, 0xDC, 0x32, 0x32);
        /// <summary>
        /// Off and on colors that SetActivation and Reset use for the dot, the item border and the
        /// item background.
        /// </summary>
        private static readonly Color DotGreen = Color.FromArgb(0xBB, 0x4C, 0xAF, 0x50);
        private static readonly Color BorderDefault = Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
        private static readonly Color BorderChecked = Color.FromArgb(0x40, 0x4C, 0xAF, 0x50);
        private static readonly Color BgDefault = Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF);
        private static readonly Color BgChecked = Color.FromArgb(0x12, 0x4C, 0xAF, 0x50);

        // ------------------------ Find Tagged Elements -------------------------------
        private static IEnumerable<UIElement> FindTaggedElements(DependencyObject parent, string tag)
        {
            // Walks the visual tree depth first and yields each FrameworkElement whose Tag text
            // equals the given string before searching that element's own children, so nested
            // matches are returned too. Results are produced lazily, and only elements already in
            // the visual tree are found.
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
        // ------------------------ Back Button -------------------------------
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the previous overlay before closing this one, and closing runs OnClosed, which
            // removes the CommandBridge handlers. BackPanelBox calls this with null arguments,
            // which the method does not use.
            var cockpitOverlay = new C172CockpitPreflightOverlay();
            cockpitOverlay.Show();
            this.Close();
        }
        // ------------------------ Next Button -------------------------------
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Works like Back but moves forward. SkipPanelBox reaches it with null arguments once
            // every item is stamped.
            var startCheck = new C172StartingEngineOverlay();
            startCheck.Show();
            this.Close();
        }
    }
}
