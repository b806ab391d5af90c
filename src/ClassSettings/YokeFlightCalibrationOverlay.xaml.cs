/*
 * A WPF window for editing the response curves of two yoke axes, roll and pitch, along with two
 * scalar latch sliders and a pitch centre trim. At construction, saved settings are copied into
 * per-axis arrays. Clicking a graph selects an axis, and the shared curvature, dead zone and edge
 * sliders then read and write that axis's array slots. Each change redraws the axis graph, which
 * DrawGraph builds by sampling ApplyCurve. Save writes the arrays and sliders back to settings.
 * Back and Next move to neighbouring overlays, and Next hands control back to the takeoff
 * checklist when that checklist opened this window.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RenneRia.ClassSettings
{
    public partial class YokeFlightCalibrationOverlay : Window, INotifyPropertyChanged
    {
        // ----------------------------------------------------------------
        // AXIS CONSTANTS
        // ----------------------------------------------------------------
        private const int AXIS_ROLL = 0;
        /// <summary>
        /// These axis values double as indices into the two-element per-axis arrays, AxisColour and
        /// AxisNames, so their order must match those arrays.
        /// </summary>
        private const int AXIS_PITCH = 1;
        /// <summary>
        /// Sentinel meaning no axis is selected or hidden; every array access is guarded so this
        /// value is never used as an index.
        /// </summary>
        private const int AXIS_NONE = -1;

        // ----------------------------------------------------------------
        // AXIS COLOURS
        // ----------------------------------------------------------------
        private static readonly Color[] AxisColour =
        {
            Color.FromRgb(0xCE, 0x93, 0xD8),   // Roll  — muted purple
            Color.FromRgb(0x80, 0xCB, 0xC4),   // Pitch — muted teal
        };

        /// <summary>
        /// Indexed by axis constant to build the title of the curve settings section.
        /// </summary>
        private static readonly string[] AxisNames = { "ROLL", "PITCH" };

        // ----------------------------------------------------------------
        // DEFAULTS
        // ----------------------------------------------------------------
        private const double DEFAULT_CURVATURE = 0.0;
        /// <summary>
        /// The curvature, dead zone and edge defaults are percentages, like the slider values, and
        /// Reset writes them to both axes.
        /// </summary>
        private const double DEFAULT_DEADZONE = 0.0;
        private const double DEFAULT_EDGE = 0.0;
        /// <summary>
        /// The climb and latch defaults are applied only by Reset; LoadSettings leaves the sliders'
        /// own values when these settings are zero.
        /// </summary>
        private const double DEFAULT_CLIMB = 50.0;
        private const double DEFAULT_DLT = 50.0;
        private const double DEFAULT_PITCH_CENTER = 0.0;
        /// <summary>
        /// Height the curve settings section animates to when an axis is selected; it collapses to
        /// 0 otherwise.
        /// </summary>
        private const double EXPAND_HEIGHT = 148.0;

        // ----------------------------------------------------------------
        // STATE
        // ----------------------------------------------------------------
        private readonly int _sequence;
        /// <summary>
        /// When this is not null, Next reports completion to this checklist and closes, instead of
        /// opening the rudder overlay.
        /// </summary>
        private readonly C172NormalTakeoffOverlay _callerTakeoff;
        /// <summary>
        /// The window Back shows again; when it is null, Back opens a new standalone overlay.
        /// </summary>
        private Window _previousOverlay;

        /// <summary>
        /// Per-axis curve values in percent, indexed by AXIS_ROLL and AXIS_PITCH; DrawGraph divides
        /// them by 100 before use.
        /// </summary>
        private readonly double[] _curvature = new double[2];
        private readonly double[] _deadzone = new double[2];
        private readonly double[] _edge = new double[2];

        /// <summary>
        /// Decides which axis's array slots the shared curve sliders edit.
        /// </summary>
        private int _selectedAxis = AXIS_NONE;
        /// <summary>
        /// Set while code assigns slider values, so the ValueChanged handlers neither store those
        /// values nor redraw.
        /// </summary>
        private bool _suppressSliderEvents = false;

        /// <summary>
        /// Axis whose graph is collapsed for the current sequence; SelectAxis ignores clicks for
        /// it.
        /// </summary>
        private int _hiddenAxis = AXIS_NONE;

        // ================================================================
        // CONSTRUCTORS
        // ================================================================

        public YokeFlightCalibrationOverlay(int sequence = 0) : this(sequence, null) { }

        /// <summary>
        /// Sequence 0 shows both graphs; Window_Loaded handles the other cases.
        /// </summary>
        public YokeFlightCalibrationOverlay(int sequence, C172NormalTakeoffOverlay callerTakeoff)
        {
            // Must run first, because the later steps read the XAML Width and Height and set named
            // sliders and labels.
            InitializeComponent();
            // Bindings in the XAML resolve against this window, which is why it exposes
            // PropertyChanged.
            DataContext = this;
            _sequence = sequence;
            _callerTakeoff = callerTakeoff;
            // Back returns to the takeoff checklist that opened this calibration.
            _previousOverlay = callerTakeoff;
            // Uses the Width and Height set by InitializeComponent to place the window at the
            // bottom right of the chosen screen.
            PositionOverlay();
            // The latch slider handlers are empty and the pitch centre handler checks its label
            // for null, so setting sliders here has no side effects beyond the label.
            LoadSettings();
            SetNextEnabled(true);
        }

        /// <summary>
        /// Chains with sequence 0 and no checklist, then replaces the null previous overlay with
        /// the given window so Back returns to it.
        /// </summary>
        public YokeFlightCalibrationOverlay(Window previousOverlay) : this(0, null)
        {
            _previousOverlay = previousOverlay;
        }

        // ================================================================
        // WINDOW POSITIONING
        // ================================================================
        private void PositionOverlay()
        {
            // Starts with the primary screen, then switches to the first non-primary screen the
            // loop finds, if there is one.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) 
                { 
                    screen = s; 
                    break; 
                }

            // WorkingArea is in device pixels while Left and Top are in device-independent units,
            // hence the DPI scale division.
            var wa = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Example: a right edge of 3840 pixels at scale 1.5 is 2560 units, so a 600-wide
            // window gets Left = 2560 - 600 - 20 = 1940.
            Left = wa.Right / dpi.DpiScaleX - Width - 20;
            Top = wa.Bottom / dpi.DpiScaleY - Height - 20;
        }

        // ================================================================
        // LOADED — configure sections by sequence
        // ================================================================
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sequence 2 shows only pitch, sequence 3 only roll, and any other value both. Hiding
            // an axis also blocks selecting it.
            switch (_sequence)
            {
                case 2: // Pitch only
                    _hiddenAxis = AXIS_ROLL;
                    RollGraphBorder.Visibility = Visibility.Collapsed;
                    PitchGraphBorder.Visibility = Visibility.Visible;
                    // Pitch moves into the first column and spans both columns so it fills the
                    // space left by the collapsed roll graph.
                    Grid.SetColumn(PitchGraphBorder, 0);
                    Grid.SetColumnSpan(PitchGraphBorder, 2);
                    PitchGraphBorder.Margin = new Thickness(0);
                    break;
                case 3: // Roll only
                    _hiddenAxis = AXIS_PITCH;
                    PitchGraphBorder.Visibility = Visibility.Collapsed;
                    RollGraphBorder.Visibility = Visibility.Visible;
                    // Roll keeps its column and spans both columns to fill the space of the hidden
                    // pitch graph.
                    Grid.SetColumnSpan(RollGraphBorder, 2);
                    RollGraphBorder.Margin = new Thickness(0);
                    break;
                default: // Both
                    _hiddenAxis = AXIS_NONE;
                    RollGraphBorder.Visibility = Visibility.Visible;
                    PitchGraphBorder.Visibility = Visibility.Visible;
                    break;
            }
            // The FadeIn storyboard comes from the window resources, and casting to Storyboard
            // fails if the resource is missing.
            var windowFade = (Storyboard)Resources["FadeIn"];
            windowFade.Begin(this);
        }

        // ================================================================
        // SETTINGS LOAD
        // ================================================================
        private void LoadSettings()
        {
            // Curve values go to the arrays rather than the sliders, because the shared sliders
            // show nothing until an axis is selected.
            var s = Properties.Settings.Default;
            _curvature[AXIS_ROLL] = s.RollCurvature;
            _deadzone[AXIS_ROLL] = s.RollCenterDeadzone;
            _edge[AXIS_ROLL] = s.RollEdgeDeadzone;
            _curvature[AXIS_PITCH] = s.PitchCurvature;
            _deadzone[AXIS_PITCH] = s.PitchCenterDeadzone;
            _edge[AXIS_PITCH] = s.PitchEdgeDeadzone;

            // Latch/hold — only restore if previously saved (non-zero)
            if (s.ClimbValue != 0) ClimbSlider.Value = s.ClimbValue;
            // A stored 0 is treated as never saved, so it leaves the slider's XAML value instead
            // of restoring zero.
            if (s.DLTValue != 0) DLTSlider.Value = s.DLTValue;

            // The label is set directly so it matches the loaded trim even if the slider handler
            // ran before the label existed.
            PitchCenterSlider.Value = s.PitchCenterTrim;
            PitchCenterValueLabel.Text = FormatTrim(s.PitchCenterTrim);
        }

        // ================================================================
        // SAVE / RESET
        // ================================================================
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads curve values from the arrays, so both axes are saved whichever one is
            // selected.
            var s = Properties.Settings.Default;
            s.RollCurvature = _curvature[AXIS_ROLL];
            s.RollCenterDeadzone = _deadzone[AXIS_ROLL];
            s.RollEdgeDeadzone = _edge[AXIS_ROLL];
            s.PitchCurvature = _curvature[AXIS_PITCH];
            s.PitchCenterDeadzone = _deadzone[AXIS_PITCH];
            s.PitchEdgeDeadzone = _edge[AXIS_PITCH];
            // The int cast truncates, so a latch slider at 49.9 is saved as 49.
            s.ClimbValue = (int)ClimbSlider.Value;
            s.DLTValue = (int)DLTSlider.Value;
            // Rounded to one decimal to match the precision shown by FormatTrim.
            s.PitchCenterTrim = Math.Round(PitchCenterSlider.Value, 1);
            s.Save();

            // Briefly dims the button and restores it as save feedback.
            var pulse = new DoubleAnimation(1.0, 0.45, TimeSpan.FromMilliseconds(120)) { AutoReverse = true };
            SaveBtn.BeginAnimation(OpacityProperty, pulse);
        }

        /// <summary>
        /// Next gets a blue gradient when enabled and faint translucent white brushes when
        /// disabled; the constructor is the only caller shown, and it passes true.
        /// </summary>
        private void SetNextEnabled(bool enabled)
        {
            NextBtn.IsEnabled = enabled;
            if (enabled)
            {
                NextBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(0x15, 0x65, 0xC0),
                    Color.FromRgb(0x0D, 0x47, 0xA1),
                    new Point(0, 0), new Point(1, 0));
                NextBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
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
        /// Suppression stops the slider handlers from writing or redrawing while defaults are
        /// applied; the arrays are reset directly instead.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _suppressSliderEvents = true;
            for (int i = 0; i < 2; i++)
            {
                _curvature[i] = DEFAULT_CURVATURE;
                _deadzone[i] = DEFAULT_DEADZONE;
                _edge[i] = DEFAULT_EDGE;
            }

            // The shared sliders are reset only when an axis is selected, because they show
            // nothing otherwise and SelectAxis reloads them from the arrays.
            if (_selectedAxis != AXIS_NONE)
            {
                CurvatureSlider.Value = DEFAULT_CURVATURE;
                DeadzoneSlider.Value = DEFAULT_DEADZONE;
                EdgeSlider.Value = DEFAULT_EDGE;
            }

            ClimbSlider.Value = DEFAULT_CLIMB;
            DLTSlider.Value = DEFAULT_DLT;
            PitchCenterSlider.Value = DEFAULT_PITCH_CENTER;

            // Re-enabled before the label update; the pitch centre handler ignores this flag, but
            // the label is still set explicitly here.
            _suppressSliderEvents = false;
            PitchCenterValueLabel.Text = FormatTrim(DEFAULT_PITCH_CENTER);

            // Both graphs are redrawn by hand, because the suppressed handlers did no redraws.
            RedrawAxis(AXIS_ROLL);
            RedrawAxis(AXIS_PITCH);

            var pulse = new DoubleAnimation(1.0, 0.4, TimeSpan.FromMilliseconds(120)) { AutoReverse = true };
            ResetBtn.BeginAnimation(OpacityProperty, pulse);
        }

        // ================================================================
        // GRAPH CLICK — select axis
        // ================================================================
        private void RollGraph_Click(object sender, MouseButtonEventArgs e) { SelectAxis(AXIS_ROLL); }
        private void PitchGraph_Click(object sender, MouseButtonEventArgs e) { SelectAxis(AXIS_PITCH); }

        /// <summary>
        /// Toggles selection: clicking the selected graph again deselects it and collapses the
        /// section, and clicking another graph moves the selection there.
        /// </summary>
        private void SelectAxis(int axis)
        {
            // A hidden axis can't be selected, so its values can't be edited in this sequence.
            if (axis == _hiddenAxis) return;

            bool wasSelected = (_selectedAxis == axis);
            _selectedAxis = wasSelected ? AXIS_NONE : axis;

            // Borders are restyled before the early return, so deselection also clears the
            // highlight.
            UpdateGraphBorders();

            if (_selectedAxis == AXIS_NONE)
            {
                AnimateExpandSection(false);
                return;
            }

            // Suppression keeps these loads from running the handlers, which would redraw three
            // times and could store a range-coerced slider value back into the arrays.
            _suppressSliderEvents = true;
            CurvatureSlider.Value = _curvature[axis];
            DeadzoneSlider.Value = _deadzone[axis];
            EdgeSlider.Value = _edge[axis];
            _suppressSliderEvents = false;

            // Title and dot take the axis name and colour; the curvature slider uses the colour at
            // alpha 0xCC.
            SelectedAxisTitle.Text = AxisNames[axis] + " — CURVE SETTINGS";
            SelectedAxisDot.Fill = new SolidColorBrush(AxisColour[axis]);
            CurvatureSlider.Foreground = new SolidColorBrush(
                Color.FromArgb(0xCC, AxisColour[axis].R, AxisColour[axis].G, AxisColour[axis].B));

            AnimateExpandSection(true);
        }

        /// <summary>
        /// The hidden axis's border is skipped because it is collapsed.
        /// </summary>
        private void UpdateGraphBorders()
        {
            if (_hiddenAxis != AXIS_ROLL)
                SetGraphBorderState(RollGraphBorder, _selectedAxis == AXIS_ROLL, AxisColour[0]);
            if (_hiddenAxis != AXIS_PITCH)
                SetGraphBorderState(PitchGraphBorder, _selectedAxis == AXIS_PITCH, AxisColour[1]);
        }

        /// <summary>
        /// A selected border gets the axis colour with a tinted background; an unselected one gets
        /// faint white.
        /// </summary>
        private static void SetGraphBorderState(Border border, bool selected, Color colour)
        {
            if (selected)
            {
                border.BorderBrush = new SolidColorBrush(colour);
                border.Background = new SolidColorBrush(Color.FromArgb(0x22, colour.R, colour.G, colour.B));
            }
            else
            {
                border.BorderBrush = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
                border.Background = new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF));
            }
        }

        /// <summary>
        /// Height animates to EXPAND_HEIGHT or to 0 with a cubic ease, while the hint fades the
        /// opposite way so it shows only when the section is closed.
        /// </summary>
        private void AnimateExpandSection(bool open)
        {
            double target = open ? EXPAND_HEIGHT : 0.0;
            var heightAnim = new DoubleAnimation(target, new Duration(TimeSpan.FromMilliseconds(220)))
            {
                EasingFunction = new CubicEase() { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn }
            };
            CurveExpandSection.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);

            var hintFade = new DoubleAnimation(
                open ? 0 : 1, new Duration(TimeSpan.FromMilliseconds(180)));
            GraphHint.BeginAnimation(OpacityProperty, hintFade);
        }

        // ================================================================
        // SLIDER EVENTS
        // ================================================================
        private void CurvatureSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns when loads are suppressed or no axis is selected, so AXIS_NONE is never used
            // as an array index.
            if (_suppressSliderEvents || _selectedAxis == AXIS_NONE) return;
            _curvature[_selectedAxis] = e.NewValue;
            RedrawAxis(_selectedAxis);
        }
        private void DeadzoneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents || _selectedAxis == AXIS_NONE) return;
            _deadzone[_selectedAxis] = e.NewValue;
            RedrawAxis(_selectedAxis);
        }
        private void EdgeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents || _selectedAxis == AXIS_NONE) return;
            _edge[_selectedAxis] = e.NewValue;
            RedrawAxis(_selectedAxis);
        }

        // --- Latch sliders — no redraw needed, they are scalars not curves ---
        private void ClimbSlider_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e) { }
        /// <summary>
        /// The latch handlers are intentionally empty, as the slider values are read only on Save.
        /// </summary>
        private void DLTSlider_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e) { }

        /// <summary>
        /// Updates only the label; the trim value itself is read from the slider on Save.
        /// </summary>
        private void PitchCenterSlider_ValueChanged(
            object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double rounded = Math.Round(e.NewValue, 1);
            // The handler can fire while InitializeComponent sets the slider's initial value,
            // before the label field is assigned.
            if (PitchCenterValueLabel != null)
                PitchCenterValueLabel.Text = FormatTrim(rounded);
        }

        /// <summary>
        /// Formats a trim value with a sign and one decimal place.
        /// </summary>
        private static string FormatTrim(double v)
                => (v >= 0 ? "+" : "") + v.ToString("F1");
        // ================================================================
        // CANVAS SIZE CHANGED
        // ================================================================
        private void RollCanvas_SizeChanged(object s, SizeChangedEventArgs e) { RedrawAxis(AXIS_ROLL); }
        /// <summary>
        /// Graphs are drawn in pixels from the canvas's ActualWidth and ActualHeight, so each
        /// resize, including the first layout, needs a redraw.
        /// </summary>
        private void PitchCanvas_SizeChanged(object s, SizeChangedEventArgs e) { RedrawAxis(AXIS_PITCH); }

        // ================================================================
        // REDRAW ONE AXIS
        // ================================================================
        private void RedrawAxis(int axis)
        {
            // Maps the axis to its canvas; any other value returns without drawing.
            Canvas canvas = axis switch
            {
                AXIS_ROLL => RollCanvas,
                AXIS_PITCH => PitchCanvas,
                _ => null
            };
            if (canvas == null) return;
            DrawGraph(canvas,
                      _curvature[axis], _deadzone[axis], _edge[axis],
                      AxisColour[axis]);
        }

        // ================================================================
        // DRAW GRAPH
        // ================================================================
        private static void DrawGraph(Canvas canvas,
                                      double curvature,
                                      double deadzone,
                                      double edge,
                                      Color curveColor)
        {
            // The canvas is rebuilt from scratch on every redraw, so no shapes from the last draw
            // remain.
            canvas.Children.Clear();

            const double PAD = 3.5;

            double cw = canvas.ActualWidth;
            double ch = canvas.ActualHeight;
            // Before layout the size is 0, so a too-small canvas is left empty until SizeChanged
            // fires again.
            if (cw < 8 || ch < 8) return;

            double gw = cw - PAD * 2.0;
            double gh = ch - PAD * 2.0;

            // Percent to fraction, for example a dead zone of 10 becomes 0.1 on the -1..1 input
            // scale.
            double dzNorm = deadzone / 100.0;
            double edNorm = edge / 100.0;
            double curv = curvature / 100.0;

            // px maps -1..1 to the padded width. py does the same for height but inverted, so +1
            // is at the top. With gw = 100, px(0) = 53.5 and py(1) = 3.5.
            double px(double n) => PAD + (n + 1.0) / 2.0 * gw;
            double py(double n) => PAD + (1.0 - (n + 1.0) / 2.0) * gh;

            // Grid lines
            var gridBrush = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            var gridCentreBrush = new SolidColorBrush(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF));

            // Draws gridlines every half unit on both axes; the centre lines are brighter and
            // thicker.
            foreach (double frac in new[] { -1.0, -0.5, 0.0, 0.5, 1.0 })
            {
                bool isCenter = (frac == 0.0);
                var brush = isCenter ? gridCentreBrush : gridBrush;
                double thick = isCenter ? 0.8 : 0.5;

                canvas.Children.Add(new Line { X1 = px(frac), Y1 = PAD, X2 = px(frac), Y2 = PAD + gh, Stroke = brush, StrokeThickness = thick });
                canvas.Children.Add(new Line { X1 = PAD, Y1 = py(frac), X2 = PAD + gw, Y2 = py(frac), Stroke = brush, StrokeThickness = thick });
            }

            // The centre axes are drawn again in a brighter brush on top of the centre gridlines.
            var axisBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
            canvas.Children.Add(new Line { X1 = PAD, Y1 = py(0), X2 = PAD + gw, Y2 = py(0), Stroke = axisBrush, StrokeThickness = 0.8 });
            canvas.Children.Add(new Line { X1 = px(0), Y1 = PAD, X2 = px(0), Y2 = PAD + gh, Stroke = axisBrush, StrokeThickness = 0.8 });

            // Dead zone tints
            if (dzNorm > 0.002)
            {
                // The centre band spans -dz to +dz in input. With dz = 0.1 and gw = 100 it runs
                // from 48.5 to 58.5, 10 pixels wide. Bands below 0.2% are skipped.
                double l = px(-dzNorm), r = px(dzNorm);
                var handRect = new Rectangle { Width = r - l, Height = gh, Fill = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0x55, 0x55)) };
                Canvas.SetLeft(handRect, l); Canvas.SetTop(handRect, PAD);
                canvas.Children.Add(handRect);
            }
            if (edNorm > 0.002)
            {
                foreach (double sign in new[] { -1.0, 1.0 })
                {
                    // The left band covers inputs -1 to -1+edge, and the right band covers 1-edge
                    // to 1. Min and Abs keep the rectangle's position and width non-negative.
                    double edgeLeft = sign < 0 ? px(-1) : px(1 - edNorm);
                    double edgeRight = sign < 0 ? px(-1 + edNorm) : px(1);
                    var eRect = new Rectangle { Width = Math.Abs(edgeRight - edgeLeft), Height = gh, Fill = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xAA, 0x00)) };
                    Canvas.SetLeft(eRect, Math.Min(edgeLeft, edgeRight)); Canvas.SetTop(eRect, PAD);
                    canvas.Children.Add(eRect);
                }
            }

            // Linear reference diagonal
            canvas.Children.Add(new Line { X1 = px(-1), Y1 = py(-1), X2 = px(1), Y2 = py(1), Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0xAA, 0xAA, 0xFF)), StrokeThickness = 1.0, StrokeDashArray = new DoubleCollection { 4, 4 } });

            // Curve polyline (81 points)
            var polyline = new Polyline { Stroke = new SolidColorBrush(curveColor), StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round };
            // Samples 81 inputs at steps of 0.025: i = 0 gives -1, i = 40 gives 0, and i = 80
            // gives 1. The curve is added last, so it draws over the tints and gridlines.
            var pts = new PointCollection(81);
            for (int i = 0; i <= 80; i++)
            {
                double inputNorm = -1.0 + 2.0 * i / 80.0;
                double output = ApplyCurve(inputNorm, dzNorm, edNorm, curv);
                pts.Add(new Point(px(inputNorm), py(output)));
            }
            polyline.Points = pts;
            canvas.Children.Add(polyline);
        }

        // ================================================================
        // ApplyCurve
        // ================================================================
        public static double ApplyCurve(double inputN, double centerDZ, double edgeDZ, double curvature)
        {
            // Works on magnitude and restores the sign at the end, so the curve is symmetric about
            // the centre.
            double sign = inputN >= 0 ? 1.0 : -1.0;
            double mag = Math.Abs(inputN);
            // Inputs inside the centre dead zone give 0, and so does an input of exactly 0 even
            // with no dead zone.
            if (mag <= centerDZ) return 0.0;
            // Span left between the two dead zones. If they overlap or touch, any input outside
            // the centre zone jumps straight to full output.
            double usable = 1.0 - centerDZ - edgeDZ;
            if (usable <= 0.0) return sign;
            // Rescales the live span to 0..1 and clips at 1 inside the edge zone. Example: dz 0.1,
            // edge 0.1, input 0.5 gives (0.5 - 0.1) / 0.8 = 0.5.
            double live = Math.Min((mag - centerDZ) / usable, 1.0);
            double curved;
            // Positive curvature blends linear with cubic, softening near the centre: c = 0.5,
            // live = 0.5 gives 0.25 + 0.0625 = 0.3125. Negative curvature mirrors it and steepens
            // near the centre: k = 0.5 gives 1 - 0.25 - 0.0625 = 0.6875. Both give 0 at live 0 and
            // 1 at live 1.
            if (curvature >= 0.0)
                curved = (1.0 - curvature) * live + curvature * live * live * live;
            else
            {
                double k = Math.Abs(curvature);
                curved = 1.0 - (1.0 - k) * (1.0 - live) - k * Math.Pow(1.0 - live, 3);
            }
            // The clamp keeps output in 0..1 when curvature lies outside -1..1; for example,
            // curvature 2 at live 0.5 gives -0.25, which becomes 0.
            return sign * Math.Max(0.0, Math.Min(1.0, curved));
        }

        /// <summary>
        /// Same curve as ApplyCurve, but it takes raw values scaled to ±16383 and percent settings,
        /// the units the sliders use.
        /// </summary>
        public static int ApplyCurveToRaw(int rawValue, double centerDZPct, double edgeDZPct, double curvatureRaw)
        {
            // Raw values beyond ±16383 are clamped. With no dead zones and no curvature, 8192 maps
            // to about 0.5 and comes back as 8192.
            double inputNorm = Math.Max(-1.0, Math.Min(1.0, rawValue / 16383.0));
            double curved = ApplyCurve(inputNorm, centerDZPct / 100.0, edgeDZPct / 100.0, curvatureRaw / 100.0);
            return (int)Math.Round(curved * 16383.0);
        }

        // ================================================================
        // VALUE BOX KEY HANDLING
        // ================================================================
        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control and consumes the key.
            var tb = sender as System.Windows.Controls.TextBox;
            if (tb == null) return;
            if (e.Key == Key.Enter)
            {
                tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape discards typed text and shows the first Slider in the same Grid, rounded,
                // for example 37.6 shows as 38. Without a Grid parent the key is still consumed
                // but the text is left.
                var parent = tb.Parent as Grid;
                if (parent != null)
                    foreach (var child in parent.Children)
                        if (child is Slider slider)
                        {
                            tb.Text = ((int)Math.Round(slider.Value)).ToString();
                            tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                            break;
                        }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Rejects any typed input that isn't all digits, so minus signs and decimal points can't
        /// be entered.
        /// </summary>
        private void ValueBox_NumericOnly(object sender, TextCompositionEventArgs e)
            => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

        // ================================================================
        // NAVIGATION — BACK / NEXT
        // ================================================================
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // The Window constructor and the takeoff checklist set a previous overlay; otherwise it
            // is null.
            if (_previousOverlay != null)
            {
                // Came from the Yoke section — re-show it
                _previousOverlay.Show();
                // Activate brings the shown window to the front before this one closes.
                _previousOverlay.Activate();
                Close();
            }
            else
            {
                // No prior overlay — open the standalone Yoke overlay
                var yokeStandalone = new YokeInFlightCalibrationOverlay();
                // With no previous overlay, a new standalone overlay is opened in place of this
                // one.
                yokeStandalone.Show();
                Close();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Opened from the takeoff checklist, the calibration hands back to it.
            if (_callerTakeoff != null)
            {
                // The checklist is notified before this window closes, then Next returns early so
                // no rudder overlay opens.
                _callerTakeoff.OnYokeCalibrationComplete();
                Close();
                return;
            }

            // This window is passed to the rudder overlay and hidden rather than closed, so this
            // instance and its unsaved curve values stay in memory and can be shown again.
            var rudderSection = new RudderInFlightCalibrationOverlay(this);
            rudderSection.Show();
            Hide();
        }
        // ================================================================
        // TITLE BAR / INPC
        // ================================================================
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        /// <summary>
        /// Closes without saving; any unsaved array values are lost.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name when none is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
