/*
 * Provides a draggable calibration window for the roll axis, where sliders set curvature, a centre
 * deadzone and an edge deadzone, and a fourth slider sets an airborne multiplier. The constructor
 * loads the stored values into the fields and sliders, draws the preview graph, and subscribes to
 * CommandBridge so external Skip and Back commands can drive navigation. Each slider change
 * updates its field and redraws the canvas through DrawGraph, which plots the static ApplyCurve
 * function. Save writes the fields back to application settings. Back and Next open another
 * overlay and close this one, and closing removes the CommandBridge handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RenneRia.ClassSettings
{
    public partial class CruisingFlightCalibrationOverlay : Window, INotifyPropertyChanged
    {
        private const double DEFAULT_CURVATURE = 0.0;
        private const double DEFAULT_DEADZONE = 0.0;
        private const double DEFAULT_EDGE = 0.0;
        private const double DEFAULT_AIRBORNE_MULT = 0.0;
        /// <summary>
        /// Stroke colour used for the plotted roll curve.
        /// </summary>
        private static readonly Color RollColour = Color.FromRgb(0xCE, 0x93, 0xD8);

        private readonly int _sequence;

        /// <summary>
        /// Working copies of the three curve sliders in slider units (percent). DrawGraph and Save
        /// read these fields, not the sliders.
        /// </summary>
        private double _curvature    = DEFAULT_CURVATURE;
        private double _deadzone     = DEFAULT_DEADZONE;
        private double _edge         = DEFAULT_EDGE;
        /// <summary>
        /// While true, the three curve ValueChanged handlers return without touching the fields or
        /// redrawing.
        /// </summary>
        private bool   _suppressSliderEvents = false;

        public CruisingFlightCalibrationOverlay(int sequence = 0)
        {
            InitializeComponent();
            DataContext = this;
            _sequence = sequence;
            // Positioning runs before LoadSettings, so the window is already placed when the graph
            // is first drawn.
            PositionOverlay();
            LoadSettings();
            SetNextEnabled(true);
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }
        /// <summary>
        /// External commands are matched by exact string. Dispatcher.Invoke runs the click handler
        /// on the window's own thread, whichever thread raised the event.
        /// </summary>
        private void SkipPanelBox(string command) { if (command == "Skip") Dispatcher.Invoke(() => NextButton_Click(null, null)); }
        private void BackPanelBox(string command) { if (command == "Back") Dispatcher.Invoke(() => BackButton_Click(null, null)); }
        /// <summary>
        /// Detaches the handlers attached in the constructor, so a closed window no longer reacts
        /// to Skip or Back commands.
        /// </summary>
        protected override void OnClosed(EventArgs e) { CommandBridge.SkipPanelCheckBox -= SkipPanelBox; CommandBridge.BackPanelCheckBox -= BackPanelBox; base.OnClosed(e); }

        // ── Positioning ───────────────────────────────────────────────────────
        private void PositionOverlay()
        {
            // Uses the first non-primary screen if one exists and falls back to the primary screen
            // otherwise.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }
            var area = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in device pixels, so it is divided by the DPI scale to get WPF units,
            // and the window sits 20 units in from the bottom-right corner. For example, a right
            // edge of 3840 at scale 2.0 gives 1920 − Width − 20.
            Left = area.Right  / dpi.DpiScaleX - Width  - 20;
            Top  = area.Bottom / dpi.DpiScaleY - Height - 20;
        }

        // ── Window lifecycle ──────────────────────────────────────────────────
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["FadeIn"]).Begin(this);
        }

        /// <summary>
        /// Setting Height raises SizeChanged again. The 0.5 tolerance stops the handler from
        /// rewriting a height that is already close enough.
        /// </summary>
        private void RollGraphBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keep the graph square, sized to its width (capped at 120px).
            double size = Math.Min(RollGraphBorder.ActualWidth, 120);
            if (Math.Abs(RollGraphBorder.Height - size) > 0.5)
                RollGraphBorder.Height = size;
        }

        // ── Load / Save / Reset ───────────────────────────────────────────────
        private void LoadSettings()
        {
            var s = Properties.Settings.Default;
            _curvature = s.RollCurvature;
            _deadzone  = s.RollCenterDeadzone;
            _edge      = s.RollEdgeDeadzone;

            // With the guard set, each slider assignment leaves the fields at their exact stored
            // values. The graph is drawn once, at the end, rather than once per slider.
            _suppressSliderEvents = true;
            CurvatureSlider.Value = _curvature;
            DeadzoneSlider.Value  = _deadzone;
            EdgeSlider.Value      = _edge;
            _suppressSliderEvents = false;

            double mult = s.AirborneMultiplier;
            // A stored multiplier outside −2..2 falls back to the default of 0. This slider is not
            // covered by the guard, so its own handler also runs.
            AirborneMultiplierSlider.Value = mult >= -2.0 && mult <= 2.0 ? mult : DEFAULT_AIRBORNE_MULT;
            AirborneMultiplierValueLabel.Text = FormatMultiplier(AirborneMultiplierSlider.Value);

            RedrawRoll();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;
            s.RollCurvature       = _curvature;
            s.RollCenterDeadzone  = _deadzone;
            s.RollEdgeDeadzone    = _edge;
            // Rounded to one decimal so the saved value matches the label text.
            s.AirborneMultiplier  = Math.Round(AirborneMultiplierSlider.Value, 1);
            s.Save();

            // Gives visual feedback by fading opacity to 0.45 over 120 ms and then back, because
            // AutoReverse is set.
            var anim = new DoubleAnimation(1.0, 0.45, TimeSpan.FromMilliseconds(120))
                       { AutoReverse = true };
            SaveBtn.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // The fields and sliders are reset under the guard, so the graph is redrawn only once
            // below.
            _suppressSliderEvents = true;
            _curvature = DEFAULT_CURVATURE;
            _deadzone  = DEFAULT_DEADZONE;
            _edge      = DEFAULT_EDGE;
            CurvatureSlider.Value = DEFAULT_CURVATURE;
            DeadzoneSlider.Value  = DEFAULT_DEADZONE;
            EdgeSlider.Value      = DEFAULT_EDGE;
            AirborneMultiplierSlider.Value = DEFAULT_AIRBORNE_MULT;
            _suppressSliderEvents = false;
            // Sets the label explicitly to the default value.
            AirborneMultiplierValueLabel.Text = FormatMultiplier(DEFAULT_AIRBORNE_MULT);
            RedrawRoll();

            var anim = new DoubleAnimation(1.0, 0.40, TimeSpan.FromMilliseconds(120))
                       { AutoReverse = true };
            ResetBtn.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // ── Next button enable/disable ────────────────────────────────────────
        private void SetNextEnabled(bool enabled)
        {
            // Besides setting IsEnabled, swaps the colours: a blue gradient with white text when
            // enabled, faint translucent white when disabled.
            NextBtn.IsEnabled = enabled;
            if (enabled)
            {
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(0x15, 0x65, 0xC0), Color.FromRgb(0x0D, 0x47, 0xA1), 0.0);
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
                NextBtn.Foreground  = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            else
            {
                NextBtn.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
                NextBtn.Foreground  = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            }
        }

        // ── Slider events ─────────────────────────────────────────────────────
        private void CurvatureSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (_suppressSliderEvents) return; _curvature = e.NewValue; RedrawRoll(); }

        private void DeadzoneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (_suppressSliderEvents) return; _deadzone = e.NewValue; RedrawRoll(); }

        private void EdgeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (_suppressSliderEvents) return; _edge = e.NewValue; RedrawRoll(); }

        private void AirborneMultiplierSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Rounds to one decimal for display, so the label shows the value Save will store.
            double v = Math.Round(e.NewValue, 1);
            // ValueChanged can fire while XAML is still loading, before the label field has been
            // assigned.
            if (AirborneMultiplierValueLabel != null)
                AirborneMultiplierValueLabel.Text = FormatMultiplier(v);
        }

        private static string FormatMultiplier(double v)
        {
            // The 0.0001 threshold keeps zero unsigned. For example, 0.5 gives "+0.5×", 0 gives
            // "0.0×" and −1.2 gives "-1.2×", with the decimal separator taken from the current
            // culture.
            string prefix = v > 0.0001 ? "+" : "";
            return prefix + v.ToString("F1") + "×";
        }

        // ── Graph drawing ─────────────────────────────────────────────────────
        private void RollCanvas_SizeChanged(object s, SizeChangedEventArgs e) => RedrawRoll();

        private void RedrawRoll()
        {
            DrawGraph(RollCanvas, _curvature, _deadzone, _edge, RollColour);
        }

        // Single-axis graph drawer
        private static void DrawGraph(Canvas canvas, double curvature, double deadzone, double edge, Color curveColor)
        {
            // The canvas is cleared first, so a canvas smaller than 8 units ends up empty rather
            // than showing a stale plot.
            canvas.Children.Clear();
            double w = canvas.ActualWidth, h = canvas.ActualHeight;
            if (w < 8 || h < 8) return;
            // Plots inside the largest centred square, leaving a 3.5-unit margin on every side.
            // With a 120×120 canvas, gw is 113.
            double sz = Math.Min(w, h);
            double offsetX = (w - sz) / 2;
            double offsetY = (h - sz) / 2;
            double gw = sz - 7, gh = sz - 7;

            // Maps a normalised value in −1..1 to canvas coordinates, with y inverted so +1 is at
            // the top. For example, px(−1) = offsetX+3.5, px(0) = offsetX+60 and px(1) =
            // offsetX+116.5.
            Func<double, double> px = n => offsetX + 3.5 + ((n + 1) / 2) * gw;
            Func<double, double> py = n => offsetY + 3.5 + (1 - (n + 1) / 2) * gh;

            var rails    = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            var railsMid = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));

            // Draws both vertical and horizontal gridlines at −1, −0.5, 0, 0.5 and 1. The zero
            // lines are brighter and thicker.
            foreach (double v in new[] { -1.0, -0.5, 0.0, 0.5, 1.0 })
            {
                bool bold = v == 0;
                var c  = bold ? railsMid : rails;
                double t = bold ? 0.8 : 0.5;
                canvas.Children.Add(new Line { X1 = px(v), Y1 = offsetY + 3.5, X2 = px(v), Y2 = offsetY + 3.5 + gh,
                    Stroke = c, StrokeThickness = t });
                canvas.Children.Add(new Line { X1 = offsetX + 3.5, Y1 = py(v), X2 = offsetX + 3.5 + gw, Y2 = py(v),
                    Stroke = c, StrokeThickness = t });
            }

            // Axes
            var axesBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
            // The axes are drawn again over the zero gridlines with a stronger brush.
            canvas.Children.Add(new Line { X1 = offsetX + 3.5, Y1 = py(0), X2 = offsetX + 3.5 + gw, Y2 = py(0),
                Stroke = axesBrush, StrokeThickness = 0.8 });
            canvas.Children.Add(new Line { X1 = px(0), Y1 = offsetY + 3.5, X2 = px(0), Y2 = offsetY + 3.5 + gh,
                Stroke = axesBrush, StrokeThickness = 0.8 });

            // The sliders use percent, and both the band drawing and ApplyCurve expect fractions
            // of full deflection.
            double dzN  = deadzone / 100.0;
            double edgN = edge     / 100.0;
            double curvN = curvature / 100.0;

            // Center deadzone band
            if (dzN > 0.002)
            {
                // The red band spans inputs from −deadzone to +deadzone, where ApplyCurve returns
                // 0. It is drawn only above 0.2 percent.
                double x0 = px(-dzN), x1 = px(dzN);
                var rect = new Rectangle { Width = x1 - x0, Height = gh,
                    Fill = new SolidColorBrush(Color.FromArgb(34, 255, 85, 85)) };
                Canvas.SetLeft(rect, x0); Canvas.SetTop(rect, offsetY + 3.5);
                canvas.Children.Add(rect);
            }

            // Edge deadzone bands
            if (edgN > 0.002)
            {
                foreach (double side in new[] { -1.0, 1.0 })
                {
                    // The left band covers inputs −1 to −1+edge and the right band covers 1−edge
                    // to 1. These are the ranges where ApplyCurve saturates at ±1.
                    double start = side < 0 ? px(-1 + 0) : px(1 - edgN);
                    double end   = side < 0 ? px(-1 + edgN) : px(1);
                    var rect = new Rectangle { Width = Math.Abs(end - start), Height = gh,
                        Fill = new SolidColorBrush(Color.FromArgb(32, 255, 170, 0)) };
                    Canvas.SetLeft(rect, Math.Min(start, end)); Canvas.SetTop(rect, offsetY + 3.5);
                    canvas.Children.Add(rect);
                }
            }

            // Diagonal reference (linear curve)
            canvas.Children.Add(new Line
            {
                X1 = px(-1), Y1 = py(-1), X2 = px(1), Y2 = py(1),
                Stroke = new SolidColorBrush(Color.FromArgb(51, 170, 170, 255)),
                StrokeThickness = 1.0,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            });

            // Drawn curve
            var curvePath = new Polyline { Stroke = new SolidColorBrush(curveColor), StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round };
            // Samples 81 inputs evenly from −1 to 1 in steps of 0.025 and joins them into one
            // polyline.
            const int segments = 80;
            var pts = new PointCollection(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                double inputN   = -1.0 + 2.0 * i / segments;
                double outputN  = ApplyCurve(inputN, dzN, edgN, curvN);
                pts.Add(new Point(px(inputN), py(outputN)));
            }
            curvePath.Points = pts;
            canvas.Children.Add(curvePath);
        }

        // ── Curve math ────────────────────────────────────────────────────────
        public static double ApplyCurve(double inputN, double centerDZ, double edgeDZ, double curvature)
        {
            // Zero counts as positive, and the sign is reapplied at the end, so the curve is
            // symmetric about the origin.
            double sign = inputN >= 0 ? 1.0 : -1.0;
            double absN = Math.Abs(inputN);
            if (absN <= centerDZ) return 0.0;
            // The usable span lies between the two deadzones. If the deadzones leave nothing, any
            // input past the centre zone jumps straight to full output.
            double usable = 1.0 - centerDZ - edgeDZ;
            if (usable <= 0) return sign;
            // Rescales the span to 0..1 and caps it at 1 above the edge zone. For example, input
            // 0.5 with centre 0.1 and edge 0.1 gives usable 0.8 and linear 0.5, while input 0.95
            // gives 1.0625, which is capped to 1.
            double linear  = Math.Min((absN - centerDZ) / usable, 1.0);
            double blended;
            // Positive curvature blends towards x³, which softens the response near the centre.
            // For example, linear 0.5 at curvature 0.5 gives 0.25 + 0.0625 = 0.3125.
            if (curvature >= 0)
                blended = (1.0 - curvature) * linear + curvature * Math.Pow(linear, 3.0);
            else
            {
                // Negative curvature mirrors the cubic, so the response rises quickly near the
                // centre. For example, linear 0.5 at curvature −0.5 gives 1 − 0.25 − 0.0625 =
                // 0.6875.
                double k = Math.Abs(curvature);
                blended = 1.0 - (1.0 - k) * (1.0 - linear) - k * Math.Pow(1.0 - linear, 3.0);
            }
            // The result is clamped to 0..1 before the sign is reapplied, so the output always
            // stays within −1..1.
            return sign * Math.Max(0.0, Math.Min(1.0, blended));
        }

        public static int ApplyCurveToRaw(int rawValue, double centerDZPct, double edgeDZPct, double curvatureRaw)
        {
            // Treats ±16383 as full deflection and clamps values beyond it. For example, 20000
            // becomes 1.0 and returns 16383, and 8192 with zero deadzones and zero curvature comes
            // back as 8192.
            double normed  = Math.Max(-1.0, Math.Min(1.0, rawValue / 16383.0));
            double curved  = ApplyCurve(normed, centerDZPct / 100.0, edgeDZPct / 100.0, curvatureRaw / 100.0);
            return (int)Math.Round(curved * 16383.0);
        }

        // ── TextBox helpers ───────────────────────────────────────────────────
        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return moves focus to the next control. Escape rewrites the box from the first
            // Slider in the same parent Grid, as a rounded integer.
            if (sender is not TextBox box) return;
            if (e.Key == Key.Return)
            {
                box.MoveFocus(new System.Windows.Input.TraversalRequest(
                    System.Windows.Input.FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Restore the box text from the slider on Escape
                if (box.Parent is System.Windows.Controls.Grid grid)
                    foreach (UIElement el in grid.Children)
                        if (el is Slider s) { box.Text = ((int)Math.Round(s.Value)).ToString(); box.MoveFocus(
                    new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next)); break; }
                e.Handled = true;
            }
        }

        private void ValueBox_NumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (sender is not TextBox box) return;
            // A minus sign is accepted only at the start of the box and only once. Any other input
            // is rejected unless it consists entirely of digits.
            bool allowMinus = e.Text == "-" && box.CaretIndex == 0 && !box.Text.Contains("-");
            bool isDigit    = System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^\d+$");
            e.Handled = !(isDigit || allowMinus);
        }

        // ── Navigation ────────────────────────────────────────────────────────
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back and Next each open the adjacent overlay and then close this window. The Skip
            // and Back command handlers call these methods with null arguments.
            var w = new C172EnrouteClimbCruiseOverlay(null);
            w.Show();
            Close();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            var w = new C172BeforeLandingOverlay(null);
            w.Show();
            Close();
        }

        /// <summary>
        /// Pressing the left mouse button anywhere on the window starts a drag of the whole window.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
