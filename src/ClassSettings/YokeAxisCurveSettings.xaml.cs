/*
 * Provides a WPF window that edits the roll and pitch response curves and plots each on its own
 * canvas. Each curve is made of a center deadzone, an edge zone where output saturates, and a
 * blend between linear and cubic. Slider values are loaded from and written back to the
 * application settings as percentages and a 0–100 curvature number, and are divided by 100 only
 * when a curve is drawn or applied. A slider change relabels and redraws its axis, a canvas resize
 * redraws that canvas, and outside code can push live stick positions that redraw with a marker
 * dot. Each redraw rebuilds the canvas from scratch and is skipped until the canvas has real size,
 * so the first plot comes from the size-changed event after layout; the static ApplyCurve and
 * ApplyCurveToRaw hold the curve math and need no window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RenneRia.ClassSettings
{
    /// <summary>
    /// Settings window for the center/edge deadzone + soft-knee axis curve.
    /// Loads/saves to Properties.Settings.Default.
    /// 
    /// Curve model (per axis):
    ///   centerDZ  = center deadzone   (slider in %, symmetric around center)
    ///   edgeDZ    = edge deadzone     (slider in %, symmetric at both edges)
    ///   curvature = slider 0–100 (raw) → blend factor = raw / 100
    ///
    /// Output mapping:
    ///   if (|input| <= centerDZ) → 0
    ///   else n = (|input| - centerDZ) / (1 - centerDZ - edgeDZ)  clamped to 1
    ///   y = (1 - c) * n + c * n^3   (c = blend factor)
    /// </summary>
    public partial class YokeAxisCurveSettings : Window
    {
        /// <summary>
        /// Brushes are static and shared by every window instance; the roll and pitch graphs differ
        /// only in curve color and use the same grid and zone brushes.
        /// </summary>
        private static readonly Brush RollCurveColor = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7));  // light blue
        private static readonly Brush PitchCurveColor = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x65));  // salmon
        private static readonly Brush GridColor = new SolidColorBrush(Color.FromArgb(0x44, 0x3A, 0x3A, 0x6A));
        private static readonly Brush DeadzoneColor = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xCC, 0x00));
        private static readonly Brush SaturationColor = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0x44, 0x44));

        // Live dot state
        private double _rollLiveInput = 0;
        /// <summary>
        /// Last live positions pushed through UpdateLiveRollInput and UpdateLivePitchInput, kept so
        /// slider changes and resizes redraw the dot in the same place; a value of 0 means no dot
        /// is drawn.
        /// </summary>
        private double _pitchLiveInput = 0;
        /// <summary>
        /// Becomes true on the first size change that leaves a canvas at least 10 px each way and
        /// is never reset; until then live-input updates only store the value.
        /// </summary>
        private bool _graphsReady = false;

        public YokeAxisCurveSettings()
        {
            InitializeComponent();
            // Loading must follow InitializeComponent because it writes to named sliders that only
            // exist afterwards.
            LoadSettings();
        }

        // ─────────────────────────────────────────────────────────
        // LOAD / SAVE
        // ─────────────────────────────────────────────────────────

        private void LoadSettings()
        {
            var s = Properties.Settings.Default;
            // Stored values go straight into the sliders in display units, percent for deadzones
            // and 0–100 for curvature; any redraw this triggers is dropped by the size guard in
            // RedrawGraph.
            RollCenterDZSlider.Value = s.RollCenterDeadzone;
            RollEdgeDZSlider.Value = s.RollEdgeDeadzone;
            RollCurvatureSlider.Value = s.RollCurvature;
            PitchCenterDZSlider.Value = s.PitchCenterDeadzone;
            PitchEdgeDZSlider.Value = s.PitchEdgeDeadzone;
            PitchCurvatureSlider.Value = s.PitchCurvature;

            // Labels are refreshed explicitly because a slider whose stored value equals its
            // current value raises no ValueChanged.
            UpdateLabels();
            // NOTE: Do NOT redraw graphs here. Canvas not yet measured (ActualWidth=0).
            // GraphCanvas_SizeChanged fires after layout completes → RedrawGraph at that point.
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;
            // Values are saved in slider units, not fractions, so they can be passed unchanged to
            // ApplyCurveToRaw, which does its own /100 conversion.
            s.RollCenterDeadzone = RollCenterDZSlider.Value;
            s.RollEdgeDeadzone = RollEdgeDZSlider.Value;
            s.RollCurvature = RollCurvatureSlider.Value;
            s.PitchCenterDeadzone = PitchCenterDZSlider.Value;
            s.PitchEdgeDeadzone = PitchEdgeDZSlider.Value;
            s.PitchCurvature = PitchCurvatureSlider.Value;
            // Save persists the whole settings object, so any other pending setting changes are
            // written too.
            s.Save();

            MessageBox.Show("Axis curve settings saved successfully!",
                "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // All zeros give a straight 1:1 response with no deadzones and a linear curve.
            RollCenterDZSlider.Value = 0;
            RollEdgeDZSlider.Value = 0;
            RollCurvatureSlider.Value = 0;
            PitchCenterDZSlider.Value = 0;
            PitchEdgeDZSlider.Value = 0;
            PitchCurvatureSlider.Value = 0;
            var s = Properties.Settings.Default;
            // Unlike slider edits, which stay unsaved until SaveButton_Click, the reset values are
            // saved immediately and no message is shown.
            s.RollCenterDeadzone = 0; s.RollEdgeDeadzone = 0; s.RollCurvature = 0;
            s.PitchCenterDeadzone = 0; s.PitchEdgeDeadzone = 0; s.PitchCurvature = 0;
            s.Save();
        }

        // ─────────────────────────────────────────────────────────
        // EVENT HANDLERS
        // ─────────────────────────────────────────────────────────

        private void RollSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Any of the three roll sliders lands here; all labels are refreshed, but only the
            // roll graph is rebuilt, with the current live dot.
            UpdateLabels();
            RedrawGraph(RollGraphCanvas, RollCurveColor,
                RollCenterDZSlider.Value, RollEdgeDZSlider.Value,
                RollCurvatureSlider.Value, _rollLiveInput);
        }

        private void PitchSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLabels();
            RedrawGraph(PitchGraphCanvas, PitchCurveColor,
                PitchCenterDZSlider.Value, PitchEdgeDZSlider.Value,
                PitchCurvatureSlider.Value, _pitchLiveInput);
        }

        private void UpdateLabels()
        {
            // Deadzones show one decimal and a percent sign, such as 12.5%, and curvature a whole
            // number; the null checks let this run before a label element exists.
            if (RollCenterDZLabel != null) RollCenterDZLabel.Text = $"{RollCenterDZSlider.Value:F1}%";
            if (RollEdgeDZLabel != null) RollEdgeDZLabel.Text = $"{RollEdgeDZSlider.Value:F1}%";
            if (RollCurvatureLabel != null) RollCurvatureLabel.Text = $"{RollCurvatureSlider.Value:F0}";
            if (PitchCenterDZLabel != null) PitchCenterDZLabel.Text = $"{PitchCenterDZSlider.Value:F1}%";
            if (PitchEdgeDZLabel != null) PitchEdgeDZLabel.Text = $"{PitchEdgeDZSlider.Value:F1}%";
            if (PitchCurvatureLabel != null) PitchCurvatureLabel.Text = $"{PitchCurvatureSlider.Value:F0}";
        }

        // Graph canvas re-layout (e.g. window resize)
        private void GraphCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only redraw the canvas that actually changed size
            if (!(sender is Canvas changedCanvas)) return;
            // Skip if zero size (e.g. InitializeComponent ran before layout)
            if (changedCanvas.ActualWidth < 10 || changedCanvas.ActualHeight < 10) return;
            // The flag is set once either canvas is large enough; RedrawGraph repeats the size
            // check on every call, so an unsized canvas is still skipped.
            _graphsReady = true;
            // Redraw only the canvas that resized
            if (changedCanvas == RollGraphCanvas)
                RedrawGraph(RollGraphCanvas, RollCurveColor,
                    RollCenterDZSlider.Value, RollEdgeDZSlider.Value,
                    RollCurvatureSlider.Value, _rollLiveInput);
            else
                RedrawGraph(PitchGraphCanvas, PitchCurveColor,
                    PitchCenterDZSlider.Value, PitchEdgeDZSlider.Value,
                    PitchCurvatureSlider.Value, _pitchLiveInput);
        }

        // ─────────────────────────────────────────────────────────
        // GRAPH DRAWING
        // ─────────────────────────────────────────────────────────

        private void RedrawGraph(Canvas canvas, Brush curveColor,
            double centerDZPct, double edgeDZPct, double curvatureRaw, double liveInput)
        {
            // Deadzone and curvature arguments arrive in slider units and are converted below;
            // liveInput is already in [-1, 1].
            if (canvas == null) return;
            // Guard: skip until canvas is properly laid out
            if (canvas.ActualWidth < 10 || canvas.ActualHeight < 10) return;

            // Every redraw rebuilds all child elements; without clearing, shapes from earlier
            // redraws would pile up.
            canvas.Children.Clear();

            double W = canvas.ActualWidth;
            double H = canvas.ActualHeight;
            // A 10 px margin on each side; a 220 × 120 canvas gives a 200 × 100 plot area.
            double pad = 10;
            double plotW = W - pad * 2;
            double plotH = H - pad * 2;

            // Map normalized [-1,1] to canvas coords
            Func<double, double> toX = n => pad + (n + 1.0) / 2.0 * plotW;
            // With pad 10 and plotW 200, toX(0) = 110; toY(1) = 10 is the top edge and toY(-1) the
            // bottom, because screen Y grows downward.
            Func<double, double> toY = n => pad + (1.0 - (n + 1.0) / 2.0) * plotH; // Y inverted

            // For example, a curvature slider at 50 becomes a 0.5 blend between linear and cubic.
            double curvatureExp = curvatureRaw / 100.0;  // 0..1
            double centerDZ = centerDZPct / 100.0;
            double edgeDZ = edgeDZPct / 100.0;

            // ── Grid ──────────────────────────────────────────────
            DrawGrid(canvas, toX, toY, pad, W, H);

            // ── Deadzone fills (around center, and at both edges) ──
            if (centerDZ > 0)
            {
                // The band covers inputs from -centerDZ to centerDZ, where ApplyCurve returns 0;
                // at 10% it is 0.1 × plotW, or 20 px for plotW 200.
                double x1 = toX(-centerDZ);
                double x2 = toX(centerDZ);
                var rect = new Rectangle { Width = x2 - x1, Height = plotH, Fill = DeadzoneColor };
                Canvas.SetLeft(rect, x1); Canvas.SetTop(rect, pad);
                canvas.Children.Add(rect);
            }

            if (edgeDZ > 0)
            {
                // Left saturation zone
                double xA = toX(-1.0);
                // Each edge band is edgeDZ wide in input units and covers inputs that ApplyCurve
                // maps to full output; edgeDZ 0.1 with plotW 200 gives 10 px bands.
                double xB = toX(-1.0 + edgeDZ);
                // Right saturation zone
                double xC = toX(1.0 - edgeDZ);
                double xD = toX(1.0);
                var rectL = new Rectangle { Width = xB - xA, Height = plotH, Fill = SaturationColor };
                Canvas.SetLeft(rectL, xA); Canvas.SetTop(rectL, pad);
                canvas.Children.Add(rectL);

                var rectR = new Rectangle { Width = xD - xC, Height = plotH, Fill = SaturationColor };
                Canvas.SetLeft(rectR, xC); Canvas.SetTop(rectR, pad);
                canvas.Children.Add(rectR);
            }

            // ── Curve ─────────────────────────────────────────────
            var poly = new Polyline { Stroke = curveColor, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            // 200 steps give 201 points from -1 to 1 in 0.01 increments, both ends included.
            const int STEPS = 200;
            for (int i = 0; i <= STEPS; i++)
            {
                double normIn = -1.0 + 2.0 * i / STEPS;
                double normOut = ApplyCurve(normIn, centerDZ, edgeDZ, curvatureExp);
                double cx = toX(normIn);
                double cy = toY(normOut);
                poly.Points.Add(new Point(cx, cy));
            }
            canvas.Children.Add(poly);

            // ── Reference diagonal (ideal 1:1) ──
            var refLine = new Line
            {
                X1 = toX(-1), Y1 = toY(-1),
                X2 = toX(1), Y2 = toY(1),
                Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0xAA, 0xAA, 0xFF)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            };
            // The dashed 1:1 line is added after the curve, so it draws over it; with no deadzones
            // and zero curvature the two coincide.
            canvas.Children.Add(refLine);

            // ── Live input dot ──
            if (Math.Abs(liveInput) > 0.001)
            {
                // The dot is drawn only when |liveInput| > 0.001, so a centered stick shows no
                // marker, and its height uses the same ApplyCurve call as the plotted curve so it
                // lands on the line.
                double dotX = toX(liveInput);
                double dotYOut = toY(ApplyCurve(liveInput, centerDZ, edgeDZ, curvatureExp));

                // Vertical guide line from top to bottom at dot X
                var vLine = new Line
                {
                    X1 = dotX, Y1 = pad, X2 = dotX, Y2 = pad + plotH,
                    Stroke = new SolidColorBrush(Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF)),
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 2, 3 }
                };
                canvas.Children.Add(vLine);

                var dot = new Ellipse { Width = 8, Height = 8, Fill = curveColor };
                // The 8 px ellipse is offset by half its size so its center sits on (dotX,
                // dotYOut).
                Canvas.SetLeft(dot, dotX - 4); Canvas.SetTop(dot, dotYOut - 4);
                canvas.Children.Add(dot);
            }

            // ── Labels ────────────────────────────────────────────
            DrawLabel(canvas, "−100%", toX(-1) + 2, pad + plotH - 14, 10);
            // Labels are added last so they draw above everything else, at fixed pixel offsets
            // from the plot corners.
            DrawLabel(canvas, "+100%", toX(1) - 30, pad + plotH - 14, 10);
            DrawLabel(canvas, "OUT", pad + 2, pad + 2, 9);
            DrawLabel(canvas, "IN", pad + plotW - 14, pad + plotH - 14, 9);
        }

        /// <summary>
        /// The plot size is recomputed from W, H and pad with the same formula RedrawGraph uses,
        /// which keeps the grid aligned with the curve.
        /// </summary>
        private void DrawGrid(Canvas canvas, Func<double, double> toX, Func<double, double> toY,
            double pad, double W, double H)
        {
            double plotW = W - pad * 2;
            double plotH = H - pad * 2;

            // Grid lines at -1, -0.5, 0, 0.5, 1
            double[] steps = { -1, -0.5, 0, 0.5, 1 };
            foreach (double v in steps)
            {
                // Vertical
                double x = toX(v);
                // Lines at 0 are 1.2 px and the others 0.6 px, which marks the zero axes.
                var vl = new Line { X1 = x, Y1 = pad, X2 = x, Y2 = pad + plotH, Stroke = GridColor, StrokeThickness = v == 0 ? 1.2 : 0.6 };
                canvas.Children.Add(vl);
                // Horizontal
                double y = toY(v);
                var hl = new Line { X1 = pad, Y1 = y, X2 = pad + plotW, Y2 = y, Stroke = GridColor, StrokeThickness = v == 0 ? 1.2 : 0.6 };
                canvas.Children.Add(hl);
            }

            // Border
            var border = new Rectangle { Width = plotW, Height = plotH, Stroke = new SolidColorBrush(Color.FromArgb(0x55, 0x3A, 0x3A, 0x6A)), StrokeThickness = 1, Fill = Brushes.Transparent };
            // The transparent fill outlines the plot area without hiding the grid lines added
            // before it.
            Canvas.SetLeft(border, pad); Canvas.SetTop(border, pad);
            canvas.Children.Add(border);
        }

        private void DrawLabel(Canvas canvas, string text, double x, double y, double fontSize)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromArgb(0x77, 0xAA, 0xAA, 0xCC)),
                FontSize = fontSize,
                FontFamily = new FontFamily("Segoe UI")
            };
            Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
            canvas.Children.Add(tb);
        }

        // ─────────────────────────────────────────────────────────
        // CURVE MATH
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Apply center/edge deadzone + soft-knee curve to a normalized [-1, 1] input.
        /// Returns a normalized [-1, 1] output.
        /// </summary>
        /// <param name="inputN">Normalized stick input [-1, 1]</param>
        /// <param name="centerDZ">Center deadzone fraction</param>
        /// <param name="edgeDZ">Edge deadzone fraction</param>
        /// <param name="curvature">Curvature blend factor [0, 1]: 0 = linear, 1 = cubic</param>
        public static double ApplyCurve(double inputN, double centerDZ, double edgeDZ, double curvature)
        {
            // The sign is taken first and reapplied at the end, so negative inputs mirror the
            // positive half; an input of 0 counts as positive but returns 0 at the deadzone check.
            double sign = inputN >= 0 ? 1 : -1;
            double absIn = Math.Abs(inputN);

            // Center deadzone clamp
            if (absIn <= centerDZ) return 0;

            // Rescale to [0, 1] after center deadzone clamp; plateau begins at (1 - edgeDZ)
            double effPlateau = 1.0 - centerDZ - edgeDZ;   // total correctable range between edges
            // When the zones meet or overlap, such as centerDZ 0.6 and edgeDZ 0.4, any input
            // outside the center zone jumps straight to full output.
            if (effPlateau <= 0) return sign * 1.0;           // entire range is deadzone on both sides

            // n ∈ [0,1] position within the usable range
            double n = (absIn - centerDZ) / effPlateau;
            // With centerDZ 0.1, edgeDZ 0.1 and input 0.5, effPlateau is 0.8 and n = 0.4 / 0.8 =
            // 0.5; inputs of 0.9 or more reach n = 1 and stay there, which gives the edge
            // saturation.
            n = Math.Min(n, 1.0);

            // Apply curvature as a blend: y = lerp(n, n^3, curv).
            // curvature=0 → linear, curvature=1 → cubic (very smooth soft-knee)
            double y = (1.0 - Math.Abs(curvature)) * n + Math.Abs(curvature) * n * n * n;
            // For negative curvature, mirror the knee toward the edge
            if (curvature < 0)
            {
                // Continuing that example with curvature 0.5, the blend above gives y = 0.25 +
                // 0.0625 = 0.3125. A negative blend mirrors the knee: curvature -1 with n 0.5
                // gives y = 1 − 0.125 = 0.875, steep near center and flat near full output.
                y = 1.0 - (1.0 - Math.Abs(curvature)) * (1.0 - n)
                    - Math.Abs(curvature) * Math.Pow(1.0 - n, 3);
            }

            // Clamping to [0, 1] before the sign is restored keeps the result in [-1, 1] for any
            // blend factor.
            return sign * Math.Max(0, Math.Min(1, y));
        }

        /// <summary>
        /// Convenience: convert a raw (-16383..16383) axis value to curved output.
        /// </summary>
        public static int ApplyCurveToRaw(int rawValue, double centerDZPct, double edgeDZPct, double curvatureRaw)
        {
            // Raw values are divided by 16383 and clamped, so 8192 becomes about 0.5 and anything
            // beyond ±16383 counts as full deflection; with all settings at zero, 8192 comes back
            // as 8192 after rounding.
            double n = Math.Max(-1.0, Math.Min(1.0, rawValue / 16383.0));
            double centerDZ = centerDZPct / 100.0;
            double edgeDZ = edgeDZPct / 100.0;
            // Settings are taken in slider units, as SaveButton_Click stores them, and get the
            // same /100 conversion that RedrawGraph uses.
            double curvatureExp = curvatureRaw / 100.0;
            double outN = ApplyCurve(n, centerDZ, edgeDZ, curvatureExp);
            return (int)Math.Round(outN * 16383.0);
        }

        // ─────────────────────────────────────────────────────────
        // LIVE INPUT UPDATE
        // ─────────────────────────────────────────────────────────

        /// <param name="normalizedInput">Normalized stick axis [-1, 1]: X for roll, Y for pitch</param>
        public void UpdateLiveRollInput(double normalizedInput)
        {
            // The value is stored even before the graphs are ready, so the first size-driven
            // redraw shows it; each later call rebuilds the whole roll canvas.
            _rollLiveInput = normalizedInput;
            if (_graphsReady)
                RedrawGraph(RollGraphCanvas, RollCurveColor,
                    RollCenterDZSlider.Value, RollEdgeDZSlider.Value,
                    RollCurvatureSlider.Value, _rollLiveInput);
        }

        /// <param name="normalizedInput">Normalized stick axis [-1, 1]</param>
        public void UpdateLivePitchInput(double normalizedInput)
        {
            // Same as the roll method, for pitch; it touches sliders and a canvas, so it has to
            // run on the window's UI thread.
            _pitchLiveInput = normalizedInput;
            if (_graphsReady)
                RedrawGraph(PitchGraphCanvas, PitchCurveColor,
                    PitchCenterDZSlider.Value, PitchEdgeDZSlider.Value,
                    PitchCurvatureSlider.Value, _pitchLiveInput);
        }

        // ─────────────────────────────────────────────────────────
        // CHROME HANDLERS
        // ─────────────────────────────────────────────────────────

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click returns without dragging; otherwise the window follows the mouse
            // while the left button stays down.
            if (e.ClickCount == 2) return;
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The opening animation is optional; if the resources lack the key, the window shows
            // without it.
            if (Resources.Contains("OpenAnimation"))
            {
                var anim = (Storyboard)Resources["OpenAnimation"];
                anim.Begin(this);
            }
        }
    }
}
