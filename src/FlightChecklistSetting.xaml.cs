/*
 * A settings window where the user picks an airport, weather, wind and runway option, each saved
 * to application settings the moment it is clicked. It also lists saved session JSON files from a
 * per-user folder, previews the selected one and copies its calibration values into application
 * settings. Window_Loaded fills the button groups, restores the stored choices, builds the session
 * list, places the window and fades it in. The Skip and Back commands arriving through
 * CommandBridge reach the same navigation handlers as the buttons. Those subscriptions are removed
 * in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using DrawingRectangle = System.Drawing.Rectangle;

namespace RenneRia
{
    public partial class FlightChecklistSetting : Window
    {
        // ── Per-session save folder ──────────────────────────────────────────────
        private static string SaveFolder =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DaldaTro", "Sessions");
        // ─────────────────────────────────────────────────────────────────────────

        private string _airport = "IBA";
        /// <summary>
        /// Each field holds the Tag text of the chosen button in its group, and these defaults stay
        /// in place when the stored setting is empty. SetActiveButton matches the value against Tag
        /// with case-sensitive equality, so any default must match a Tag exactly.
        /// </summary>
        private string _weather = "Sunny";
        private string _wind = "0";
        private string _runway = "Hangar";

        /// <summary>
        /// These lists stay empty until Window_Loaded fills them, so SetActiveButton highlights
        /// nothing if it runs before then.
        /// </summary>
        private readonly List<Button> _airportBtns = new();
        private readonly List<Button> _weatherBtns = new();
        private readonly List<Button> _windBtns = new();
        private readonly List<Button> _runwayBtns = new();

        // Maps combo display name → full file path, populated on each refresh.
        private readonly Dictionary<string, string> _sessionPaths = new();

        public FlightChecklistSetting()
        {
            InitializeComponent();

            // CommandBridge events are accessed through the type, so they are static. They keep a
            // reference to this window until OnClosed removes the handlers.
            CommandBridge.SkipPanelCheckBox += SkipPanelBox;
            CommandBridge.BackPanelCheckBox += BackPanelBox;
        }

        private void SkipPanelBox(string command)
        {
            if (command != "Skip") return;
            // Dispatcher.Invoke runs the handler on the window's UI thread, whatever thread raised
            // the command, and blocks the caller until it finishes. The null sender and args are
            // never read by the click handler.
            Dispatcher.Invoke(() => NextButton_Click(null, null));
        }

        private void BackPanelBox(string command)
        {
            if (command != "Back") return;
            Dispatcher.Invoke(() => BackButton_Click(null, null));
        }

        protected override void OnClosed(EventArgs e)
        {
            // Without this, a closed window would still be asked to navigate on later Skip or Back
            // commands.
            CommandBridge.SkipPanelCheckBox -= SkipPanelBox;
            CommandBridge.BackPanelCheckBox -= BackPanelBox;
            base.OnClosed(e);
        }

        private void PositionOverlay()
        {
            var primary = Forms.Screen.PrimaryScreen;
            // The first screen that is not primary is chosen whenever one exists, despite the
            // variable's name. With a single monitor the primary screen is kept.
            foreach (var s in Forms.Screen.AllScreens)
                if (!s.Primary) { primary = s; break; }
            var wa = primary.WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // WorkingArea is in physical pixels, so it is divided by the DPI scale to get WPF
            // units, leaving a 20-unit margin at the bottom-right. For example, Right 3840 at
            // scale 1.5 gives 2560, and a 400-wide window gets Left = 2560 - 400 - 20 = 2140.
            Left = wa.Right / dpi.DpiScaleX - Width - 20;
            Top = wa.Bottom / dpi.DpiScaleY - Height - 20;
        }

        // ── Group helpers ─────────────────────────────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The groups must be filled before LoadSavedSettings, because that method highlights
            // buttons through these lists.
            _airportBtns.AddRange(new[] { BtnAirport_IBA, BtnAirport_MNL, BtnAirport_CEB, BtnAirport_DVO });
            _weatherBtns.AddRange(new[] { BtnWeather_Sunny, BtnWeather_Cloudy, BtnWeather_Rain, BtnWeather_Storm });
            _windBtns.AddRange(new[] { BtnWind_0, BtnWind_5, BtnWind_10, BtnWind_15, BtnWind_20 });
            _runwayBtns.AddRange(new[] { BtnRunway_Hangar, BtnRunway_RW05, BtnRunway_RW23, BtnRunway_Apron });

            LoadSavedSettings();
            RefreshSessionList();
            // Positioning uses the window's Width and Height, so it needs them to be set.
            PositionOverlay();

            // FindResource throws if the FadeIn resource key is missing.
            Storyboard fadeIn = (Storyboard)FindResource("FadeIn");
            fadeIn.Begin(this);
        }

        /// <summary>Restore previously chosen settings from app config.</summary>
        private void LoadSavedSettings()
        {
            var s = RenneRia.Properties.Settings.Default;

            // Stored values are not checked against the button tags. An unknown value lights no
            // button in its group, but its label still shows it.
            if (!string.IsNullOrEmpty(s.SettingAirport)) _airport = s.SettingAirport;
            if (!string.IsNullOrEmpty(s.SettingWeather)) _weather = s.SettingWeather;
            if (!string.IsNullOrEmpty(s.SettingWind)) _wind = s.SettingWind;
            if (!string.IsNullOrEmpty(s.SettingRunway)) _runway = s.SettingRunway;

            SetActiveButton(_airportBtns, _airport);
            SetActiveButton(_weatherBtns, _weather);
            SetActiveButton(_windBtns, _wind);
            SetActiveButton(_runwayBtns, _runway);

            AirportValueLabel.Text = _airport.ToUpper();
            WeatherValueLabel.Text = _weather.ToUpper();
            // Wind is shown as stored, while the other three labels are upper-cased.
            WindValueLabel.Text = _wind;
            RunwayValueLabel.Text = _runway.ToUpper();
        }

        /// <summary>Persist current selections to app config.</summary>
        private void SaveSettings()
        {
            var s = RenneRia.Properties.Settings.Default;
            s.SettingAirport = _airport;
            s.SettingWeather = _weather;
            s.SettingWind = _wind;
            s.SettingRunway = _runway;
            // Save runs on every option click, so each choice persists at once.
            s.Save();
        }

        private void AirportOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // A button with no Tag keeps the previous value instead of clearing it.
            _airport = btn.Tag?.ToString() ?? _airport;
            AirportValueLabel.Text = _airport.ToUpper();
            SetActiveButton(_airportBtns, _airport);
            SaveSettings();
        }

        private void WeatherOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            _weather = btn.Tag?.ToString() ?? _weather;
            WeatherValueLabel.Text = _weather.ToUpper();
            SetActiveButton(_weatherBtns, _weather);
            SaveSettings();
        }

        private void WindOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            _wind = btn.Tag?.ToString() ?? _wind;
            WindValueLabel.Text = _wind;
            SetActiveButton(_windBtns, _wind);
            SaveSettings();
        }

        private void RunwayOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            _runway = btn.Tag?.ToString() ?? _runway;
            RunwayValueLabel.Text = _runway.ToUpper();
            SetActiveButton(_runwayBtns, _runway);
            SaveSettings();
        }

        private void SetActiveButton(List<Button> group, string activeTag)
        {
            Style active = (Style)FindResource("OptionBtnActive");
            Style inactive = (Style)FindResource("OptionBtn");

            // Styles are looked up on each call. A button with a null Tag always gets the inactive
            // style.
            foreach (Button b in group)
                b.Style = b.Tag?.ToString() == activeTag ? active : inactive;
        }

        // ── Per-session load logic ───────────────────────────────────────────────

        /// <summary>
        /// Scans the save folder and fills the combo with Name — Date entries.
        /// Each session is its own .json file; newest sessions appear first.
        /// </summary>
        private void RefreshSessionList()
        {
            // Both are cleared together, because combo item strings are the keys into
            // _sessionPaths.
            SessionFileCombo.Items.Clear();
            _sessionPaths.Clear();

            SessionInfoCard.Visibility = Visibility.Collapsed;
            LoadSessionBtn.IsEnabled = false;
            SessionStatusLabel.Visibility = Visibility.Collapsed;
            ResetLoadButton();

            // Placeholder items are never keys in _sessionPaths. The selection handler therefore
            // treats them as no session and keeps the load button disabled.
            if (!Directory.Exists(SaveFolder))
            {
                SessionFileCountLabel.Text = "0 files";
                SessionFileCombo.Items.Add("(no sessions folder found)");
                SessionFileCombo.SelectedIndex = 0;
                return;
            }

            // Files are ordered by last write time, newest first.
            var files = Directory.GetFiles(SaveFolder, "*.json")
                                 .OrderByDescending(f => File.GetLastWriteTime(f))
                                 .ToList();

            // One file gives "1 file", and three give "3 files".
            SessionFileCountLabel.Text = $"{files.Count} file{(files.Count == 1 ? "" : "s")}";

            if (files.Count == 0)
            {
                SessionFileCombo.Items.Add("(no saved sessions)");
                SessionFileCombo.SelectedIndex = 0;
                return;
            }

            // Index 0 is a header entry, so no session is previewed until the user picks one.
            SessionFileCombo.Items.Add("— select a session —");

            foreach (string path in files)
            {
                // Default label = filename without extension
                string label = Path.GetFileNameWithoutExtension(path);

                // Try to read saveName from the JSON wrapper for a nicer label
                try
                {
                    // The file is read here only for its label. It is read again on selection and
                    // again on load.
                    string json = File.ReadAllText(path);
                    var rec = JsonSerializer.Deserialize<SavedSessionRecord>(json);
                    if (rec != null && !string.IsNullOrWhiteSpace(rec.SaveName))
                        label = rec.SaveName;
                }
                catch { /* keep filename label */ }

                // Guard against duplicate combo labels
                string comboLabel = label;
                // Repeated labels get numbered. Three files saved as "Morning" become "Morning",
                // "Morning (2)" and "Morning (3)". The while loop also skips a number that another
                // label already uses.
                int suffix = 2;
                while (_sessionPaths.ContainsKey(comboLabel))
                    comboLabel = $"{label} ({suffix++})";

                _sessionPaths[comboLabel] = path;
                SessionFileCombo.Items.Add(comboLabel);
            }

            // Clear left the index at -1, so setting it to 0 raises SelectionChanged. That handler
            // then meets the placeholder and resets the card.
            SessionFileCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Fires when the user picks a session from the combo.
        /// Reads the file and populates the info card.
        /// </summary>
        private void SessionFileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also covers a null SelectedItem, which occurs while the items are being
            // cleared.
            if (SessionFileCombo.SelectedItem is not string comboLabel
                || !_sessionPaths.TryGetValue(comboLabel, out string? filePath))
            {
                SessionInfoCard.Visibility = Visibility.Collapsed;
                LoadSessionBtn.IsEnabled = false;
                ResetLoadButton();
                return;
            }

            try
            {
                string json = File.ReadAllText(filePath);
                var rec = JsonSerializer.Deserialize<SavedSessionRecord>(json);
                // Deserialize returns null for a JSON null. Throwing sends that case to the same
                // error display as malformed JSON.
                if (rec == null) throw new Exception("Empty record.");

                SessionInfoName.Text = string.IsNullOrWhiteSpace(rec.SaveName)
                    ? Path.GetFileNameWithoutExtension(filePath)
                    : rec.SaveName;

                // The date is parsed using the current culture and shown as day, short month,
                // year, two spaces, then 24-hour time. Unparseable text is shown as it is, and
                // null becomes empty.
                SessionInfoDate.Text = DateTime.TryParse(rec.SavedAt, out var dt)
                    ? dt.ToString("dd MMM yyyy  HH:mm")
                    : rec.SavedAt ?? "";

                // A missing Data block is replaced with defaults so the preview still shows.
                // LoadSession_Click instead rejects a file without Data.
                var sd = rec.Data ?? new SessionData();
                // A non-blank profile is appended after a dot separator. A blank one leaves only
                // the flight time.
                string gear = string.IsNullOrWhiteSpace(sd.ActiveProfile)
                    ? ""
                    : "  ·  " + sd.ActiveProfile;
                SessionInfoFlight.Text = $"Flight  {sd.SavedFlightTime}{gear}";

                SessionInfoCard.Visibility = Visibility.Visible;
                SessionStatusLabel.Visibility = Visibility.Collapsed;
                LoadSessionBtn.IsEnabled = true;

                // Style the button as active
                LoadSessionBtn.Background = new LinearGradientBrush(
                    Color.FromRgb(21, 101, 192), Color.FromRgb(13, 71, 161), 0);
                LoadSessionBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x4A, 66, 165, 245));
                LoadSessionBtn.Foreground = new SolidColorBrush(Colors.White);
            }
            catch (Exception ex)
            {
                // On any read or parse error the preview is hidden and the load button disabled,
                // with the exception message shown instead.
                SessionInfoCard.Visibility = Visibility.Collapsed;
                LoadSessionBtn.IsEnabled = false;
                ResetLoadButton();

                SessionStatusLabel.Text = "✕  Could not read: " + ex.Message;
                SessionStatusLabel.Foreground =
                    new SolidColorBrush(Color.FromRgb(0xFF, 0x72, 0x43));
                SessionStatusLabel.Visibility = Visibility.Visible;
            }
        }

        private void ResetLoadButton()
        {
            // These dim brushes mark the load button as unusable. They are applied wherever no
            // loadable session is selected.
            LoadSessionBtn.Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            LoadSessionBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
            LoadSessionBtn.Foreground = new SolidColorBrush(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF));
        }

        private void RefreshSessions_Click(object sender, RoutedEventArgs e)
            => RefreshSessionList();

        private void OpenSessionFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists, so the file browser always
                // has a folder to open. Failures here are ignored.
                Directory.CreateDirectory(SaveFolder);
                System.Diagnostics.Process.Start("explorer.exe", SaveFolder);
            }
            catch { }
        }

        private void LoadSession_Click(object sender, RoutedEventArgs e)
        {
            // A placeholder selection has no path, so the click does nothing.
            if (SessionFileCombo.SelectedItem is not string comboLabel
                || !_sessionPaths.TryGetValue(comboLabel, out string? filePath))
                return;

            try
            {
                // The file is read again, so the values written come from its current content, not
                // from the preview.
                string json = File.ReadAllText(filePath);
                var rec = JsonSerializer.Deserialize<SavedSessionRecord>(json);

                // A null record and a record without Data both fail here and are reported in the
                // status label.
                if (rec?.Data == null) throw new Exception("No data in file.");

                var sd = rec.Data;

                // ── Restore into Settings so the rest of the app picks it up ──
                var s = RenneRia.Properties.Settings.Default;
                // Values are copied field by field, so a SessionData property with no assignment
                // here never reaches these individual settings.
                s.ActiveProfile = sd.ActiveProfile;
                s.SavedFlightTime = sd.SavedFlightTime;
                s.FlightEndedAt = sd.FlightEndedAt;

                // Calibration — Roll
                s.CenterRoll = sd.CenterRoll;
                s.RollLeftRaw = sd.RollLeftRaw;
                s.RollRightRaw = sd.RollRightRaw;
                s.SmallestRoll = sd.SmallestRoll;
                s.LargestRoll = sd.LargestRoll;

                // Calibration — Pitch
                s.CenterPitch = sd.CenterPitch;
                s.PitchForwardRaw = sd.PitchForwardRaw;
                s.PitchBackRaw = sd.PitchBackRaw;
                s.SmallestPitch = sd.SmallestPitch;
                s.LargestPitch = sd.LargestPitch;

                // Calibration — Yaw
                s.YawCenter = sd.YawCenter;
                s.YawLeftRaw = sd.YawLeftRaw;
                s.YawRightRaw = sd.YawRightRaw;
                s.YawMin = sd.YawMin;
                s.YawMax = sd.YawMax;

                // Calibration — Pedals
                s.LeftMin = sd.LeftMin;
                s.LeftMax = sd.LeftMax;
                s.RightMin = sd.RightMin;
                s.RightMax = sd.RightMax;

                // Full snapshot — overwrite the JSON key too
                s.SessionData = System.Text.Json.JsonSerializer.Serialize(sd);
                // A single Save after all assignments persists the whole snapshot at once.
                s.Save();

                // A null SaveName shows as empty quotes.
                SessionStatusLabel.Text =
                    $"✓  Loaded \"{rec.SaveName}\" — calibration values restored.";
                SessionStatusLabel.Foreground =
                    new SolidColorBrush(Color.FromRgb(0x81, 0xC7, 0x84));
                SessionStatusLabel.Visibility = Visibility.Visible;

                // Auto-hide the success label after 4 s
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                // The tick stops its own timer, so the label is hidden only once, four seconds
                // after this load.
                timer.Tick += (_, __) => { timer.Stop(); SessionStatusLabel.Visibility = Visibility.Collapsed; };
                timer.Start();
            }
            catch (Exception ex)
            {
                // The failure message has no timer. It stays until a new selection or a refresh
                // hides it.
                SessionStatusLabel.Text = "✕  Load failed: " + ex.Message;
                SessionStatusLabel.Foreground =
                    new SolidColorBrush(Color.FromRgb(0xFF, 0x72, 0x43));
                SessionStatusLabel.Visibility = Visibility.Visible;
            }
        }
        // ─────────────────────────────────────────────────────────────────────────

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();

        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => Close();

        /// <summary>
        /// This guard stops a second navigation when the button and a Skip command both fire, or
        /// one fires twice, before the window finishes closing.
        /// </summary>
        private bool _nextNavigated = false;

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_nextNavigated) return;
            _nextNavigated = true;
            // The next window is shown before this one closes. Closing then runs OnClosed, which
            // removes the command handlers.
            var next = new ClassSettings.C172CockpitPreflightOverlay();
            next.Show();
            Close();
        }

        private bool _backNavigated = false;

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // This uses the same once-only guard as NextButton_Click, so repeated Back triggers
            // open a single main window.
            if (_backNavigated) return;
            _backNavigated = true;
            new MainWindow().Show();
            Close();
        }
    }
}
