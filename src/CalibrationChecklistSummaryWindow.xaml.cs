/*
 * Shows an end-of-session summary: on load it reads the stored session, fills the profile and
 * flight-time labels, and builds the checklist tiles and the calibration cards entirely in code.
 * The SessionData held in _session is the shared state that every populate, save and export
 * handler reads, so none of them can work before Window_Loaded has assigned it. A save panel,
 * opened and closed by storyboards and guarded by _savePanelOpen, writes the session plus a name
 * and timestamp as indented JSON into a per-user folder. Export copies a plain-text report to the
 * clipboard, and Done fades the window out before closing it.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RenneRia
{
    public partial class CalibrationChecklistSummaryWindow : Window
    {
        /// <summary>
        /// Assigned only in Window_Loaded and null until then; every Populate method and the save
        /// and export handlers dereference it without a null check.
        /// </summary>
        private SessionData _session;

        // ── Palette ───────────────────────────────────────────────────
        private static readonly Color Blue        = Color.FromRgb(21,  101, 192); // #1565C0 pill top
        private static readonly Color BlueDeep    = Color.FromRgb(13,  71,  161); // #0D47A1 pill bottom
        private static readonly Color BlueLight   = Color.FromRgb(100, 181, 246); // #64B5F6 value
        /// <summary>
        /// The Bg and Border variants reuse the base RGB with a low alpha (16 and 34 of 255), so
        /// tiles and cards are faint tints over whatever lies behind the window.
        /// </summary>
        private static readonly Color BlueBg      = Color.FromArgb(16, 21, 101, 192);
        private static readonly Color BlueBorder  = Color.FromArgb(34, 21, 101, 192);
        private static readonly Color BlueText    = Color.FromArgb(119, 100, 181, 246); // rgba(64b5f6,.45)

        private static readonly Color Green       = Color.FromRgb(129, 199, 132); // #81C784 pill top
        private static readonly Color GreenDeep   = Color.FromRgb(56,  142, 60);  // #388E3C pill bottom
        private static readonly Color GreenBg     = Color.FromArgb(16, 129, 199, 132);
        private static readonly Color GreenBorder = Color.FromArgb(34, 129, 199, 132);
        private static readonly Color GreenText  = Color.FromArgb(119, 129, 199, 132); // rgba(81c784,.45)

        private static readonly Color Orange      = Color.FromRgb(255, 183, 77);  // #FFB74D pill top
        private static readonly Color OrangeBg    = Color.FromArgb(16, 255, 183, 77);
        private static readonly Color OrangeBorder= Color.FromArgb(34, 255, 183, 77);
        private static readonly Color OrangeText  = Color.FromArgb(119, 255, 183, 77); // rgba(ffb74d,.45)

        // Card backgrounds
        private static readonly Color CardBg      = Color.FromArgb(14, 13, 26, 46);
        private static readonly Color TextPrimary = Color.FromRgb(255, 255, 255);
        private static readonly Color TextMuted   = Color.FromArgb(85, 255, 255, 255);

        /// <summary>
        /// Array order sets the number shown on each tile (index + 1), and through number % 3 the
        /// tile's colour group. The export report lists the names in the same order.
        /// </summary>
        private static readonly string[] ChecklistNames = new[]
        {
            "PRE-FLIGHT INSPECTION",
            "BEFORE STARTING ENGINE",
            "STARTING ENGINE",
            "BEFORE TAKEOFF",
            "NORMAL TAKEOFF",
            "ENROUTE CLIMB & CRUISE",
            "BEFORE LANDING",
            "NORMAL LANDING",
            "AFTER LANDING & SECURING"
        };

        // ── Save folder ───────────────────────────────────────────────
        private static string SaveFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DaldaTro", "Sessions");

        /// <summary>
        /// Keeps the open and close storyboards from running twice in a row. Cancel and a
        /// successful confirm set it back to false; a failed save leaves it true.
        /// </summary>
        private bool _savePanelOpen = false;

        public CalibrationChecklistSummaryWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it reads Width and Height. If either were
            // still NaN (auto size), Left or Top would become NaN as well.
            PositionWindow();
        }

        private void PositionWindow()
        {
            // Prefers the first non-primary monitor in AllScreens order and falls back to the
            // primary one when only a single screen is attached.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (!s.Primary) { screen = s; break; }

            // WorkingArea excludes the taskbar and is in device pixels, while WPF's Left and Top
            // are in device-independent units; hence the division by the DPI scale below.
            var area = screen.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Worked example: a working area 1920 px wide starting at 0, at scale 1.5, is 1280
            // units wide; a 900-wide window gets Left = 0 + (1280 - 900) / 2 = 190.
            Left = area.Left / dpi.DpiScaleX + (area.Width  / dpi.DpiScaleX - Width)  / 2.0;
            Top  = area.Top  / dpi.DpiScaleY + (area.Height / dpi.DpiScaleY - Height) / 2.0;
        }

        // ── Populate ─────────────────────────────────────────────────
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace settings string means no session has been stored in the
            // current form, so the legacy migration builds one; otherwise the stored session is
            // loaded.
            _session = string.IsNullOrWhiteSpace(RenneRia.Properties.Settings.Default.SessionData)
                ? SessionData.MigrateFromLegacy()
                : SessionData.Load();

            // All four calls read _session, so they must follow the assignment above. The
            // storyboards start afterwards so they animate content that has already been filled
            // in.
            PopulateProfile();
            PopulateFlightTime();
            PopulateChecklists();
            PopulateCalibration();

            ((Storyboard)FindResource("FadeInSlide")).Begin(this);
            ((Storyboard)FindResource("StarPulse")).Begin(this);
        }

        private void PopulateProfile()
        {
            // An empty or whitespace profile hides the pill and blanks the hero name instead of
            // showing an empty pill.
            string p = _session.ActiveProfile;
            if (!string.IsNullOrWhiteSpace(p))
            {
                ProfilePillText.Text = p;
                HeroProfileName.Text = p;
                ProfilePill.Visibility = Visibility.Visible;
            }
            else
            {
                ProfilePill.Visibility  = Visibility.Collapsed;
                HeroProfileName.Text    = "";
            }
        }

        private void PopulateFlightTime()
        {
            // A missing saved time shows as zero duration rather than an empty label.
            FlightTimeText.Text = string.IsNullOrWhiteSpace(_session.SavedFlightTime)
                ? "00:00:00"
                : _session.SavedFlightTime;

            // TryParse uses the current culture. An empty or unparseable end time falls back to
            // the moment the window loaded, so the label always shows some timestamp.
            if (!string.IsNullOrWhiteSpace(_session.FlightEndedAt) &&
                DateTime.TryParse(_session.FlightEndedAt, out DateTime dt))
                FlightEndedLabel.Text = $"Session ended  {dt:dd MMM yyyy  ·  HH:mm}";
            else
                FlightEndedLabel.Text = $"Session ended  {DateTime.Now:dd MMM yyyy  ·  HH:mm}";
        }

        private void PopulateChecklists()
        {
            // Clearing first lets this run again without duplicating tiles; one tile is added per
            // entry in ChecklistNames.
            ChecklistWrap.Children.Clear();
            for (int i = 0; i < ChecklistNames.Length; i++)
            {
                ChecklistWrap.Children.Add(BuildChecklistTile(ChecklistNames[i], i + 1));
            }
        }

        private UIElement BuildChecklistTile(string name, int number)
        {
            // Colours cycle in threes by number: 1, 4, 7 give remainder 1 and fall to the blue
            // branch; 2, 5, 8 give 2 and are green; 3, 6, 9 give 0 and are orange.
            int group = number % 3;
            Color tileBg     = group == 0 ? OrangeBg     : group == 2 ? GreenBg     : BlueBg;
            Color tileBorder = group == 0 ? OrangeBorder : group == 2 ? GreenBorder : BlueBorder;
            Color pillTop    = group == 0 ? Orange      : group == 2 ? Green      : BlueLight;
            Color pillBot    = group == 0 ? System.Windows.Media.Color.FromRgb(0xE6, 0x51, 0x00) : group == 2 ? GreenDeep : Blue;
            Color tickColor  = group == 0 ? Orange      : group == 2 ? Green     : BlueLight;

            // The fixed 208 x 56 size plus a 3-unit margin gives every tile the same footprint, so
            // the WrapPanel-style container lines them up in even rows.
            var tile = new System.Windows.Controls.Border
            {
                Width  = 208, Height = 56,
                CornerRadius    = new CornerRadius(8),
                Background      = new SolidColorBrush(tileBg),
                BorderBrush     = new SolidColorBrush(tileBorder),
                BorderThickness = new Thickness(1),
                Margin          = new Thickness(3)
            };

            var grid = new System.Windows.Controls.Grid();
            // Three columns: a fixed 42 for the numbered circle, a star column that takes the
            // remaining width for the wrapping name, and a fixed 28 for the tick.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(42) });  // circle
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(28) });  // check

            // Circle badge
            var circle = new System.Windows.Controls.Border
            {
                Width  = 24, Height = 24,
                CornerRadius    = new CornerRadius(12),
                Background      = new LinearGradientBrush(pillTop, pillBot,
                                      new System.Windows.Point(0,0), new System.Windows.Point(0,1)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = pillTop, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.4
                }
            };
            circle.Child = new System.Windows.Controls.TextBlock
            {
                Text                = number.ToString(),
                Foreground          = new SolidColorBrush(TextPrimary),
                FontFamily          = new System.Windows.Media.FontFamily("Montserrat"),
                FontSize            = 9,
                FontWeight          = FontWeights.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(circle, 0);

            // Name
            var label = new System.Windows.Controls.TextBlock
            {
                Text          = name,
                Foreground    = new SolidColorBrush(TextPrimary),
                FontFamily    = new System.Windows.Media.FontFamily("Montserrat"),
                FontSize      = 8,
                FontWeight    = FontWeights.Bold,
                TextWrapping  = TextWrapping.Wrap,
                LineHeight    = 13,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin        = new Thickness(0, 0, 4, 0)
            };
            System.Windows.Controls.Grid.SetColumn(label, 1);

            // Tick
            var tick = new System.Windows.Controls.TextBlock
            {
                Text                = "✓",
                Foreground          = new SolidColorBrush(tickColor),
                FontFamily          = new System.Windows.Media.FontFamily("Montserrat"),
                FontSize            = 15,
                FontWeight          = FontWeights.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(tick, 2);

            // Each child's column was assigned above through Grid.SetColumn, so the order of
            // adding does not affect layout, only which element draws on top.
            grid.Children.Add(circle);
            grid.Children.Add(label);
            grid.Children.Add(tick);

            tile.Child = grid;
            return tile;
        }

        private void PopulateCalibration()
        {
            CalibGrid.Children.Clear();
            // Row definitions are cleared along with the children; otherwise a second call would
            // append five more Auto rows after the old ones.
            CalibGrid.RowDefinitions.Clear();

            var s = _session;

            // Each group carries a title, a colour style (0, 1 or 2) and rows of (label, value,
            // bar minimum, bar maximum, draw centre mark). Every row in a group uses the axis's
            // own minimum and maximum as its bar range, so the Min row always draws an empty bar
            // and the Max row a full one whenever Max exceeds Min. Only the three Center rows
            // request the centre mark.
            var groups = new (string title, int style, (string label, int val, int barMin, int barMax, bool center)[] rows)[]
            {
                ("YOKE  ·  ROLL AXIS", 0, new[] {
                    ("Center",    s.CenterRoll,    s.SmallestRoll, s.LargestRoll, true),
                    ("Left Raw",  s.RollLeftRaw,   s.SmallestRoll, s.LargestRoll, false),
                    ("Right Raw", s.RollRightRaw,  s.SmallestRoll, s.LargestRoll, false),
                    ("Min",       s.SmallestRoll,  s.SmallestRoll, s.LargestRoll, false),
                    ("Max",       s.LargestRoll,   s.SmallestRoll, s.LargestRoll, false),
                }),
                ("YOKE  ·  PITCH AXIS", 1, new[] {
                    ("Center",       s.CenterPitch,    s.SmallestPitch, s.LargestPitch, true),
                    ("Forward Raw",  s.PitchForwardRaw,s.SmallestPitch, s.LargestPitch, false),
                    ("Back Raw",     s.PitchBackRaw,   s.SmallestPitch, s.LargestPitch, false),
                    ("Min",          s.SmallestPitch,  s.SmallestPitch, s.LargestPitch, false),
                    ("Max",          s.LargestPitch,   s.SmallestPitch, s.LargestPitch, false),
                }),
                ("RUDDER  ·  YAW AXIS", 0, new[] {
                    ("Center",    s.YawCenter,   s.YawMin, s.YawMax, true),
                    ("Left Raw",  s.YawLeftRaw,  s.YawMin, s.YawMax, false),
                    ("Right Raw", s.YawRightRaw, s.YawMin, s.YawMax, false),
                    ("Min",       s.YawMin,      s.YawMin, s.YawMax, false),
                    ("Max",       s.YawMax,      s.YawMin, s.YawMax, false),
                }),
                ("BRAKE  ·  LEFT TOE", 1, new[] {
                    ("Rest (Min)", s.LeftMin, s.LeftMin, s.LeftMax, false),
                    ("Full (Max)", s.LeftMax, s.LeftMin, s.LeftMax, false),
                }),
                ("BRAKE  ·  RIGHT TOE", 2, new[] {
                    ("Rest (Min)", s.RightMin, s.RightMin, s.RightMax, false),
                    ("Full (Max)", s.RightMax, s.RightMin, s.RightMax, false),
                }),
            };

            // One Auto-height row is added per group and the counter places each card in it,
            // giving five stacked cards in the order listed above.
            int row = 0;
            foreach (var (title, style, rows) in groups)
            {
                CalibGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                var groupCard = BuildCalibGroup(title, style, rows);
                System.Windows.Controls.Grid.SetRow(groupCard, row++);
                CalibGrid.Children.Add(groupCard);
            }
        }

        /// <summary>
        /// Builds one card: a header with a thin gradient pill and the title, a hairline groove,
        /// then one BuildCalibRow result per row, all stacked vertically.
        /// </summary>
        private UIElement BuildCalibGroup(
            string title, int style,
            (string label, int val, int barMin, int barMax, bool center)[] rows)
        {
            // style 0=Blue (BlueLight section, Blue accent)
            // style 1=Green (Green section, GreenDeep accent)
            // style 2=Orange (Orange section)
            Color sec      = style == 0 ? BlueLight : style == 1 ? Green   : Orange;
            // Any style other than 0 or 1 takes the orange branch in each of these ternaries, so
            // style 2 and any unexpected value look the same.
            Color pillTop  = style == 0 ? Blue      : style == 1 ? GreenDeep : System.Windows.Media.Color.FromRgb(230, 81, 0);
            Color cardBorder = style == 0 ? BlueBorder : style == 1 ? GreenBorder : OrangeBorder;
            Color secColor = style == 0 ? BlueText : style == 1 ? GreenText : OrangeText;
            Color barFill  = style == 0 ? BlueLight : style == 1 ? Green : Orange;

            var card = new System.Windows.Controls.Border
            {
                CornerRadius    = new CornerRadius(9),
                Background      = new SolidColorBrush(CardBg),
                BorderBrush     = new SolidColorBrush(cardBorder),
                BorderThickness = new Thickness(1),
                Margin          = new Thickness(0, 0, 0, 8),
                Padding         = new Thickness(12, 10, 12, 10)
            };

            var stack = new System.Windows.Controls.StackPanel();

            // Section header
            var headerRow = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 7) };

            // Mini pill
            var pill = new System.Windows.Controls.Border
            {
                Width  = 3,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = new LinearGradientBrush(
                    sec,
                    pillTop,
                    new System.Windows.Point(0,0), new System.Windows.Point(0,1)),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = sec, BlurRadius = 5, ShadowDepth = 0, Opacity = 0.4
                }
            };
            System.Windows.Controls.DockPanel.SetDock(pill, System.Windows.Controls.Dock.Left);

            var header = new System.Windows.Controls.TextBlock
            {
                Text          = title,
                FontFamily    = new System.Windows.Media.FontFamily("Montserrat"),
                FontSize      = 8,
                FontWeight    = FontWeights.Black,
                Foreground    = new SolidColorBrush(secColor),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            headerRow.Children.Add(pill);
            headerRow.Children.Add(header);
            stack.Children.Add(headerRow);

            // Groove line
            var groove = new System.Windows.Controls.Border
            {
                Height     = 1,
                Background = new SolidColorBrush(Color.FromArgb(20, cardBorder.R, cardBorder.G, cardBorder.B)),
                Margin     = new Thickness(0, 0, 0, 6)
            };
            stack.Children.Add(groove);

            // The section colour is passed as the left end of each bar's gradient, and barFill as
            // its glow and faded right end.
            foreach (var (label, val, barMin, barMax, center) in rows)
                stack.Children.Add(BuildCalibRow(label, val, barMin, barMax, center, barFill, sec));

            card.Child = stack;
            return card;
        }

        private UIElement BuildCalibRow(string label, int value, int barMin, int barMax, bool showCenterMark, Color barFill, Color accentTop)
        {
            // The row is a vertical stack: the label-and-value line on top, the bar track below
            // it.
            var row = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 3, 0, 5) };

            // Label + Value
            var labelRow = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 3) };

            var lbl = new System.Windows.Controls.TextBlock
            {
                Text       = label,
                FontFamily = new System.Windows.Media.FontFamily("Montserrat"),
                FontSize   = 8.5,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(TextMuted),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            var val = new System.Windows.Controls.TextBlock
            {
                Text       = value.ToString(),
                FontFamily = new System.Windows.Media.FontFamily("Montserrat"),
                FontSize   = 9.5,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(TextPrimary),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = barFill, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.3
                }
            };

            System.Windows.Controls.DockPanel.SetDock(lbl, System.Windows.Controls.Dock.Left);
            // DockPanel fills its last child by default, so val takes the remaining width; its
            // Right alignment then pushes the number to the far edge, opposite the label.
            System.Windows.Controls.DockPanel.SetDock(val, System.Windows.Controls.Dock.Right);
            labelRow.Children.Add(lbl);
            labelRow.Children.Add(val);
            row.Children.Add(labelRow);

            // Progress bar (track + fill)
            int range = barMax - barMin;
            // Maps the value to 0..1 within its bar range and clamps it. Example: min 100, max
            // 900, value 500 gives 400 / 800 = 0.5; a value of 50 clamps to 0 and 1000 to 1. A
            // zero or negative range gives 0, so the bar shows empty instead of dividing by zero.
            double fillFraction = range > 0 ? Math.Max(0, Math.Min(1, (value - barMin) / (double)range)) : 0;

            // Track
            var track = new System.Windows.Controls.Border
            {
                Height         = 5,
                CornerRadius   = new CornerRadius(3),
                Background     = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                BorderBrush    = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                BorderThickness= new Thickness(1),
                // Do NOT use ClipToBounds — it kills the glow outside the track bounds
            };

            // Outer grid holds the track
            var trackGrid = new System.Windows.Controls.Grid();

            // Proportional fill
            var fillGrid = new System.Windows.Controls.Grid();
            // Use star column widths for proportional fill
            fillGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(fillFraction, GridUnitType.Star) });
            // The two star weights always sum to 1, so the first column's share of the track width
            // equals fillFraction; at 0.5 both halves are equal, and at 0 the fill column has no
            // width at all.
            fillGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1 - fillFraction, GridUnitType.Star) });

            // Inner fill bar with rounded left-only corners
            var fillInner = new System.Windows.Controls.Border
            {
                Background = new LinearGradientBrush(accentTop,
                    Color.FromArgb(187, barFill.R, barFill.G, barFill.B),
                    new System.Windows.Point(0,0), new System.Windows.Point(1,0)),
                CornerRadius = new CornerRadius(3, 0, 0, 3),
                Margin       = new Thickness(0)
            };
            fillInner.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = barFill, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.5
            };
            // The fill sits only in column 0, so its width follows the proportional column; its
            // right corners stay square so the edge stays straight wherever the fill stops.
            System.Windows.Controls.Grid.SetColumn(fillInner, 0);
            fillGrid.Children.Add(fillInner);

            // Center marker — spans both fill columns so it's always at the true center
            if (showCenterMark)
            {
                var centerLine = new System.Windows.Controls.Border
                {
                    Width      = 1.5,
                    Background = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
                    Margin              = new Thickness(0, -1, 0, -1)
                };
                // Spanning both columns with centred alignment puts the line at the middle of the
                // whole track, the midpoint between bar minimum and maximum, independent of where
                // the fill ends. Its -1 vertical margins let it stick out just past the track's
                // border.
                System.Windows.Controls.Grid.SetColumnSpan(centerLine, 2);
                fillGrid.Children.Add(centerLine);
            }

            // The track owns the fill grid and the outer grid owns the track, so the bar is
            // stretched to the row's width.
            track.Child = fillGrid;
            trackGrid.Children.Add(track);
            row.Children.Add(trackGrid);

            return row;
        }

        // ── Save panel ────────────────────────────────────────────────
        private void SaveSessionButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click while the panel is open is ignored, so the open storyboard does not
            // restart and the typed name is not reset.
            if (_savePanelOpen) return;
            _savePanelOpen = true;

            // The name box is prefilled with the active profile and fully selected, so typing
            // replaces it while pressing confirm keeps it.
            SaveNameBox.Text = _session.ActiveProfile;
            SaveNameBox.SelectAll();
            SaveStatusLabel.Visibility = Visibility.Collapsed;

            ((Storyboard)FindResource("SavePanelOpen")).Begin(this);
        }

        private void SaveCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the open guard: closing an already closed panel does nothing.
            if (!_savePanelOpen) return;
            _savePanelOpen = false;
            ((Storyboard)FindResource("SavePanelClose")).Begin(this);
        }

        private void SaveConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Name fallback chain: the trimmed typed text, then the active profile, then the
                // literal "Session", so the record never carries a blank name.
                string name = SaveNameBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    name = string.IsNullOrWhiteSpace(_session.ActiveProfile)
                        ? "Session"
                        : _session.ActiveProfile;

                // Build the saved record: full SessionData + meta fields
                var record = new SavedSessionRecord
                {
                    SaveName = name,
                    SavedAt  = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Data     = _session
                };

                // Ensure folder exists
                Directory.CreateDirectory(SaveFolder);

                // Filename: "My Session_20260325_143022.json"
                string safe = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
                // Removing invalid file-name characters by splitting on them and joining the
                // pieces: "Run:A/B" becomes "RunAB". A name made only of such characters leaves an
                // empty prefix, giving a file name that starts with the underscore.
                string ts   = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The timestamp has one-second resolution, so two saves with the same name in the
                // same second produce the same path, and the second write replaces the first.
                string file = safe + "_" + ts + ".json";
                string path = Path.Combine(SaveFolder, file);

                string json = System.Text.Json.JsonSerializer.Serialize(record,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // WriteAllText creates the file or overwrites an existing one. Any exception from
                // here or the steps above jumps to the catch before the panel-close lines, so the
                // panel stays open with the error shown.
                File.WriteAllText(path, json);

                // Close the panel
                _savePanelOpen = false;
                ((Storyboard)FindResource("SavePanelClose")).Begin(this);

                // Show confirmation briefly
                SaveStatusLabel.Text       = $"Saved as \"{name}\"  ·  {file}";
                SaveStatusLabel.Foreground = new SolidColorBrush(Green);
                SaveStatusLabel.Visibility = Visibility.Visible;

                // Each successful save starts its own one-shot timer; the handler stops the timer
                // on its first tick, hiding the confirmation after four seconds.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(4)
                };
                timer.Tick += (_, __) =>
                {
                    timer.Stop();
                    SaveStatusLabel.Visibility = Visibility.Collapsed;
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // Any exception during the save is reported through the same status label in
                // orange, using only the exception's message.
                SaveStatusLabel.Text       = "Save failed: " + ex.Message;
                SaveStatusLabel.Foreground = new SolidColorBrush(Orange);
                SaveStatusLabel.Visibility = Visibility.Visible;
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The report is rebuilt from the current session on every click, so it matches what
            // the cards show.
            var s = _session;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=========================================");
            sb.AppendLine("   DALDATRO  -  SESSION SUMMARY");
            // FlightEndedAt is written as stored, without the parsing and fallback
            // PopulateFlightTime applies, so an empty value yields a blank line here.
            sb.AppendLine($"   {s.FlightEndedAt}");
            if (!string.IsNullOrWhiteSpace(s.ActiveProfile))
                sb.AppendLine($"   Profile: {s.ActiveProfile}");
            sb.AppendLine("=========================================");
            sb.AppendLine();
            sb.AppendLine($"  FLIGHT TIME  :  {s.SavedFlightTime}");
            sb.AppendLine();
            sb.AppendLine("-- CHECKLISTS COMPLETED ------------------");
            // Every checklist name is written as ticked; the report holds no per-checklist
            // completion state.
            foreach (var n in ChecklistNames)
                sb.AppendLine($"  [v]  {n}");
            sb.AppendLine();
            sb.AppendLine("-- CALIBRATION VALUES --------------------");
            sb.AppendLine($"  ROLL   Center={s.CenterRoll}  L={s.RollLeftRaw}  R={s.RollRightRaw}  Min={s.SmallestRoll}  Max={s.LargestRoll}");
            sb.AppendLine($"  PITCH  Center={s.CenterPitch}  Fwd={s.PitchForwardRaw}  Back={s.PitchBackRaw}  Min={s.SmallestPitch}  Max={s.LargestPitch}");
            sb.AppendLine($"  YAW    Center={s.YawCenter}  L={s.YawLeftRaw}  R={s.YawRightRaw}  Min={s.YawMin}  Max={s.YawMax}");
            sb.AppendLine($"  BRAKE-L  Rest={s.LeftMin}  Full={s.LeftMax}");
            sb.AppendLine($"  BRAKE-R  Rest={s.RightMin}  Full={s.RightMax}");
            sb.AppendLine();
            sb.AppendLine("=========================================");

            // Clipboard.SetText throws when another process holds the clipboard; the button
            // then says so, and the timer below restores it as well.
            try
            {
                System.Windows.Clipboard.SetText(sb.ToString());
                ExportBtn.Content    = "Copied!";
                ExportBtn.Foreground = new SolidColorBrush(Green);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                ExportBtn.Content    = "Copy failed";
                ExportBtn.Foreground = new SolidColorBrush(Orange);
            }

            // Runs on both the success and failure paths, so the button text and colour are
            // restored two seconds later either way; the timer stops itself after one tick.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                ExportBtn.Content    = "Copy Summary";
                ExportBtn.Foreground = new SolidColorBrush(BlueText);
            };
            timer.Start();
        }

        /// <summary>
        /// DragMove needs the left mouse button to be held down, which this handler's event
        /// guarantees; it lets the window be moved by dragging its body.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();

        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => Close();

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            // Fade out, then close
            var sb = new Storyboard();

            // Animates Opacity from 1 to 0 over 280 ms. Target and property are set explicitly, so
            // Begin needs no containing element.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(280));
            Storyboard.SetTarget(fadeOut, this);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(OpacityProperty));
            sb.Children.Add(fadeOut);

            // Close is deferred to Completed so the fade finishes first; CloseButton_Click, by
            // contrast, closes at once without the fade.
            sb.Completed += (_, __) => Close();
            sb.Begin();
        }
    }
}
