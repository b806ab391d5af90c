/*
 * Edits the center deadzone, edge deadzone and curvature of three axes with sliders, and plots
 * each axis's response curve live: yaw two-sided, left and right one-sided. Slider values are read
 * from application settings when the window is built and written back only when Save is clicked;
 * Reset just zeroes the sliders. Each slider change refreshes that axis's labels and redraws its
 * canvas, and the SizeChanged handler redraws all three. The curves come from the same math
 * exposed as ApplyCurveToRaw, which maps a raw value in ±16383 through the deadzones and
 * curvature.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenneRia.ClassSettings
{
    public partial class RudderAxisCurveSettings : Window
    {
        /// <summary>
        /// Keys that select which axis UpdateLabels refreshes; they only need to match the case
        /// labels in that switch.
        /// </summary>
        private const string AxisYaw = "yaw";
        private const string AxisLeft = "left";
        private const string AxisRight = "right";

        // Neon axis colours — one per axis
        private static readonly Color YawColor = Color.FromRgb(0x4F, 0xC3, 0xF7);   // sky blue
        private static readonly Color LeftColor = Color.FromRgb(0xFF, 0x8A, 0x65);  // orange
        private static readonly Color RightColor = Color.FromRgb(0x69, 0xF0, 0xAE); // mint

        public RudderAxisCurveSettings()
        {
            InitializeComponent();
            // Sliders are set before the window is loaded, so their ValueChanged handlers return
            // early; labels are refreshed explicitly at the end of LoadSavedSettings, and graphs
            // wait for Window_Loaded.
            LoadSavedSettings();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var storyboard = (Storyboard)Resources["OpenAnimation"];
            storyboard.Begin(this);
            // Queued at Loaded priority so it runs after this handler, once layout has sized the
            // canvases; DrawGraph skips any canvas under 4 px, so an earlier draw would leave them
            // empty.
            Dispatcher.InvokeAsync(RedrawAllGraphs, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ── Dragging ──
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        // ── Load / Save ──
        private void LoadSavedSettings()
        {
            var s = Properties.Settings.Default;
            YawCenterDZSlider.Value = s.RudYawCenterDeadzone;
            YawEdgeDZSlider.Value = s.RudYawEdgeDeadzone;
            YawCurvatureSlider.Value = s.RudYawCurvature;
            LeftCenterDZSlider.Value = s.RudLeftCenterDeadzone;
            LeftEdgeDZSlider.Value = s.RudLeftEdgeDeadzone;
            LeftCurvatureSlider.Value = s.RudLeftCurvature;
            RightCenterDZSlider.Value = s.RudRightCenterDeadzone;
            RightEdgeDZSlider.Value = s.RudRightEdgeDeadzone;
            RightCurvatureSlider.Value = s.RudRightCurvature;
            RefreshAllLabels();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var s = Properties.Settings.Default;
            s.RudYawCenterDeadzone = YawCenterDZSlider.Value;
            s.RudYawEdgeDeadzone = YawEdgeDZSlider.Value;
            s.RudYawCurvature = YawCurvatureSlider.Value;
            s.RudLeftCenterDeadzone = LeftCenterDZSlider.Value;
            s.RudLeftEdgeDeadzone = LeftEdgeDZSlider.Value;
            s.RudLeftCurvature = LeftCurvatureSlider.Value;
            s.RudRightCenterDeadzone = RightCenterDZSlider.Value;
            s.RudRightEdgeDeadzone = RightEdgeDZSlider.Value;
            s.RudRightCurvature = RightCurvatureSlider.Value;
            // The only place slider values are written back, so slider moves and Reset are lost
            // unless saved.
            s.Save();

            MessageBox.Show(
                "Rudder axis curve settings saved.",
                "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment raises that axis's ValueChanged handler, which redraws its graph and
            // labels; nothing is persisted here.
            YawCenterDZSlider.Value = 0; YawEdgeDZSlider.Value = 0; YawCurvatureSlider.Value = 0;
            LeftCenterDZSlider.Value = 0; LeftEdgeDZSlider.Value = 0; LeftCurvatureSlider.Value = 0;
            RightCenterDZSlider.Value = 0; RightEdgeDZSlider.Value = 0; RightCurvatureSlider.Value = 0;
        }

        // ── Slider → label + graph ──
        private void YawSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips events raised while slider values are set during construction, before the
            // canvases have a size.
            if (!IsLoaded) return;
            UpdateLabels(AxisYaw);
            // Yaw is plotted two-sided through ApplyCurveToRaw; the left and right axes below use
            // the one-sided curve.
            DrawGraph(YawGraphCanvas, YawCenterDZSlider.Value, YawEdgeDZSlider.Value, YawCurvatureSlider.Value, YawColor, bipolar: true);
        }

        private void LeftSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded) return;
            UpdateLabels(AxisLeft);
            DrawGraph(LeftGraphCanvas, LeftCenterDZSlider.Value, LeftEdgeDZSlider.Value, LeftCurvatureSlider.Value, LeftColor, bipolar: false);
        }

        private void RightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded) return;
            UpdateLabels(AxisRight);
            DrawGraph(RightGraphCanvas, RightCenterDZSlider.Value, RightEdgeDZSlider.Value, RightCurvatureSlider.Value, RightColor, bipolar: false);
        }

        private void GraphCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded) return;
            RedrawAllGraphs();
        }

        // ── Label updates ──
        private void RefreshAllLabels()
        {
            UpdateLabels(AxisYaw);
            UpdateLabels(AxisLeft);
            UpdateLabels(AxisRight);
        }

        private void UpdateLabels(string axis)
        {
            // An axis string outside the switch updates nothing. Deadzones show one decimal and a
            // percent sign, curvature a whole number.
            switch (axis)
            {
                case AxisYaw:
                    YawCenterDZLabel.Text = $"{YawCenterDZSlider.Value:F1}%";
                    YawEdgeDZLabel.Text = $"{YawEdgeDZSlider.Value:F1}%";
                    YawCurvatureLabel.Text = $"{YawCurvatureSlider.Value:F0}";
                    break;
                case AxisLeft:
                    LeftCenterDZLabel.Text = $"{LeftCenterDZSlider.Value:F1}%";
                    LeftEdgeDZLabel.Text = $"{LeftEdgeDZSlider.Value:F1}%";
                    LeftCurvatureLabel.Text = $"{LeftCurvatureSlider.Value:F0}";
                    break;
                case AxisRight:
                    RightCenterDZLabel.Text = $"{RightCenterDZSlider.Value:F1}%";
                    RightEdgeDZLabel.Text = $"{RightEdgeDZSlider.Value:F1}%";
                    RightCurvatureLabel.Text = $"{RightCurvatureSlider.Value:F0}";
                    break;
            }
        }

        // ── Graph drawing ──

        private void RedrawAllGraphs()
        {
            DrawGraph(YawGraphCanvas, YawCenterDZSlider.Value, YawEdgeDZSlider.Value, YawCurvatureSlider.Value, YawColor, bipolar: true);
            DrawGraph(LeftGraphCanvas, LeftCenterDZSlider.Value, LeftEdgeDZSlider.Value, LeftCurvatureSlider.Value, LeftColor, bipolar: false);
            DrawGraph(RightGraphCanvas, RightCenterDZSlider.Value, RightEdgeDZSlider.Value, RightCurvatureSlider.Value, RightColor, bipolar: false);
        }

        /// <summary>
        /// Draws a response curve graph on the given canvas.
        /// bipolar=true: X axis from -100% to +100%, uses the +-16383 raw formula.
        /// bipolar=false: X axis from 0% to 100%, unipolar curve.
        /// </summary>
        private static void DrawGraph(Canvas canvas,
            double centerDZ, double edgeDZ, double curvature,
            Color axisColor, bool bipolar)
        {
            // Clearing first makes every call a full redraw, so repeated slider events do not
            // stack old shapes. Children are added back to front: grid, shading, dashed reference,
            // then the curve on top.
            canvas.Children.Clear();
            double w = canvas.ActualWidth;
            double h = canvas.ActualHeight;
            if (w < 4 || h < 4) return;

            DrawGridLines(canvas, w, h, bipolar);
            DrawDeadzoneShading(canvas, w, h, centerDZ, edgeDZ, axisColor, bipolar);
            DrawReferenceLine(canvas, w, h);

            // Draw the response curve
            var polyline = new Polyline
            {
                Stroke = new SolidColorBrush(axisColor),
                StrokeThickness = 2.0,
                StrokeLineJoin = PenLineJoin.Round
            };

            // 201 samples across the input range; i runs to 200 inclusive so both ends are
            // plotted.
            for (int i = 0; i <= 200; i++)
            {
                double normIn;
                double screenX, screenY;

                if (bipolar)
                {
                    // X: -100% to +100%
                    normIn = -1.0 + 2.0 * i / 200.0;
                    // Goes through the integer raw path, so the plot shows ApplyCurveToRaw's
                    // truncation and rounding; i=150 gives normIn 0.5 and rawIn 8191.
                    int rawIn = (int)(normIn * 16383.0);
                    int rawOut = ApplyCurveToRaw(rawIn, centerDZ, edgeDZ, curvature, unipolar: false);
                    double normOut = rawOut / 16383.0;

                    screenX = ((normIn + 1.0) / 2.0) * w;
                    // WPF's Y grows downward, so output is flipped: normOut +1 maps to the top and
                    // -1 to the bottom; i=100 gives normIn 0 at x = w/2.
                    screenY = (1.0 - ((normOut + 1.0) / 2.0)) * h;
                }
                else
                {
                    normIn = i / 200.0;
                    double normOut = ApplyCurveUnipolar(normIn, centerDZ, edgeDZ, curvature);

                    screenX = normIn * w;
                    screenY = (1.0 - normOut) * h;
                }

                polyline.Points.Add(new Point(screenX, screenY));
            }

            canvas.Children.Add(polyline);
        }

        private static void DrawGridLines(Canvas canvas, double w, double h, bool bipolar)
        {
            var brush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
            // Three vertical and three horizontal lines at quarter divisions; the borders
            // themselves are not drawn.
            for (int i = 1; i < 4; i++)
            {
                double x = w * i / 4.0;
                canvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = h, Stroke = brush, StrokeThickness = 0.5 });
            }
            for (int i = 1; i < 4; i++)
            {
                double y = h * i / 4.0;
                canvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = w, Y2 = y, Stroke = brush, StrokeThickness = 0.5 });
            }

            // Center lines
            if (bipolar)
            {
                // The brighter cross overdraws the middle quarter lines to mark zero input and
                // zero output.
                var centerBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
                canvas.Children.Add(new Line { X1 = w / 2, Y1 = 0, X2 = w / 2, Y2 = h, Stroke = centerBrush, StrokeThickness = 1.0 });
                canvas.Children.Add(new Line { X1 = 0, Y1 = h / 2, X2 = w, Y2 = h / 2, Stroke = centerBrush, StrokeThickness = 1.0 });
            }
        }

        private static void DrawReferenceLine(Canvas canvas, double w, double h)
        {
            var brush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            // This dashed diagonal from bottom-left to top-right is the unmodified linear response
            // in both modes, for comparison with the curve.
            canvas.Children.Add(new Line
            {
                X1 = 0,
                Y1 = h,
                X2 = w,
                Y2 = 0,
                Stroke = brush,
                StrokeThickness = 1.0,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            });
        }

        private static void DrawDeadzoneShading(Canvas canvas, double w, double h,
            double centerDZ, double edgeDZ, Color axisColor, bool bipolar)
        {
            // Alpha 25 of 255 keeps the bands faint so the grid and curve stay visible through
            // them.
            var fill = new SolidColorBrush(Color.FromArgb(25, axisColor.R, axisColor.G, axisColor.B));

            double cdzFrac = centerDZ / 100.0;
            double edzFrac = edgeDZ / 100.0;

            if (bipolar)
            {
                if (cdzFrac > 0)
                {
                    // On the bipolar graph the full width spans two units (-1..+1), so each side's
                    // deadzone band is cdzFrac*w/2. This rectangle uses that width on each side of
                    // the centre.
                    double cdzPx = cdzFrac * w / 2.0;
                    // Example: centerDZ 10 on w 400 gives cdzPx 20, so a 40 px band from x=180 to
                    // x=220.
                    var rect = new Rectangle { Width = cdzPx * 2, Height = h, Fill = fill };
                    canvas.Children.Add(rect);
                    Canvas.SetLeft(rect, w / 2.0 - cdzPx);
                }
                if (edzFrac > 0)
                {
                    // Each edge band covers edzFrac of one half; edgeDZ 10 on w 400 shades 20 px
                    // at each end.
                    double edzPx = edzFrac * w / 2.0;
                    var left = new Rectangle { Width = edzPx, Height = h, Fill = fill };
                    canvas.Children.Add(left);
                    Canvas.SetLeft(left, 0);
                    var right = new Rectangle { Width = edzPx, Height = h, Fill = fill };
                    canvas.Children.Add(right);
                    Canvas.SetLeft(right, w - edzPx);
                }
            }
            else
            {
                if (cdzFrac > 0)
                {
                    // One-sided axes have zero at the left, so the center deadzone starts at x=0
                    // and the edge deadzone sits at the right.
                    var rect = new Rectangle { Width = cdzFrac * w, Height = h, Fill = fill };
                    canvas.Children.Add(rect);
                    Canvas.SetLeft(rect, 0);
                }
                if (edzFrac > 0)
                {
                    double edzPx = edzFrac * w;
                    var rect = new Rectangle { Width = edzPx, Height = h, Fill = fill };
                    canvas.Children.Add(rect);
                    Canvas.SetLeft(rect, w - edzPx);
                }
            }
        }

        // ── Curve math helpers ──

        /// <summary>
        /// Unipolar curve: normIn [0,1] -> normOut [0,1].
        /// CenterDZ and EdgeDZ describe the active zone (0 output up to CenterDZ, full output above 1 - EdgeDZ).
        /// Curvature: positive sharpens (power > 1), negative softens (power < 1).
        /// </summary>
        private static double ApplyCurveUnipolar(double normIn, double centerDZ, double edgeDZ, double curvature)
        {
            double cdzFrac = centerDZ / 100.0;
            double edzFrac = edgeDZ / 100.0;

            // Inputs at or below the center deadzone, including any negative input, give zero.
            if (normIn <= cdzFrac) return 0.0;

            double activeRange = 1.0 - cdzFrac - edzFrac;
            double remapped;
            // When the two deadzones cover the whole range, anything past the center deadzone
            // jumps straight to full output.
            if (activeRange <= 0) remapped = 1.0;
            else
            {
                // Example: centerDZ 10, edgeDZ 10 and normIn 0.5 give activeRange 0.8 and remapped
                // 0.5; inputs inside the edge deadzone exceed 1 and are capped.
                remapped = (normIn - cdzFrac) / activeRange;
                if (remapped > 1.0) remapped = 1.0;
            }

            // Power transfer: curvature 0 -> power 1 (linear).
            // curvature positive -> decreases output at small inputs (gentler low end)
            // curvature negative -> increases output at small inputs (sharper low end)
            double power;
            if (curvature >= 0) power = 1.0 + (curvature / 100.0) * 2.0;    // 0..100 → 1..3
            else power = 1.0 / (1.0 + (-curvature / 100.0) * 2.0);    // 0..-100 → 1..1/3

            // Curvature 50 gives power 2, so remapped 0.5 becomes 0.25; curvature -50 gives power
            // 0.5 and about 0.707. Any power leaves 0 and 1 unchanged.
            double output = Math.Pow(remapped, power);
            output = Math.Max(0.0, Math.Min(1.0, output));
            return output;
        }

        /// <summary>
        /// Applies per-axis deadzones and curvature to a raw axis value
        /// in the ±16383 range. Unipolar axes use the power curve;
        /// bipolar axes use a cubic blend on the magnitude.
        /// </summary>
        public static int ApplyCurveToRaw(int rawValue,
            double centerDZ, double edgeDZ, double curvature, bool unipolar = false)
        {
            // Backward compat: any axis whose settings are fully zero gets
            // the rawValue back unchanged.
            if (centerDZ == 0 && edgeDZ == 0 && curvature == 0)
                return rawValue;
            // Past the all-zero shortcut, negative raw values become zero here because they fall
            // under the center deadzone check.
            if (unipolar)
            {
                double normIn = rawValue / 16383.0;
                double normOut = ApplyCurveUnipolar(normIn, centerDZ, edgeDZ, curvature);
                // Rounded to the nearest raw step, so output lies in 0..16383.
                return (int)Math.Round(normOut * 16383.0);
            }
            else
            {
                // Bipolar curve: deadzones apply to the magnitude, the sign is
                // kept, and Curvature blends the linear response with a cubic.
                double normIn = rawValue / 16383.0;
                // The sign is reapplied at the end, so negative inputs mirror positive ones.
                double signIn = normIn >= 0 ? 1.0 : -1.0;
                double absIn = Math.Abs(normIn);

                double cdzFrac = centerDZ / 100.0;
                double edzFrac = edgeDZ / 100.0;

                // Deadzones act on magnitude, so centerDZ 10 zeroes everything from about -1638 to
                // +1638.
                if (absIn <= cdzFrac) return 0;

                double activeRange = 1.0 - cdzFrac - edzFrac;
                double remapped;
                if (activeRange <= 0) remapped = 1.0;
                else
                {
                    remapped = (absIn - cdzFrac) / activeRange;
                    if (remapped > 1.0) remapped = 1.0;
                }

                double curvFrac = curvature / 100.0;
                // Curvature 100 turns remapped 0.5 into 0.125, and -100 turns it into 0.875.
                // Negative curvature can exceed 1 before the clamp: -100 at remapped 0.8 gives
                // 1.088, so the output saturates early.
                double output = remapped + curvFrac * (remapped * remapped * remapped - remapped);
                output = Math.Max(0.0, Math.Min(1.0, output));

                // Example: rawValue -8192 with no deadzones and curvature 100 gives output about
                // 0.125, returned as -2048.
                return (int)Math.Round(signIn * output * 16383.0);
            }
        }
    }
}
