/*
 * Runs a floating WPF checklist window whose tagged items must be checked strictly in panel order,
 * then opens the next overlay or returns to the previous one. _orderedTags is built once on load,
 * and _currentIndex points at the next item to check. Checking an item ("stamping") is tracked
 * apart from its green/red LED state ("activation"), which the user can toggle afterwards. Skip
 * and Back arrive either as buttons or as CommandBridge events, which are subscribed in the
 * constructor and removed in OnClosed. Every state change ends with UpdateProgress and
 * ApplyLockVisuals so the progress bar, Next button, dimming and blink text follow the new state.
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
using RenneRia;
using static RenneRia.VisualTreeSearch;

namespace RenneRia.ClassSettings;

public partial class C172StartingEngineOverlay : Window
{
    /// <summary>
    /// Tags of the tagged item Borders in the order they appear in ChecklistPanel; it stays empty
    /// until Window_Loaded fills it.
    /// </summary>
    private List<string> _orderedTags = new();
    /// <summary>
    /// Index into _orderedTags of the next item to check. Each stamp increments it and each
    /// un-stamp decrements it, so in sequential use it equals the number of stamped items.
    /// </summary>
    private int _currentIndex = 0;
    private const double OpacityActive = 1.0;
    private const double OpacityLocked = 0.35;
    /// <summary>
    /// Items the user has checked; progress and Next enablement count only this set.
    /// </summary>
    private readonly HashSet<string> _stampedItems = new();
    /// <summary>
    /// Items whose LED is green; a stamped item can be toggled out of this set without losing its
    /// stamp.
    /// </summary>
    private readonly HashSet<string> _activeItems = new();

    /// <summary>
    /// One-shot guards so Next or Back open at most one follow-up window, even if a button click
    /// and a bridge command both fire.
    /// </summary>
    private bool _nextNavigated = false;
    private bool _backNavigated = false;

    public C172StartingEngineOverlay()
    {
        InitializeComponent();
        PositionOverlay();
        // These handlers are removed in OnClosed; without that, the static-style bridge would keep
        // calling into a closed window.
        CommandBridge.SkipPanelCheckBox += SkipPanelBox;
        CommandBridge.BackPanelCheckBox += BackPanelBox;
    }
    /// <summary>
    /// Handles the "Skip" bridge command by stamping one item, the first unstamped one in order,
    /// exactly as a click on the current item would. Once every item is stamped, it navigates
    /// forward instead.
    /// </summary>
    private void SkipPanelBox(string command)
    {
        if (command != "Skip") { return; }
        // Invoke runs the body on this window's UI thread, because it touches UI elements and
        // shared fields.
        Dispatcher.Invoke(() => {
            // If everything is checked and at the last item, skip navigates to next
            if (_stampedItems.Count == _orderedTags.Count && _orderedTags.Count > 0)
            {
                NextButton_Click(null, null);
                return;
            }
            // In sequential use the first unstamped tag is the one at _currentIndex.
            var tag = _orderedTags.FirstOrDefault(t => !_stampedItems.Contains(t));
            if (tag is null) { return; }
            var border = GetBorder(tag);
            if (border is null) { return; }
            _stampedItems.Add(tag);
            _currentIndex++;
            ShowCheckmarkOverlay(border);
            SetActivation(border, tag, true);
            UpdateProgress();
            ApplyLockVisuals();
            ScrollToCurrentItem();
        });
    }

    /// <summary>
    /// Handles the "Back" bridge command by undoing the most recent stamp. If nothing is stamped,
    /// it leaves for the previous overlay instead.
    /// </summary>
    private void BackPanelBox(string command)
    {
        if (command != "Back") { return; }
        Dispatcher.Invoke(() => {
            // Find the last checked item and uncheck it
            var tag = _orderedTags.LastOrDefault(t => _stampedItems.Contains(t));
            if (tag is null) { BackButton_Click(null, null); return; }
            var border = GetBorder(tag);
            if (border is null) { return; }
            _stampedItems.Remove(tag);
            // Keeps _currentIndex aligned with the stamped count. For example, with 3 stamped it
            // drops from 3 to 2, so the un-stamped item becomes current again and starts blinking
            // in ApplyLockVisuals.
            _currentIndex--;
            // Reset visuals on this border
            foreach (var el in FindTaggedElements(border, "ChkCircle")) { el.Visibility = Visibility.Collapsed; }
            foreach (var el in FindTaggedElements(border, "ChkMark")) { el.Visibility = Visibility.Collapsed; }
            SetActivation(border, tag, false);
            UpdateProgress();
            ApplyLockVisuals();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
        CommandBridge.BackPanelCheckBox -= BackPanelBox;
        base.OnClosed(e);
    }
    // ── positioning ──────────────────────────────────────────────────────────

    private void PositionOverlay()
    {
        var screen = System.Windows.Forms.Screen.PrimaryScreen;
        foreach (var s in System.Windows.Forms.Screen.AllScreens)
            if (!s.Primary) { screen = s; break; }

        // WorkingArea is in device pixels while Left, Top, Width and Height are WPF units, so the
        // working area edges are divided by the DPI scale first.
        var wa = screen!.WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Example: a right edge of 3840 px at scale 1.5 gives 2560 units, and with Width 400 Left
        // becomes 2560 - 400 - 20 = 2140.
        Left = wa.Right / dpi.DpiScaleX - Width - 20;
        Top = wa.Bottom / dpi.DpiScaleY - Height - 20;
    }

    /// <summary>
    /// Order matters here: tags must exist before UpdateProgress and ApplyLockVisuals can size the
    /// bar or dim items.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Collect tags from checklist panel children
        _orderedTags = ChecklistPanel.Children
            .OfType<Border>()
            .Select(b => b.Tag?.ToString() ?? "")
            .Where(t => !string.IsNullOrEmpty(t))
            .ToList();

        _currentIndex = 0;
        UpdateProgress();
        ApplyLockVisuals();

        // Show skip only when panel skip is enabled
        SkipBtn.Visibility = DaldatroProperties.PanelSkipEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        ((Storyboard)FindResource("FadeIn")).Begin(this);
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    /// <summary>Returns true when this tag is the next item the user should check.</summary>
    private bool IsCurrentItem(string tag)
    {
        // Once every item is done, no tag counts as current, so clicks on unstamped items are
        // ignored.
        if (_currentIndex >= _orderedTags.Count) { return false; }
        return _orderedTags[_currentIndex] == tag;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Batch version of Skip: stamps every remaining item in order, then refreshes progress and
    /// locks once at the end rather than per item.
    /// </summary>
    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        // Mark all unchecked items as checked (batch)
        foreach (var tag in _orderedTags.ToList())
        {
            if (_stampedItems.Contains(tag)) { continue; }
            var border = GetBorder(tag);
            if (border is null) { continue; }

            _stampedItems.Add(tag);
            _currentIndex++;
            ShowCheckmarkOverlay(border);
            SetActivation(border, tag, true);
        }
        UpdateProgress();
        ApplyLockVisuals();
    }

    /// <summary>
    /// An unstamped item can be stamped only when it is current, so items cannot be checked out of
    /// order. A stamped item only toggles its LED and colours, and its stamp is kept.
    /// </summary>
    private void CheckItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border) { return; }
        var tag = border.Tag?.ToString();
        if (string.IsNullOrEmpty(tag)) { return; }

        if (!_stampedItems.Contains(tag))
        {
            if (!IsCurrentItem(tag)) { return; }
            StampAndActivate(border, tag);
        }
        else
        {
            ToggleActivation(border, tag);
        }
    }

    // ── state transitions ────────────────────────────────────────────────────

    private void StampAndActivate(Border border, string key)
    {
        _stampedItems.Add(key);
        _currentIndex++;
        ShowCheckmarkOverlay(border);
        SetActivation(border, key, true);
        UpdateProgress();
        ApplyLockVisuals();
        ScrollToCurrentItem();
    }

    private void ScrollToCurrentItem()
    {
        if (_currentIndex >= _orderedTags.Count) { return; }
        var nextTag = _orderedTags[_currentIndex];
        var nextBorder = GetBorder(nextTag);
        if (nextBorder is null) { return; }

        // The ScrollViewer is only tested for existence; the scrolling itself is done by
        // BringIntoView.
        var scrollViewer = FindParent<ScrollViewer>(nextBorder);
        if (scrollViewer is null) { return; }

        // Use Dispatcher with Loaded priority so layout is fully settled before scrolling
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            nextBorder.BringIntoView();
        });
    }

    private void ToggleActivation(Border border, string key) =>
        SetActivation(border, key, !_activeItems.Contains(key));

    /// <summary>
    /// Drives the LED (the first Ellipse found inside the item) and the item's background and
    /// border colours from the on flag. It also records the flag in _activeItems so
    /// ToggleActivation can invert it later.
    /// </summary>
    private void SetActivation(Border border, string key, bool on)
    {
        if (on) _activeItems.Add(key); else _activeItems.Remove(key);

        var led = FindInVisualTree<Ellipse>(border);
        if (led is not null)
            led.Fill = new SolidColorBrush(on ? DotGreen : DotRed);

        border.Background = new SolidColorBrush(on ? BgChecked : BgDefault);
        border.BorderBrush = new SolidColorBrush(on ? BorderChecked : BorderDefault);
    }

    // ── visual helpers ───────────────────────────────────────────────────────

    /// <summary>Shows the checkmark on a checklist item and hides its attention text.</summary>
    private void ShowCheckmarkOverlay(Border checklistItem)
    {
        foreach (var el in FindTaggedElements(checklistItem, "ChkCircle")) { el.Visibility = Visibility.Visible; }
        foreach (var el in FindTaggedElements(checklistItem, "ChkMark"))   { el.Visibility = Visibility.Visible; }
        foreach (var el in FindTaggedElements(checklistItem, "BlinkText")) { el.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Sets opacity on all checklist items based on _currentIndex.
    /// Items at or below currentIndex are fully active; items above are locked (dimmed).
    /// The item AT currentIndex gets BlinkText attention only if it's unchecked.
    /// </summary>
    private void ApplyLockVisuals()
    {
        for (int i = 0; i < _orderedTags.Count; i++)
        {
            var tag = _orderedTags[i];
            var border = GetBorder(tag);
            if (border is null) { continue; }

            // Only the current item and stamped items are active; everything else is locked
            border.Opacity = i <= _currentIndex ? OpacityActive : OpacityLocked;

            // Attention blink: only on the current unchecked item
            bool isCurrent = i == _currentIndex && !_stampedItems.Contains(tag);
            foreach (var el in FindTaggedElements(border, "BlinkText"))
            {
                el.Visibility = isCurrent ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Sync header opacity with STBY BATT TEST
        SyncHeaderOpacity();
    }

    /// <summary>Sets the header opacity to match the STBY BATT TEST item.</summary>
    private void SyncHeaderOpacity()
    {
        // If no item carries this exact tag, the header's opacity is left as it is.
        int stbyTestIndex = _orderedTags.IndexOf("STBY BATT TEST");
        if (stbyTestIndex < 0) { return; }

        // Find the header border element (first Border child without tag)
        var header = ChecklistPanel.Children.OfType<Border>()
            .FirstOrDefault(b => string.IsNullOrEmpty(b.Tag?.ToString()));
        if (header is not null)
            header.Opacity = stbyTestIndex <= _currentIndex ? OpacityActive : OpacityLocked;
    }

    /// <summary>Gets the border element for a given item tag.</summary>
    private Border? GetBorder(string tag) =>
        ChecklistPanel.Children.OfType<Border>()
            .FirstOrDefault(b => b.Tag?.ToString() == tag);

    private void UpdateProgress()
    {
        int done = _stampedItems.Count;
        // A floor of 1 avoids dividing by zero. With no items the text reads "0 / 1", the ratio is
        // 0, and Next stays disabled.
        int total = _orderedTags.Count > 0 ? _orderedTags.Count : 1;
        double ratio = (double)done / total;

        // The track is the parent border; fill width = ratio * track width
        var track = ProgressFill.Parent as Border;
        if (track is not null)
            ProgressFill.Width = (track.ActualWidth * ratio);

        var color = ratio >= 1.0
            ? Color.FromRgb(76, 175, 80)    // green
            : ratio >= 0.5
                ? Color.FromRgb(255, 183, 77) // orange
                : Color.FromRgb(100, 181, 246); // blue
        ProgressColor.Color = color;
        ProgressText.Text = $"{done} / {total}";
        // Next unlocks only when every tagged item is stamped.
        SetNextButtonEnabled(done == total);
    }

    /// <summary>
    /// Sets explicit brushes for both states so the disabled look does not depend on the button's
    /// default disabled style.
    /// </summary>
    private void SetNextButtonEnabled(bool enabled)
    {
        NextBtn.IsEnabled = enabled;
        if (enabled)
        {
            NextBtn.Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(46, 125, 50), System.Windows.Media.Color.FromRgb(27, 94, 32), 0);
            NextBtn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
            NextBtn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
        }
        else
        {
            NextBtn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            NextBtn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            NextBtn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        }
    }

    /// <summary>
    /// Returns every item to unchecked with a red, visible LED. The reset also covers the untagged
    /// header Border, because the loop goes over all Borders.
    /// </summary>
    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        _stampedItems.Clear();
        _activeItems.Clear();
        _currentIndex = 0;

        foreach (var border in ChecklistPanel.Children.OfType<Border>())
        {
            var led = FindInVisualTree<Ellipse>(border);            if (led is not null)
            {
                led.Visibility = Visibility.Visible;
                led.Fill = new SolidColorBrush(DotRed);
            }

            foreach (var el in FindTaggedElements(border, "ChkCircle")) { el.Visibility = Visibility.Collapsed; }
            foreach (var el in FindTaggedElements(border, "ChkMark")) { el.Visibility = Visibility.Collapsed; }
            foreach (var el in FindTaggedElements(border, "BlinkText")) { el.Visibility = Visibility.Collapsed; }

            border.Background = new SolidColorBrush(BgDefault);
            border.BorderBrush = new SolidColorBrush(BorderDefault);
        }

        UpdateProgress();
        // With the index back at 0, this dims every item after the first and restores the blink on
        // the first item.
        ApplyLockVisuals();
    }

    // ── visual-tree tag finder ───────────────────────────────────────────────

    private static readonly Color DotRed = Color.FromArgb(0x8d, 0xDC, 0x32, 0x32);
    /// <summary>
    /// LED colour for active items; DotRed is the inactive LED colour, used by SetActivation and
    /// ResetButton_Click.
    /// </summary>
    private static readonly Color DotGreen = Color.FromArgb(0xBB, 0x4c, 0xAF, 0x50);
    /// <summary>
    /// Background and border colours for an item's default and active states, applied by
    /// SetActivation and reset.
    /// </summary>
    private static readonly Color BorderDefault = Color.FromArgb(20, 255, 255, 255);
    private static readonly Color BorderChecked = Color.FromArgb(64, 76, 175, 80);
    private static readonly Color BgDefault = Color.FromArgb(10, 255, 255, 255);
    private static readonly Color BgChecked = Color.FromArgb(18, 76, 175, 80);

    /// <summary>
    /// Walks the whole visual subtree depth-first and yields, lazily, each FrameworkElement whose
    /// Tag string equals tag. It also searches inside matched elements, so nested matches are
    /// returned too.
    /// </summary>
    private static IEnumerable<UIElement> FindTaggedElements(DependencyObject parent, string tag)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe && fe.Tag?.ToString() == tag) { yield return fe; }
            foreach (var found in FindTaggedElements(child, tag)) { yield return found; }
        }
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_nextNavigated) { return; }
        _nextNavigated = true;
        // The new overlay is shown before this window closes, and closing runs OnClosed, which
        // unhooks the bridge events.
        var next = new C172BeforeTakeoffOverlay();
        next.Show();
        Close();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_backNavigated) { return; }
        _backNavigated = true;
        // Reached from the Back button, or from the Back command when no item is stamped.
        var prev = new C172BeforeStartingEngineOverlay();
        prev.Show();
        Close();
    }
}
