/*
 * Lets the user tune rudder and yaw response curves, ground and airborne rudder limits and a yaw
 * centre trim, and stores them in the application settings. The constructor loads the stored
 * values into three per-axis arrays and into the sliders, then subscribes to two CommandBridge
 * events. Clicking a graph selects an axis, copies that axis's values into the shared curve
 * sliders and expands the editing section. Moving those sliders writes back into the selected
 * axis's entry and redraws its canvas through DrawGraph. Save copies the arrays and bound
 * properties into the settings, and Back or Next open another overlay and close this one.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenneRia.ClassSettings
{
    public partial class RudderFlightCalibrationOverlay : Window, INotifyPropertyChanged
    {
        // -----------------------------------------------------------------
        // Bindable properties
        // -----------------------------------------------------------------
        public double MaxLeftDisplayValue
        {
            // These four properties are what the XAML bindings read, since the constructor sets
            // DataContext to this; each setter raises PropertyChanged under its own name, even
            // when the value has not changed.
            get => _maxLeft;
            set { _maxLeft = value; OnPropertyChanged(); }
        }
        public double MaxRightDisplayValue
        {
            get => _maxRight;
            set { _maxRight = value; OnPropertyChanged(); }
        }
        public double OGEMultiplierValue
        {
            get => _ogeMultiplier;
            set { _ogeMultiplier = value; OnPropertyChanged(); }
        }
        public double AirborneMultiplierValue
        {
            get => _airborneMultiplier;
            set { _airborneMultiplier = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Backing fields for the bindable properties; SaveButton_Click reads the properties rather
        /// than the sliders, so these hold the values that get persisted.
        /// </summary>
        private double _maxLeft, _maxRight;
        private double _ogeMultiplier, _airborneMultiplier;

        // -----------------------------------------------------------------
        // Constants
        // -----------------------------------------------------------------
        private const int AXIS_YAW   = 0;
        /// <summary>
        /// Axis indices double as positions in _curvature, _deadzone, _edge, AxisColour and
        /// AxisNames, so YAW=0, LEFT=1, RIGHT=2 must stay in step with every one of those arrays.
        /// </summary>
        private const int AXIS_LEFT  = 1;
        private const int AXIS_RIGHT = 2;
        /// <summary>
        /// Value of _selectedAxis while no graph is selected; the slider handlers and RedrawAxis
        /// both treat it as "nothing to edit".
        /// </summary>
        private const int AXIS_NONE  = -1;

        /// <summary>
        /// Defaults used only by ResetButton_Click. Curvature, deadzone and edge are percentages,
        /// which DrawGraph divides by 100; the OGE default is written only to the bound property,
        /// since no slider is set for it here.
        /// </summary>
        private const double DEFAULT_CURVATURE          = 0;
        private const double DEFAULT_DEADZONE           = 0;
        private const double DEFAULT_EDGE               = 0;
        private const double DEFAULT_GL_MAX_LEFT        = 100;
        private const double DEFAULT_GL_MAX_RIGHT       = 100;
        private const double DEFAULT_OGE_MULTIPLIER     = 100;
        private const double DEFAULT_AIRBORNE_MULTIPLIER = 100;
        private const double DEFAULT_YAW_CENTER         = 0;

        /// <summary>
        /// Height, in device-independent pixels, that CurveExpandSection animates to when an axis
        /// is selected; it collapses to 0 otherwise.
        /// </summary>
        private const double EXPAND_HEIGHT = 148;

        /// <summary>
        /// Indexed by axis constant; supplies the curve stroke, the selected border and fill, the
        /// title dot and the curvature slider tint.
        /// </summary>
        private static readonly System.Windows.Media.Color[] AxisColour =
        {
            System.Windows.Media.Color.FromRgb(0x64, 0xB5, 0xF6),
            System.Windows.Media.Color.FromRgb(0x81, 0xC7, 0x84),
            System.Windows.Media.Color.FromRgb(0xFF, 0xB7, 0x4D),
        };
        private static readonly string[] AxisNames = { "YAW", "LEFT", "RIGHT" };

        // -----------------------------------------------------------------
        // Per-axis curve data  [0]=YAW  [1]=LEFT  [2]=RIGHT
        // -----------------------------------------------------------------
        private readonly double[] _curvature  = new double[3];
        /// <summary>
        /// All three axes keep their edits here at the same time. Only the selected axis appears in
        /// the shared sliders, so switching selection does not lose the other axes' values.
        /// </summary>
        private readonly double[] _deadzone   = new double[3];
        private readonly double[] _edge       = new double[3];
        private int _selectedAxis = AXIS_NONE;

        // One-shot flags
        private bool _suppressSliderEvents = false;
        /// <summary>
        /// Lets StopHintBlink run its work once only, even though every graph click calls it.
        /// </summary>
        private bool _hintBlinkStopped     = false;
        /// <summary>
        /// Set on the first save, so the Next button is recoloured once only.
        /// </summary>
        private bool _isSaved              = false;
        /// <summary>
        /// The navigation flags stop a second window from opening when both a button click and a
        /// CommandBridge command reach the same handler.
        /// </summary>
        private bool _nextNavigated        = false;
        private bool _backNavigated        = false;

        // -----------------------------------------------------------------
        // Constructor
        // -----------------------------------------------------------------
        public RudderFlightCalibrationOverlay()
        {
            InitializeComponent();
            // Bindings resolve against this window's bindable properties.
            DataContext = this;
            // Positioning runs before the settings load, and uses the Width and Height the window
            // already has.
            PositionOverlay();
            LoadSettings();
            // The events are static, so they hold a reference to this window until OnClosed
            // detaches them.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the handler synchronously on the window's thread, whichever
        /// thread raised the command. The null sender and arguments are harmless because the click
        /// handlers do not read them.
        /// </summary>
        private void SkipPanelBox(string command) { if (command == "Skip") Dispatcher.Invoke(() => NextButton_Click(null, null)); }
        private void BackPanelBox(string command) { if (command == "Back") Dispatcher.Invoke(() => BackButton_Click(null, null)); }

        /// <summary>
        /// Uses the first non-primary screen if one exists, otherwise the primary screen, and puts
        /// the window 20 units in from the bottom-right of its working area. WorkingArea is in
        /// physical pixels, so it is divided by the DPI scale to get WPF units. For example, Right
        /// 3840 at scale 1.5 becomes 2560, and with Width 400 that gives Left 2140.
        /// </summary>
        private void PositionOverlay()
        {
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }
            System.Drawing.Rectangle area = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = area.Right  / dpi.DpiScaleX - Width  - 20;
            Top  = area.Bottom / dpi.DpiScaleY - Height - 20;
        }

        private void LoadSettings()
        {
            var s = RenneRia.Properties.Settings.Default;
            // Curve values are loaded as stored, with no check, so a stored zero simply means a
            // flat, linear curve with no bands.
            _curvature[AXIS_YAW]   = s.RudYawCurvature;
            _deadzone[AXIS_YAW]    = s.RudYawCenterDeadzone;
            _edge[AXIS_YAW]        = s.RudYawEdgeDeadzone;
            _curvature[AXIS_LEFT]  = s.RudLeftCurvature;
            _deadzone[AXIS_LEFT]   = s.RudLeftCenterDeadzone;
            _edge[AXIS_LEFT]       = s.RudLeftEdgeDeadzone;
            _curvature[AXIS_RIGHT] = s.RudRightCurvature;
            _deadzone[AXIS_RIGHT]  = s.RudRightCenterDeadzone;
            _edge[AXIS_RIGHT]      = s.RudRightEdgeDeadzone;

            // A stored zero counts as "never set", so the slider keeps its XAML value. The OGE
            // multiplier gets no such check and is copied even when it is zero.
            if (s.GLMaxLeftRudder  != 0) GLMaxleft.Value  = s.GLMaxLeftRudder;
            if (s.GLMaxRightRudder != 0) GLMaxright.Value = s.GLMaxRightRudder;
            if (s.AirborneRudderMultiplier != 0) AirborneMultiplierSlider.Value = s.AirborneRudderMultiplier;

            // Display values are read back from the sliders rather than from the settings, so they
            // reflect the value the slider actually accepted after clamping to its range.
            MaxLeftDisplayValue      = GLMaxleft.Value;
            MaxRightDisplayValue     = GLMaxright.Value;
            OGEMultiplierValue       = s.OGERudderMultiplier;
            AirborneMultiplierValue  = AirborneMultiplierSlider.Value;
            // Setting the slider also raises its ValueChanged, which writes the label; the
            // explicit label write still covers the case where the value does not change.
            YawCenterSlider.Value    = s.YawCenterTrim;
            YawCenterValueLabel.Text = FormatTrim(s.YawCenterTrim);
        }

        // -----------------------------------------------------------------
        // Reset — restores sliders to known defaults (not saved yet)
        // -----------------------------------------------------------------
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Suppression stops the curve slider handlers from writing into the arrays and
            // redrawing while the values are reset. The GL-max and multiplier handlers do not
            // check this flag, so they still run.
            _suppressSliderEvents = true;

            // Reset data arrays
            for (int i = 0; i < 3; i++)
            {
                _curvature[i] = DEFAULT_CURVATURE;
                _deadzone[i]  = DEFAULT_DEADZONE;
                _edge[i]      = DEFAULT_EDGE;
            }

            // The shared curve sliders mirror the selected axis only. With nothing selected they
            // are left alone, and SelectAxis reloads them from the arrays later.
            if (_selectedAxis != AXIS_NONE)
            {
                CurvatureSlider.Value = DEFAULT_CURVATURE;
                DeadzoneSlider.Value  = DEFAULT_DEADZONE;
                EdgeSlider.Value      = DEFAULT_EDGE;
            }

            GLMaxleft.Value                = DEFAULT_GL_MAX_LEFT;
            GLMaxright.Value               = DEFAULT_GL_MAX_RIGHT;
            AirborneMultiplierSlider.Value = DEFAULT_AIRBORNE_MULTIPLIER;
            YawCenterSlider.Value          = DEFAULT_YAW_CENTER;
            _suppressSliderEvents          = false;

            // Bound values are set directly after the sliders; the OGE multiplier has no slider
            // assignment above, so only this line restores it.
            MaxLeftDisplayValue      = DEFAULT_GL_MAX_LEFT;
            MaxRightDisplayValue     = DEFAULT_GL_MAX_RIGHT;
            OGEMultiplierValue       = DEFAULT_OGE_MULTIPLIER;
            AirborneMultiplierValue  = DEFAULT_AIRBORNE_MULTIPLIER;
            YawCenterValueLabel.Text = FormatTrim(DEFAULT_YAW_CENTER);

            // All three arrays changed, so every canvas is redrawn, not only the selected one.
            RedrawAxis(AXIS_YAW);
            RedrawAxis(AXIS_LEFT);
            RedrawAxis(AXIS_RIGHT);

            // Opacity dips from 1.0 to 0.4 and back, 120 ms each way, as feedback; the values are
            // not saved until Save is pressed.
            var flash = new DoubleAnimation(1.0, 0.4, new System.Windows.Duration(TimeSpan.FromMilliseconds(120)))
                { AutoReverse = true };
            ResetBtn.BeginAnimation(UIElement.OpacityProperty, flash);
        }

        // -----------------------------------------------------------------
        // Close / Save — persist the settings
        // -----------------------------------------------------------------
        protected override void OnClosed(EventArgs e)
        {
            // Detaches from the static command events, which would otherwise keep calling into
            // this closed window.
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;

            // Saves whatever Settings.Default currently holds, which is the loaded or last-saved
            // values. Slider edits that were never saved are not copied in here, so they are lost
            // on close.
            RenneRia.Properties.Settings.Default.Save();
            base.OnClosed(e);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var s = RenneRia.Properties.Settings.Default;
            s.RudYawCurvature       = _curvature[AXIS_YAW];
            s.RudYawCenterDeadzone  = _deadzone[AXIS_YAW];
            s.RudYawEdgeDeadzone    = _edge[AXIS_YAW];
            s.RudLeftCurvature      = _curvature[AXIS_LEFT];
            s.RudLeftCenterDeadzone = _deadzone[AXIS_LEFT];
            s.RudLeftEdgeDeadzone   = _edge[AXIS_LEFT];
            s.RudRightCurvature     = _curvature[AXIS_RIGHT];
            s.RudRightCenterDeadzone = _deadzone[AXIS_RIGHT];
            s.RudRightEdgeDeadzone  = _edge[AXIS_RIGHT];
            // The cast truncates toward zero, so a display value of 99.7 is stored as 99.
            s.GLMaxLeftRudder       = (int)MaxLeftDisplayValue;
            s.GLMaxRightRudder      = (int)MaxRightDisplayValue;
            s.OGERudderMultiplier   = OGEMultiplierValue;
            s.AirborneRudderMultiplier = AirborneMultiplierValue;
            // Rounded to one decimal to match the label, so 2.36 is stored as 2.4.
            s.YawCenterTrim         = Math.Round(YawCenterSlider.Value, 1);

            s.Save();

            var flash = new DoubleAnimation(1.0, 0.45, new System.Windows.Duration(TimeSpan.FromMilliseconds(120)))
                { AutoReverse = true };
            SaveBtn.BeginAnimation(UIElement.OpacityProperty, flash);

            // Only the first save recolours the Next button; later saves just flash the Save
            // button.
            if (!_isSaved)
            {
                _isSaved = true;
                SetNextSaved(true);
            }
        }

        // -----------------------------------------------------------------
        // Loaded fade-in
        // -----------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["FadeIn"]).Begin(this);
            ((Storyboard)Resources["BlinkHint"]).Begin(this, true);
        }

        // -----------------------------------------------------------------
        // Stop hint blink
        // -----------------------------------------------------------------
        private void StopHintBlink()
        {
            // The BlinkHint storyboard was begun as controllable in Window_Loaded, which is what
            // allows Stop(this) here.
            if (_hintBlinkStopped) return;
            _hintBlinkStopped = true;
            var sb = (Storyboard)Resources["BlinkHint"];
            sb.Stop(this);
            // Passing null removes any animation on Opacity, including the fade from
            // AnimateExpandSection, so the local value of 1.0 can take effect.
            GraphHint.BeginAnimation(UIElement.OpacityProperty, null);
            GraphHint.Opacity = 1.0;
        }

        // -----------------------------------------------------------------
        // Graph click handlers
        // -----------------------------------------------------------------
        private void YawGraph_Click(object sender, MouseButtonEventArgs e)
        { StopHintBlink(); SelectAxis(AXIS_YAW); }

        /// <summary>
        /// Each graph click stops the hint blink and toggles that axis through SelectAxis.
        /// </summary>
        private void LeftGraph_Click(object sender, MouseButtonEventArgs e)
        { StopHintBlink(); SelectAxis(AXIS_LEFT); }

        private void RightGraph_Click(object sender, MouseButtonEventArgs e)
        { StopHintBlink(); SelectAxis(AXIS_RIGHT); }

        // -----------------------------------------------------------------
        // Select / deselect axis
        // -----------------------------------------------------------------
        private void SelectAxis(int axis)
        {
            // Clicking the graph that is already selected deselects it and collapses the section;
            // clicking another graph switches straight to that graph.
            bool wasSelected = _selectedAxis == axis;
            _selectedAxis = wasSelected ? AXIS_NONE : axis;
            UpdateGraphBorders();

            if (_selectedAxis == AXIS_NONE)
            {
                AnimateExpandSection(false);
            }
            else
            {
                // Suppression keeps the three programmatic writes from causing three redraws, and
                // from storing a value the slider coerced back into the array.
                _suppressSliderEvents = true;
                CurvatureSlider.Value = _curvature[axis];
                DeadzoneSlider.Value  = _deadzone[axis];
                EdgeSlider.Value      = _edge[axis];
                _suppressSliderEvents = false;

                SelectedAxisTitle.Text       = $"{AxisNames[axis]} — CURVE SETTINGS";
                SelectedAxisDot.Fill         = new System.Windows.Media.SolidColorBrush(AxisColour[axis]);
                // Alpha 0xCC tints the curvature slider with a slightly transparent version of the
                // axis colour.
                CurvatureSlider.Foreground   = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0xCC, AxisColour[axis].R, AxisColour[axis].G, AxisColour[axis].B));

                AnimateExpandSection(true);
            }
        }

        // -----------------------------------------------------------------
        // Graph borders
        // -----------------------------------------------------------------
        private void UpdateGraphBorders()
        {
            // At most one border is highlighted, because each call compares against the single
            // _selectedAxis.
            SetGraphBorderState(YawGraphBorder,   _selectedAxis == AXIS_YAW,   AxisColour[AXIS_YAW]);
            SetGraphBorderState(LeftGraphBorder,  _selectedAxis == AXIS_LEFT,  AxisColour[AXIS_LEFT]);
            SetGraphBorderState(RightGraphBorder, _selectedAxis == AXIS_RIGHT, AxisColour[AXIS_RIGHT]);
        }

        /// <summary>
        /// A selected border gets the full axis colour and a 0x22-alpha fill of that colour; every
        /// other border gets faint white strokes and fill.
        /// </summary>
        private static void SetGraphBorderState(Border border, bool selected, System.Windows.Media.Color colour)
        {
            if (selected)
            {
                border.BorderBrush = new System.Windows.Media.SolidColorBrush(colour);
                border.Background  = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x22, colour.R, colour.G, colour.B));
            }
            else
            {
                border.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
                border.Background  = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF));
            }
        }

        // -----------------------------------------------------------------
        // Expand / collapse section
        // -----------------------------------------------------------------
        private void AnimateExpandSection(bool open)
        {
            // Opening eases out to 148 and closing eases in to 0 over 220 ms. The animation holds
            // its end value, so the section stays at that height.
            double toH   = open ? EXPAND_HEIGHT : 0;

            var anim = new DoubleAnimation(toH, new System.Windows.Duration(TimeSpan.FromMilliseconds(220)))
            {
                EasingFunction = new CubicEase
                {
                    EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn
                }
            };
            CurveExpandSection.BeginAnimation(FrameworkElement.HeightProperty, anim);

            // The hint fades out while the section is open and back to full opacity when it
            // closes. This still runs after StopHintBlink has finished.
            var fadeAnim = new DoubleAnimation(open ? 0 : 1, new System.Windows.Duration(TimeSpan.FromMilliseconds(180)));
            GraphHint.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
        }

        // -----------------------------------------------------------------
        // Slider handlers
        // -----------------------------------------------------------------
        private void CurvatureSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Programmatic loads are ignored, and so is input with no axis selected, because the
            // index -1 would be out of range for the arrays.
            if (_suppressSliderEvents || _selectedAxis == AXIS_NONE) return;
            _curvature[_selectedAxis] = e.NewValue;
            RedrawAxis(_selectedAxis);
        }

        private void DeadzoneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same guard as curvature; the new value goes only to the selected axis, and only that
            // canvas is redrawn.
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

        /// <summary>
        /// These handlers update the bound display values directly and ignore
        /// _suppressSliderEvents, so a reset or load that moves these sliders also updates the
        /// bound values.
        /// </summary>
        private void GLMaxleft_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)  => MaxLeftDisplayValue        = e.NewValue;
        private void GLMaxRight_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e) => MaxRightDisplayValue       = e.NewValue;
        private void OGEMultiplier_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e) => OGEMultiplierValue      = e.NewValue;
        private void AirborneMultiplier_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e) => AirborneMultiplierValue = e.NewValue;

        private void YawCenterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Rounded only for display; the slider keeps its raw value until SaveButton_Click
            // rounds it again.
            double rounded = Math.Round(e.NewValue, 1);
            // The event can fire while InitializeComponent is still building the window, before
            // the label field is assigned.
            if (YawCenterValueLabel != null)
                YawCenterValueLabel.Text = FormatTrim(rounded);
        }

        /// <summary>
        /// Non-negative values get an explicit plus sign, so 2 shows as "+2.0" and -0.5 as "-0.5";
        /// the decimal separator follows the current culture.
        /// </summary>
        private static string FormatTrim(double v) => (v >= 0 ? "+" : "") + v.ToString("F1");

        // -----------------------------------------------------------------
        // Canvas resize
        // -----------------------------------------------------------------
        private void YawCanvas_SizeChanged(object s, SizeChangedEventArgs e)   => RedrawAxis(AXIS_YAW);
        /// <summary>
        /// DrawGraph sizes everything from ActualWidth and ActualHeight, so each canvas redraws
        /// when its size changes. The first layout pass is what draws the initial curves.
        /// </summary>
        private void LeftCanvas_SizeChanged(object s, SizeChangedEventArgs e)  => RedrawAxis(AXIS_LEFT);
        private void RightCanvas_SizeChanged(object s, SizeChangedEventArgs e) => RedrawAxis(AXIS_RIGHT);

        // -----------------------------------------------------------------
        // Redraw
        // -----------------------------------------------------------------
        private void RedrawAxis(int axis)
        {
            // Any index without a canvas, including AXIS_NONE, maps to null and returns without
            // drawing.
            Canvas canvas = axis switch
            {
                AXIS_YAW   => YawCanvas,
                AXIS_LEFT  => LeftCanvas,
                AXIS_RIGHT => RightCanvas,
                _          => null
            };
            if (canvas == null) return;

            DrawGraph(canvas, _curvature[axis], _deadzone[axis], _edge[axis], AxisColour[axis]);
        }

        private static void DrawGraph(
            Canvas canvas,
            double curvature, double deadzone, double edge,
            System.Windows.Media.Color curveColor)
        {
            // The whole graph is rebuilt from scratch on every call, so nothing from an earlier
            // draw survives.
            canvas.Children.Clear();

            double cW = canvas.ActualWidth;
            double cH = canvas.ActualHeight;
            // Skips canvases too small to draw, which also covers the zero size they have before
            // the first layout.
            if (cW < 8 || cH < 8) return;

            // Padding keeps the 1.6-wide curve and the border lines from being clipped at the
            // canvas edges.
            const double pad = 3.5;
            double gw = cW - pad * 2;
            double gh = cH - pad * 2;

            // Maps normalised 0–1 coordinates into the padded area, with Y flipped so that output
            // 1 is at the top. For example, with cW=200, gw=193 and PX(0.5)=100.
            double PX(double v) => pad + v * gw;
            double PY(double v) => pad + gh - v * gh;

            var gridBr   = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            var centerBr = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF));

            // Draws three lines each way at the quarter marks; the middle pair (i==2) is brighter
            // and 0.8 thick, the others 0.5.
            for (int i = 1; i <= 3; i++)
            {
                bool isCtr = (i == 2);
                var gridBrush = isCtr ? centerBr : gridBr;
                double opacity = isCtr ? 0.8 : 0.5;

                canvas.Children.Add(new Line
                {
                    X1 = pad, Y1 = pad + gh * i / 4,
                    X2 = pad + gw, Y2 = pad + gh * i / 4,
                    Stroke = gridBrush, StrokeThickness = opacity,
                });
                canvas.Children.Add(new Line
                {
                    X1 = pad + gw * i / 4, Y1 = pad,
                    X2 = pad + gw * i / 4, Y2 = pad + gh,
                    Stroke = gridBrush, StrokeThickness = opacity,
                });
            }

            var axBr = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
            canvas.Children.Add(new Line { X1 = pad, Y1 = pad+gh, X2 = pad+gw, Y2 = pad+gh, Stroke = axBr, StrokeThickness = 0.8 });
            canvas.Children.Add(new Line { X1 = pad, Y1 = pad,    X2 = pad,    Y2 = pad+gh, Stroke = axBr, StrokeThickness = 0.8 });

            // Percentages become fractions of the full input width, scaled by 0.25, so 100% is a
            // quarter of the width. Deadzone 20 and edge 10 give 0.05 and 0.025, leaving range =
            // 0.5 - 0.05 - 0.025 = 0.425 for the curved part on each side.
            double visibleDeadzone = deadzone / 100.0 * 0.5 * 0.5;
            double visibleEdge     = edge     / 100.0 * 0.5 * 0.5;
            double curvF           = curvature / 100.0;
            double range           = 0.5 - visibleDeadzone - visibleEdge;

            // Bands narrower than 0.002 of the width are not drawn at all.
            if (visibleDeadzone > 0.002)
            {
                // The deadzone band is centred on input 0.5 and reaches visibleDeadzone to each
                // side, which is why its width is doubled.
                var dzRect = new Rectangle
                {
                    Width  = visibleDeadzone * 2 * gw,
                    Height = gh,
                    Fill   = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x22, 0xFF, 0x55, 0x55))
                };
                Canvas.SetLeft(dzRect, PX(0.5 - visibleDeadzone));
                Canvas.SetTop(dzRect, pad);
                canvas.Children.Add(dzRect);
            }

            // Edge bands sit at both ends of the input, each visibleEdge wide, where the output is
            // already saturated.
            if (visibleEdge > 0.002)
            {
                foreach (bool left in new[] { true, false })
                {
                    var edgeRect = new Rectangle
                    {
                        Width  = visibleEdge * gw,
                        Height = gh,
                        Fill   = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x20, 0xFF, 0xAA, 0x00))
                    };
                    Canvas.SetLeft(edgeRect, left ? pad : PX(1 - visibleEdge));
                    Canvas.SetTop(edgeRect, pad);
                    canvas.Children.Add(edgeRect);
                }
            }

            var poly = new Polyline
            {
                Stroke          = new SolidColorBrush(curveColor),
                StrokeThickness = 1.6,
                StrokeLineJoin  = PenLineJoin.Round
            };

            // Samples 81 evenly spaced inputs from 0 to 1 to build the polyline.
            const int N = 80;
            var pts = new PointCollection(N + 1);
            for (int i = 0; i <= N; i++)
            {
                double inp  = i / (double)N;
                double off  = inp - 0.5;
                double aoff = Math.Abs(off);
                double outp;

                // Inside the deadzone the output stays at centre (0.5); past 0.5 - visibleEdge it
                // snaps to 0 or 1 depending on the side; the range check guards the division
                // below.
                if (aoff <= visibleDeadzone)
                    outp = 0.5;
                else if (aoff >= 0.5 - visibleEdge)
                    outp = off > 0 ? 1.0 : 0.0;
                else if (range < 0.0001)
                    outp = off > 0 ? 1.0 : (off < 0 ? 0.0 : 0.5);
                else
                {
                    // t runs from 0 at the deadzone edge to 1 at the edge band. Curvature blends
                    // linear t with t cubed: with deadzone 20, edge 10, curvature 50 and inp 0.75,
                    // t≈0.4706 and tc≈0.2874, so outp≈0.644.
                    double t  = Math.Max(0.0, Math.Min(1.0, (aoff - visibleDeadzone) / range));
                    double tc = t * (1.0 - curvF) + t * t * t * curvF;
                    outp = 0.5 + Math.Sign(off) * tc * 0.5;
                }

                pts.Add(new System.Windows.Point(PX(inp), PY(outp)));
            }

            poly.Points = pts;
            canvas.Children.Add(poly);
        }

        // -----------------------------------------------------------------
        // Numeric-only box handlers
        // -----------------------------------------------------------------
        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Tab is handled here so it moves focus to the next control and is marked handled.
            if (!(sender is TextBox box)) return;

            if (e.Key == Key.Tab)
            {
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter replaces the typed text with the rounded value of the first Slider in the
                // same Grid; a slider at 37.6 shows "38". Enter is marked handled even when no
                // such Grid or slider exists.
                if (box.Parent is Grid parent)
                {
                    foreach (UIElement child in parent.Children)
                    {
                        if (child is Slider slider)
                        {
                            box.Text = ((int)Math.Round(slider.Value)).ToString();
                            box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                            break;
                        }
                    }
                }
                e.Handled = true;
            }
        }

        private void ValueBox_NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Marks the input handled unless every character is a digit, which stops that input
            // from reaching the box; this also rules out a minus sign or decimal point.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^\d+$");
        }

        // -----------------------------------------------------------------
        // Navigation
        // -----------------------------------------------------------------
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Close runs OnClosed, which detaches the command handlers and saves Settings.Default.
            // Edits that were never saved are therefore dropped, not persisted.
            if (_backNavigated) return;
            _backNavigated = true;
            // The next overlay is shown before this window closes.
            new C172BeforeTakeoffOverlay().Show();
            Close();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_nextNavigated) return;
            _nextNavigated = true;
            new C172NormalTakeoffOverlay().Show();
            Close();
        }

        /// <summary>
        /// true gives the Next button a green gradient with a clear border; false gives it a blue
        /// gradient, a faint border and dimmed text.
        /// </summary>
        private void SetNextSaved(bool saved)
        {
            if (saved)
            {
                NextBtn.Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32),
                    System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20), 0);
                NextBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
            }
            else
            {
                NextBtn.Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0),
                    System.Windows.Media.Color.FromRgb(0x0D, 0x47, 0xA1), 0);
                NextBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
                NextBtn.Foreground  = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
            }
        }

        // -----------------------------------------------------------------
        // Window chrome
        // -----------------------------------------------------------------
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        /// <summary>
        /// Window chrome: a left-button drag anywhere moves the window, and the close button goes
        /// through OnClosed like navigation does.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)               => Close();

        // -----------------------------------------------------------------
        // INotifyPropertyChanged
        // -----------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises
        /// PropertyChanged without naming itself.
        /// </summary>
        protected void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
