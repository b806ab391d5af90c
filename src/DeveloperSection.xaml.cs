/*
 * Runs a developer window with three panels, Devices, Logs and Settings, that the nav buttons
 * switch between. Clicking a device card routes its Tag string to a calibration window. The log
 * panel reads a JSON array of strings from the Data folder under the application base directory
 * and shows the entries as numbered lines. The settings panel keeps the PanelSkip flag in sync
 * with the persisted settings. It also saves, loads and deletes named profiles as indented JSON
 * files in ProfileFolder. A profile is a snapshot of Settings.Default that ApplySettingsDictionary
 * writes back key by key, so the key lists in the two methods must stay matched.
 */
using Microsoft.FlightSimulator.SimConnect;
using RenneRia.ClassSettings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenneRia
{
    public partial class DeveloperSection : Window
    {
        // Profiles are saved in the user's roaming AppData folder.
        private static readonly string ProfileFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RenneRia", "ConfigProfiles");

        /// <summary>
        /// InitializeComponent builds the XAML elements, so the named controls used by every
        /// handler below, such as LogMessageList and ProfileListBox, are null until it has run.
        /// </summary>
        public DeveloperSection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the open animation, then fills the log list, the PanelSkip toggle and the profile
        /// list, so every panel has content before the user first navigates to it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast throws if the window resources lack an "OpenAnimation" entry or it is not a
            // Storyboard; Begin(this) runs it against this window as the containing object.
            Storyboard openStoryboard = (Storyboard)Resources["OpenAnimation"];
            openStoryboard.Begin(this);

            // Setting PanelSkipToggle.IsChecked in the next step raises Checked when the saved
            // value is true, so PanelSkipToggle_Checked runs during load and saves the same value
            // again.
            LoadLogsFromFile();

            // Populate PanelSkip toggle from saved state
            PanelSkipToggle.IsChecked = RenneRia.Properties.Settings.Default.PanelSkipEnabled;

            // Load profiles list
            RefreshProfileList();
        }

        /// <summary>
        /// DragMove throws InvalidOperationException unless the left button is down, so the drag
        /// starts only on a real press.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ── Navigation ──

        private void NavDevices_Click(object sender, RoutedEventArgs e)
        {
            // Each nav handler makes exactly one of the three panels Visible, collapses the other
            // two and gives the matching button the active style; FindResource throws if a style
            // key is missing.
            DevicesPanel.Visibility = Visibility.Visible;
            LogsPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.Visibility = Visibility.Collapsed;
            NavDevicesBtn.Style = (Style)FindResource("NavButtonActiveStyle");
            NavLogsBtn.Style = (Style)FindResource("NavButtonStyle");
            NavSettingsBtn.Style = (Style)FindResource("NavButtonStyle");
        }

        private void NavLogs_Click(object sender, RoutedEventArgs e)
        {
            DevicesPanel.Visibility = Visibility.Collapsed;
            LogsPanel.Visibility = Visibility.Visible;
            SettingsPanel.Visibility = Visibility.Collapsed;
            NavDevicesBtn.Style = (Style)FindResource("NavButtonStyle");
            NavLogsBtn.Style = (Style)FindResource("NavButtonActiveStyle");
            NavSettingsBtn.Style = (Style)FindResource("NavButtonStyle");
            // Reloads the log file on every visit, so entries written since the window opened
            // appear without reopening it.
            LoadLogsFromFile();
        }

        private void NavSettings_Click(object sender, RoutedEventArgs e)
        {
            DevicesPanel.Visibility = Visibility.Collapsed;
            LogsPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.Visibility = Visibility.Visible;
            NavDevicesBtn.Style = (Style)FindResource("NavButtonStyle");
            NavLogsBtn.Style = (Style)FindResource("NavButtonStyle");
            NavSettingsBtn.Style = (Style)FindResource("NavButtonActiveStyle");
            // Refreshes on every visit so profile files added, removed or changed outside this
            // window show up in their current order.
            RefreshProfileList();
        }

        // ── Panel Skip toggle ──

        private void PanelSkipToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Updates the runtime flag on DaldatroProperties and the persisted setting together,
            // and saves at once so the choice survives a restart. This handler also runs when code
            // sets IsChecked to true, as Window_Loaded and LoadProfile_Click do.
            DaldatroProperties.PanelSkipEnabled = true;
            RenneRia.Properties.Settings.Default.PanelSkipEnabled = true;
            RenneRia.Properties.Settings.Default.Save();
        }

        private void PanelSkipToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Mirror of the Checked handler: clears both the runtime flag and the persisted
            // setting and saves immediately.
            DaldatroProperties.PanelSkipEnabled = false;
            RenneRia.Properties.Settings.Default.PanelSkipEnabled = false;
            RenneRia.Properties.Settings.Default.Save();
        }

        // ── Device clicks ──

        private void Device_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a Border with a string Tag is handled; any other sender or a null or non-string
            // Tag returns without action.
            if (sender is not Border border) return;
            string? tag = border.Tag as string;
            if (tag == null) return;
            OpenCalibrationPage(tag);
        }

        /// <summary>
        /// Opens the ClassSettings calibration page of a device card. FactoryCalibration opens its
        /// cards through here as well.
        /// </summary>
        internal static void OpenCalibrationPage(string tag)
        {
            // Matching is exact and case-sensitive on the card's Tag text, so a tag of "rudder"
            // falls to the default message. Each click constructs a new window and shows it
            // non-modally, so repeated clicks open separate instances.
            switch (tag)
            {
                case "Rudder":
                    // Rudder and Yoke are the only cases that send a start notice through
                    // CommandBridge, and they do so before their window is shown.
                    CommandBridge.RudderCalibrationSend("RudderCalibrationHasStarted");
                    new RudderCalibration().Show();
                    break;
                case "Yoke":
                    CommandBridge.YokeCalibrationSend("YokeCalibrationHasStarted");
                    new YokeCalibration().Show();
                    break;
                case "Trim Wheel":
                    new TrimWheelCalibration().Show();
                    break;
                case "Flaps Panel":
                    new FlapsCalibration().Show();
                    break;
                case "Throttle":
                    new ThrottleCalibration().Show();
                    break;
                // All three G1000 tags open the same G1000Calibration window.
                case "G1000":
                case "G1000 PFD":
                case "G1000 MFD":
                    new G1000Calibration().Show();
                    break;
                case "Compass":
                    new CompassCalibration().Show();
                    break;
                case "Circuit Breaker Panel":
                    new CircuitBreakerCalibration().Show();
                    break;
                case "Hobbs Meter":
                    new HobbsCalibration().Show();
                    break;
                case "Switch Panel":
                    new SwitchPanelCalibration().Show();
                    break;
                // Any tag not listed above, including an empty string, shows an information box
                // naming the tag instead of throwing.
                default:
                    // Device cards without a dedicated settings window just show a message.
                    MessageBox.Show(
                        $"No settings window available for: {tag}",
                        "Developer Info",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    break;
            }
        }

        // ── Logs ──

        private void LoadLogsFromFile()
        {
            // A single try covers the whole load, so a read error, malformed JSON or a bad color
            // string becomes one red error line instead of escaping the event handler.
            try
            {
                // Clearing first keeps repeated calls from navigation from stacking duplicate
                // copies of the log.
                LogMessageList.Children.Clear();
                // The path is built from the application base directory, not the working
                // directory; ClearLogs_Click builds the identical path.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ErrorLogs.Json");

                // Three cases give three different placeholder lines: a missing file here, a file
                // holding only whitespace next, and a JSON null or empty array after
                // deserializing.
                if (!File.Exists(logPath))
                {
                    AddLogLine("[No log file found]", "#FF444466");
                    return;
                }

                string json = File.ReadAllText(logPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    AddLogLine("[Log file is empty]", "#FF444466");
                    return;
                }

                // The file must be a JSON array of strings; an object or an array of numbers
                // throws JsonException, which the catch shows as an error line. A JSON null
                // element prints as an empty entry after its number.
                var entries = JsonSerializer.Deserialize<List<string>>(json);
                if (entries == null || entries.Count == 0)
                {
                    AddLogLine("[No log entries]", "#FF444466");
                    return;
                }

                // Numbers count from 1 and D4 pads to at least four digits: the first entry shows
                // as "0001", the 42nd as "0042", and the 12345th as "12345" with no truncation.
                int lineNum = 1;
                foreach (var entry in entries)
                {
                    AddLogLine($"{lineNum:D4}  {entry}", "#FFEDEADE");
                    lineNum++;
                }

                // Scrolls to the bottom so the last entries in the file are in view after loading.
                LogScrollViewer.ScrollToEnd();
            }
            catch (Exception ex)
            {
                AddLogLine($"[Error reading logs: {ex.Message}]", "#FFFF5252");
            }
        }

        /// <summary>
        /// Each line is a new TextBlock with its own brush. ColorConverter parses an "#AARRGGBB"
        /// string and throws on an invalid one, which the caller's catch reports. The monospaced
        /// font keeps the four-digit numbers aligned.
        /// </summary>
        private void AddLogLine(string text, string colorHex)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3)
            };
            LogMessageList.Children.Add(tb);
        }

        /// <summary>
        /// Asks for confirmation first; any answer except Yes leaves the file untouched.
        /// </summary>
        private void ClearLogs_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show("Clear all stored logs?\n\nThis cannot be undone.",
                "Clear Logs", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ErrorLogs.Json");
                // Writes an empty JSON array rather than deleting the file, so a later
                // LoadLogsFromFile parses it and shows "[No log entries]" instead of "[No log file
                // found]". If the Data folder does not exist, WriteAllText throws and the catch
                // reports it.
                File.WriteAllText(logPath, "[]");
                LogMessageList.Children.Clear();
                AddLogLine("[Logs cleared]", "#FF444466");
            }
            catch (Exception ex)
            {
                // Failures here go to a message box, unlike LoadLogsFromFile, which reports errors
                // inside the list.
                MessageBox.Show($"Failed to clear logs:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Settings Profiles ──────────────────────────────────────────────────────

        /// <summary>
        /// Reads the current values of the Default settings and returns them as a
        /// serializable dictionary, so the values are current at the moment the user clicks Save.
        /// </summary>
        private Dictionary<string, object?> SnapshotCurrentSettings()
        {
            // Reads each property from Settings.Default at call time and boxes it into the
            // dictionary, so the JSON writer serializes each value by its runtime type. String
            // settings are coalesced to "" so the file holds empty strings rather than nulls. A
            // key added here but not read in ApplySettingsDictionary is saved but ignored on load.
            var s = RenneRia.Properties.Settings.Default;
            return new Dictionary<string, object?>
            {
                // ── Yoke calibration ──
                ["RollMin"]               = s.RollMin,
                ["RollMax"]               = s.RollMax,
                ["PitchMin"]              = s.PitchMin,
                ["PitchMax"]              = s.PitchMax,
                ["YawMin"]                = s.YawMin,
                ["YawMax"]                = s.YawMax,
                ["LeftMin"]               = s.LeftMin,
                ["LeftMax"]               = s.LeftMax,
                ["RightMin"]              = s.RightMin,
                ["RightMax"]              = s.RightMax,
                ["CurrentSensitivity"]    = s.CurrentSensitivity,
                ["IndicatorCenter"]       = s.IndicatorCenter,
                ["RollCenter"]            = s.RollCenter,
                ["PitchCenter"]           = s.PitchCenter,
                ["YawCenter"]             = s.YawCenter,
                // ── Rudder ──
                ["GLMaxLeftRudder"]       = s.GLMaxLeftRudder,
                ["GLMaxRightRudder"]      = s.GLMaxRightRudder,
                ["GLRudderTrim"]          = s.GLRudderTrim,
                ["ALMaxLnR"]              = s.ALMaxLnR,
                ["ALRudderTrim"]          = s.ALRudderTrim,
                ["ClimbValue"]            = s.ClimbValue,
                ["DLTValue"]              = s.DLTValue,
                ["DescendValue"]          = s.DescendValue,
                ["FlareValue"]            = s.FlareValue,
                ["SwapYawValue"]          = s.SwapYawValue,
                ["SwapPitchValue"]        = s.SwapPitchValue,
                // ── Axis swap ──
                ["LargestRoll"]           = s.LargestRoll,
                ["SmallestRoll"]          = s.SmallestRoll,
                ["LargestPitch"]          = s.LargestPitch,
                ["SmallestPitch"]         = s.SmallestPitch,
                ["CenterRoll"]            = s.CenterRoll,
                ["CenterPitch"]           = s.CenterPitch,
                ["SwapInputRoll"]         = s.SwapInputRoll,
                ["SwapInputPitch"]        = s.SwapInputPitch,
                // ── Throttle ──
                ["ThrottleMin"]           = s.ThrottleMin,
                ["ThrottleMax"]           = s.ThrottleMax,
                ["MixtureMin"]            = s.MixtureMin,
                ["MixtureMax"]            = s.MixtureMax,
                // ── Flaps ──
                ["Flap10Position"]        = s.Flap10Position,
                ["Flap20Position"]        = s.Flap20Position,
                ["XFDSwapValue"]          = s.XFDSwapValue,
                // ── Trim wheel ──
                ["TRWCenterValue"]        = s.TRWCenterValue,
                ["TRWSensitivityValue"]   = s.TRWSensitivityValue,
                ["IGP152switch"]          = s.IGP152switch,
                // ── G1000 ──
                ["PFDLeft"]               = s.PFDLeft,
                ["PFDTop"]                = s.PFDTop,
                ["MFDLeft"]               = s.MFDLeft,
                ["MFDTop"]                = s.MFDTop,
                ["PFDNumber"]             = s.PFDNumber,
                ["MFDNumber"]             = s.MFDNumber,
                ["MIPNumber"]             = s.MIPNumber,
                ["GridTop"]               = s.GridTop,
                ["GridLeft"]              = s.GridLeft,
                ["GridWidth"]             = s.GridWidth,
                ["GridHeight"]            = s.GridHeight,
                ["Pot1Axis"]              = s.Pot1Axis,
                ["Pot2Axis"]              = s.Pot2Axis,
                ["Pot3Axis"]              = s.Pot3Axis,
                ["Pot4Axis"]              = s.Pot4Axis,
                ["Pot1Min"]               = s.Pot1Min,
                ["Pot1Max"]               = s.Pot1Max,
                ["Pot2Min"]               = s.Pot2Min,
                ["Pot2Max"]               = s.Pot2Max,
                ["Pot3Min"]               = s.Pot3Min,
                ["Pot3Max"]               = s.Pot3Max,
                ["Pot4Min"]               = s.Pot4Min,
                ["Pot4Max"]               = s.Pot4Max,
                ["MIPRotation"]           = s.MIPRotation,
                ["Pointer1X"]             = s.Pointer1X,
                ["Pointer1Y"]             = s.Pointer1Y,
                ["Pointer2X"]             = s.Pointer2X,
                ["Pointer2Y"]             = s.Pointer2Y,
                ["HasRestarted"]          = s.HasRestarted,
                ["AutomaticSkyview"]      = s.AutomaticSkyview,
                // ── Response curves ──
                ["RollCenterDeadzone"]    = s.RollCenterDeadzone,
                ["RollEdgeDeadzone"]      = s.RollEdgeDeadzone,
                ["RollCurvature"]         = s.RollCurvature,
                ["PitchCenterDeadzone"]   = s.PitchCenterDeadzone,
                ["PitchEdgeDeadzone"]     = s.PitchEdgeDeadzone,
                ["PitchCurvature"]        = s.PitchCurvature,
                ["RudYawCenterDeadzone"]  = s.RudYawCenterDeadzone,
                ["RudYawEdgeDeadzone"]    = s.RudYawEdgeDeadzone,
                ["RudYawCurvature"]       = s.RudYawCurvature,
                ["RudLeftCenterDeadzone"] = s.RudLeftCenterDeadzone,
                ["RudLeftEdgeDeadzone"]   = s.RudLeftEdgeDeadzone,
                ["RudLeftCurvature"]      = s.RudLeftCurvature,
                ["RudRightCenterDeadzone"]= s.RudRightCenterDeadzone,
                ["RudRightEdgeDeadzone"]  = s.RudRightEdgeDeadzone,
                ["RudRightCurvature"]     = s.RudRightCurvature,
                ["OGERudderMultiplier"]   = s.OGERudderMultiplier,
                ["AirborneRudderMultiplier"] = s.AirborneRudderMultiplier,
                // ── Calibration raw ranges ──
                ["RollLeftRaw"]           = s.RollLeftRaw,
                ["RollRightRaw"]          = s.RollRightRaw,
                ["PitchForwardRaw"]       = s.PitchForwardRaw,
                ["PitchBackRaw"]          = s.PitchBackRaw,
                ["YawLeftRaw"]            = s.YawLeftRaw,
                ["YawRightRaw"]           = s.YawRightRaw,
                ["HasCalibrated"]         = s.HasCalibrated,
                ["IsFirstTimeCalib"]      = s.IsFirstTimeCalib,
                ["RudderHasCalibrated"]   = s.RudderHasCalibrated,
                ["RudderIsFirstTimeCalib"]= s.RudderIsFirstTimeCalib,
                // ── Trim ──
                ["PitchCenterTrim"]       = s.PitchCenterTrim,
                ["YawCenterTrim"]         = s.YawCenterTrim,
                ["RudderTrim"]            = s.RudderTrim,
                ["PanelSkipEnabled"]      = s.PanelSkipEnabled,
                ["RollPitchCalSequence"]  = s.RollPitchCalSequence,
                // ── Weather ──
                ["SettingAirport"]        = s.SettingAirport ?? "",
                ["SettingWeather"]        = s.SettingWeather ?? "",
                ["SettingWind"]           = s.SettingWind ?? "",
                ["SettingRunway"]         = s.SettingRunway ?? "",
                // ── Trim wheel swap ──
                ["TRWSwapTrim"]           = s.TRWSwapTrim,
                // ── Misc ──
                ["ActiveProfile"]         = s.ActiveProfile ?? "",
                ["AirborneMultiplier"]    = s.AirborneMultiplier,
                ["BreakerPanelMode"]      = s.BreakerPanelMode,
                ["BreakerPanelImage"]     = s.BreakerPanelImage ?? "",
                ["FlightChecklistIsOpen"] = s.FlightChecklistIsOpen,
            };
        }

        /// <summary>Writes every value from a profile dictionary back onto the Default settings object.</summary>
        private void ApplySettingsDictionary(Dictionary<string, JsonElement> d)
        {
            // Helper — safe get with fallback.
            static int    I(string k, int    fb = 0,    Dictionary<string,JsonElement> d = null!) => d.TryGetValue(k, out var v) ? v.GetInt32()  : fb;
            // Each helper looks the key up and converts the JsonElement if the key is present,
            // otherwise it returns the fallback. The helpers are static, so the dictionary is
            // passed explicitly as the last argument, and every call below supplies d. A wrong
            // JSON kind throws InvalidOperationException, and a number that does not fit throws
            // FormatException (3.5 or 3000000000 for an int); LoadProfile_Click reports either as
            // a load failure.
            static long   L(string k, long   fb = 0,    Dictionary<string,JsonElement> d = null!) => d.TryGetValue(k, out var v) ? v.GetInt64()  : fb;
            static double F(string k, double fb = 0,    Dictionary<string,JsonElement> d = null!) => d.TryGetValue(k, out var v) ? v.GetDouble() : fb;
            static bool   B(string k, bool   fb = false,Dictionary<string,JsonElement> d = null!) => d.TryGetValue(k, out var v) ? v.GetBoolean(): fb;
            // S returns the fallback both when the key is absent and when the value is JSON null;
            // a number or boolean under a string key still throws.
            static string S(string k, string fb = "",   Dictionary<string,JsonElement> d = null!) => d.TryGetValue(k, out var v) ? v.GetString() ?? fb : fb;

            // Properties are assigned one by one on the shared settings object, so if a conversion
            // throws partway, the earlier assignments stay on the in-memory object and the Save at
            // the end is skipped.
            var s = RenneRia.Properties.Settings.Default;

            // Every integer key falls back to 0 when a profile lacks it, so an older or bare
            // profile missing a key resets that setting to 0 rather than keeping its current
            // value.
            s.RollMin               = I("RollMin",               0,  d);
            s.RollMax               = I("RollMax",               0,  d);
            s.PitchMin              = I("PitchMin",              0,  d);
            s.PitchMax              = I("PitchMax",              0,  d);
            s.YawMin                = I("YawMin",                0,  d);
            s.YawMax                = I("YawMax",                0,  d);
            s.LeftMin               = I("LeftMin",               0,  d);
            s.LeftMax               = I("LeftMax",               0,  d);
            s.RightMin              = I("RightMin",              0,  d);
            s.RightMax              = I("RightMax",              0,  d);
            s.CurrentSensitivity    = I("CurrentSensitivity",    0,  d);
            s.IndicatorCenter       = I("IndicatorCenter",       0,  d);
            s.RollCenter            = I("RollCenter",            0,  d);
            s.PitchCenter           = I("PitchCenter",           0,  d);
            s.YawCenter             = I("YawCenter",             0,  d);
            s.GLMaxLeftRudder       = I("GLMaxLeftRudder",       0,  d);
            s.GLMaxRightRudder      = I("GLMaxRightRudder",      0,  d);
            s.GLRudderTrim          = I("GLRudderTrim",          0,  d);
            s.ALMaxLnR              = I("ALMaxLnR",              0,  d);
            s.ALRudderTrim          = I("ALRudderTrim",          0,  d);
            s.ClimbValue            = I("ClimbValue",            0,  d);
            s.DLTValue              = I("DLTValue",              0,  d);
            s.DescendValue          = I("DescendValue",          0,  d);
            s.FlareValue            = I("FlareValue",            0,  d);
            s.SwapYawValue          = I("SwapYawValue",          0,  d);
            s.SwapPitchValue        = I("SwapPitchValue",        0,  d);
            s.LargestRoll           = I("LargestRoll",           0,  d);
            s.SmallestRoll          = I("SmallestRoll",          0,  d);
            s.LargestPitch          = I("LargestPitch",          0,  d);
            s.SmallestPitch         = I("SmallestPitch",         0,  d);
            s.CenterRoll            = I("CenterRoll",            0,  d);
            s.CenterPitch           = I("CenterPitch",           0,  d);
            s.SwapInputRoll         = I("SwapInputRoll",         0,  d);
            s.SwapInputPitch        = I("SwapInputPitch",        0,  d);
            s.ThrottleMin           = I("ThrottleMin",           0,  d);
            s.ThrottleMax           = I("ThrottleMax",           0,  d);
            s.MixtureMin            = I("MixtureMin",            0,  d);
            s.MixtureMax            = I("MixtureMax",            0,  d);
            s.Flap10Position        = I("Flap10Position",        0,  d);
            s.Flap20Position        = I("Flap20Position",        0,  d);
            s.XFDSwapValue          = I("XFDSwapValue",          0,  d);
            s.TRWCenterValue        = I("TRWCenterValue",        0,  d);
            s.TRWSensitivityValue   = I("TRWSensitivityValue",   0,  d);
            s.IGP152switch          = I("IGP152switch",          0,  d);
            s.PFDLeft               = I("PFDLeft",               0,  d);
            s.PFDTop                = I("PFDTop",                0,  d);
            s.MFDLeft               = I("MFDLeft",               0,  d);
            // MFDTop is read as a 64-bit integer, unlike the neighbouring display positions, which
            // are read as 32-bit values.
            s.MFDTop                = L("MFDTop",                0,  d);
            s.PFDNumber             = I("PFDNumber",             0,  d);
            s.MFDNumber             = I("MFDNumber",             0,  d);
            s.MIPNumber             = I("MIPNumber",             0,  d);
            // GetDouble also accepts integer JSON, so a stored 120 loads as 120.0; the grid,
            // pointer, curve and trim values below follow the same rule.
            s.GridTop               = F("GridTop",               0,  d);
            s.GridLeft              = F("GridLeft",              0,  d);
            s.GridWidth             = F("GridWidth",             0,  d);
            s.GridHeight            = F("GridHeight",            0,  d);
            s.Pot1Axis              = I("Pot1Axis",              0,  d);
            s.Pot2Axis              = I("Pot2Axis",              0,  d);
            s.Pot3Axis              = I("Pot3Axis",              0,  d);
            s.Pot4Axis              = I("Pot4Axis",              0,  d);
            s.Pot1Min               = I("Pot1Min",               0,  d);
            s.Pot1Max               = I("Pot1Max",               0,  d);
            s.Pot2Min               = I("Pot2Min",               0,  d);
            s.Pot2Max               = I("Pot2Max",               0,  d);
            s.Pot3Min               = I("Pot3Min",               0,  d);
            s.Pot3Max               = I("Pot3Max",               0,  d);
            s.Pot4Min               = I("Pot4Min",               0,  d);
            s.Pot4Max               = I("Pot4Max",               0,  d);
            s.MIPRotation           = I("MIPRotation",           0,  d);
            s.Pointer1X             = F("Pointer1X",             0,  d);
            s.Pointer1Y             = F("Pointer1Y",             0,  d);
            s.Pointer2X             = F("Pointer2X",             0,  d);
            s.Pointer2Y             = F("Pointer2Y",             0,  d);
            // GetBoolean needs a JSON true or false literal; a stored 0 or 1 throws and aborts the
            // load.
            s.HasRestarted          = B("HasRestarted",          false, d);
            s.AutomaticSkyview      = B("AutomaticSkyview",      false, d);
            s.RollCenterDeadzone    = F("RollCenterDeadzone",    0,  d);
            s.RollEdgeDeadzone      = F("RollEdgeDeadzone",      0,  d);
            s.RollCurvature         = F("RollCurvature",         0,  d);
            s.PitchCenterDeadzone   = F("PitchCenterDeadzone",   0,  d);
            s.PitchEdgeDeadzone     = F("PitchEdgeDeadzone",     0,  d);
            s.PitchCurvature        = F("PitchCurvature",        0,  d);
            s.RudYawCenterDeadzone  = F("RudYawCenterDeadzone",  0,  d);
            s.RudYawEdgeDeadzone    = F("RudYawEdgeDeadzone",    0,  d);
            s.RudYawCurvature       = F("RudYawCurvature",       0,  d);
            s.RudLeftCenterDeadzone = F("RudLeftCenterDeadzone", 0,  d);
            s.RudLeftEdgeDeadzone   = F("RudLeftEdgeDeadzone",   0,  d);
            s.RudLeftCurvature      = F("RudLeftCurvature",      0,  d);
            s.RudRightCenterDeadzone= F("RudRightCenterDeadzone",0,  d);
            s.RudRightEdgeDeadzone  = F("RudRightEdgeDeadzone",  0,  d);
            s.RudRightCurvature     = F("RudRightCurvature",     0,  d);
            s.OGERudderMultiplier   = F("OGERudderMultiplier",   0,  d);
            s.AirborneRudderMultiplier = F("AirborneRudderMultiplier", 0, d);
            s.RollLeftRaw           = I("RollLeftRaw",           0,  d);
            s.RollRightRaw          = I("RollRightRaw",          0,  d);
            s.PitchForwardRaw       = I("PitchForwardRaw",       0,  d);
            s.PitchBackRaw          = I("PitchBackRaw",          0,  d);
            s.YawLeftRaw            = I("YawLeftRaw",            0,  d);
            s.YawRightRaw           = I("YawRightRaw",           0,  d);
            s.HasCalibrated         = B("HasCalibrated",         false, d);
            s.IsFirstTimeCalib      = B("IsFirstTimeCalib",      false, d);
            s.RudderHasCalibrated   = B("RudderHasCalibrated",   false, d);
            s.RudderIsFirstTimeCalib= B("RudderIsFirstTimeCalib",false, d);
            s.PitchCenterTrim       = F("PitchCenterTrim",       0,  d);
            s.YawCenterTrim         = F("YawCenterTrim",         0,  d);
            s.RudderTrim            = F("RudderTrim",            0,  d);
            // PanelSkipEnabled is the only key whose fallback is true, so a profile without it
            // turns panel skip on. LoadProfile_Click then sets the toggle from this value, and its
            // handlers pass a change on to DaldatroProperties.
            s.PanelSkipEnabled      = B("PanelSkipEnabled",      true, d);
            s.RollPitchCalSequence  = I("RollPitchCalSequence",  0,  d);
            // The weather strings fall back to "" whether the key is missing or holds null, which
            // matches the "" that SnapshotCurrentSettings writes for null strings.
            s.SettingAirport        = S("SettingAirport", "",    d);
            s.SettingWeather        = S("SettingWeather", "",    d);
            s.SettingWind           = S("SettingWind",    "",    d);
            s.SettingRunway         = S("SettingRunway",  "",    d);
            s.TRWSwapTrim           = I("TRWSwapTrim",          0, d);
            // ActiveProfile is restored from the value stored inside the file; it is not set to
            // the name of the file being loaded.
            s.ActiveProfile         = S("ActiveProfile", "",    d);
            s.AirborneMultiplier    = F("AirborneMultiplier",    0,  d);
            s.BreakerPanelMode      = I("BreakerPanelMode",     0,  d);
            s.BreakerPanelImage     = S("BreakerPanelImage", "", d);
            // FlightChecklistIsOpen is read as an integer, so a profile must store it as a JSON
            // number.
            s.FlightChecklistIsOpen = I("FlightChecklistIsOpen", 0, d);

            // Persists every assigned value in one call; it is reached only if all the conversions
            // above succeeded.
            s.Save();
        }

        // ── Profile button handlers ──

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is checked first, so a name made only of spaces is rejected like an
            // empty one.
            string name = ProfileNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                SetProfileStatus("Please enter a profile name.", "#FFFF8A65");
                return;
            }

            // Sanitise filename
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            // By this point every character invalid in a file name has become '_': "A/B: test"
            // becomes "A_B_ test". Two names that sanitize to the same text share one file, and
            // the later save overwrites the earlier one without warning.
            try
            {
                // CreateDirectory builds the nested RenneRia\ConfigProfiles path on first use and
                // does nothing when it already exists.
                Directory.CreateDirectory(ProfileFolder);

                // ProfileName keeps the unsanitized text, so it can differ from the file name.
                // SavedAt is local time. The "Settings" property is the key LoadProfile_Click
                // looks for to unwrap the snapshot.
                var wrapper = new
                {
                    ProfileName = ProfileNameBox.Text.Trim(),
                    SavedAt     = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Version     = "3.2.0",
                    Settings    = SnapshotCurrentSettings()
                };

                string json = JsonSerializer.Serialize(wrapper, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // The ".json" extension is what lets RefreshProfileList's "*.json" filter find the
                // file again.
                string filePath = Path.Combine(ProfileFolder, name + ".json");
                File.WriteAllText(filePath, json);

                SetProfileStatus($"Saved  →  {name}.json", "#FF69F0AE");
                // The file just written has the newest write time, so it lands at the top of the
                // list.
                RefreshProfileList();
            }
            catch (Exception ex)
            {
                SetProfileStatus($"Save failed: {ex.Message}", "#FFFF5252");
            }
        }

        private void LoadProfile_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is the bare file name with extension, as RefreshProfileList added it,
            // so it is recombined with ProfileFolder below.
            if (ProfileListBox.SelectedItem is not string fileName)
            {
                SetProfileStatus("Select a profile from the list first.", "#FFFF8A65");
                return;
            }

            string filePath = Path.Combine(ProfileFolder, fileName);

            try
            {
                string json = File.ReadAllText(filePath);
                // The JsonDocument is disposed at the end of the try block, after GetRawText and
                // the SavedAt read have used its elements.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Support both the wrapper format ({ "Settings": {...} }) and a
                // bare dictionary.
                JsonElement settingsEl = root.TryGetProperty("Settings", out var inner) ? inner : root;

                // settingsEl is the "Settings" object when the root has one, otherwise the root
                // itself, so a bare file like {"RollMin": 10} also loads. Its raw text is
                // re-parsed into a JsonElement map; an array root throws JsonException, and a JSON
                // null yields null.
                var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(settingsEl.GetRawText());
                // The thrown exception is caught below and shown as "Load failed" like any other
                // error, and no settings have been changed yet at this point.
                if (dict == null) throw new InvalidDataException("Empty or invalid profile.");

                // Every key is applied and saved; keys missing from the file are reset to the
                // helper fallbacks.
                ApplySettingsDictionary(dict);

                // Refresh UI elements that bind directly
                PanelSkipToggle.IsChecked = RenneRia.Properties.Settings.Default.PanelSkipEnabled;

                // The timestamp suffix appears only when the root has SavedAt, so bare-dictionary
                // profiles load without it; a non-string SavedAt throws here after the settings
                // are already applied and saved.
                string savedAt = root.TryGetProperty("SavedAt", out var ts) ? $"  (saved {ts.GetString()})" : "";
                SetProfileStatus($"Loaded  ←  {Path.GetFileNameWithoutExtension(fileName)}{savedAt}", "#FF4FC3F7");
            }
            catch (Exception ex)
            {
                SetProfileStatus($"Load failed: {ex.Message}", "#FFFF5252");
            }
        }

        /// <summary>
        /// Nothing is deleted without a selection and an explicit Yes in the confirmation box.
        /// </summary>
        private void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileListBox.SelectedItem is not string fileName)
            {
                SetProfileStatus("Select a profile to delete.", "#FFFF8A65");
                return;
            }

            var confirm = MessageBox.Show(
                $"Delete profile  \"{Path.GetFileNameWithoutExtension(fileName)}\"?\n\nThis cannot be undone.",
                "Delete Profile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // File.Delete does not throw when the file is already gone, so deleting a file
                // removed outside the app still reports success and refreshes the list.
                File.Delete(Path.Combine(ProfileFolder, fileName));
                SetProfileStatus($"Deleted  ✕  {fileName}", "#FFFF8A65");
                RefreshProfileList();
            }
            catch (Exception ex)
            {
                SetProfileStatus($"Delete failed: {ex.Message}", "#FFFF5252");
            }
        }

        /// <summary>
        /// Creating the folder first means explorer always receives an existing path, even before
        /// any profile has been saved.
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Directory.CreateDirectory(ProfileFolder);
                System.Diagnostics.Process.Start("explorer.exe", ProfileFolder);
            }
            catch (Exception ex)
            {
                SetProfileStatus($"Could not open folder: {ex.Message}", "#FFFF5252");
            }
        }

        /// <summary>Reloads the ProfileListBox with .json files in the profiles folder, newest first.</summary>
        private void RefreshProfileList()
        {
            // The list is cleared before the existence check, so a missing folder leaves it empty
            // rather than stale.
            ProfileListBox.Items.Clear();
            if (!Directory.Exists(ProfileFolder)) return;

            // Files are ordered by last write time, newest first; saving over an existing profile
            // moves it to the top.
            var files = Directory.GetFiles(ProfileFolder, "*.json")
                                 .OrderByDescending(f => File.GetLastWriteTime(f));
            foreach (var f in files)
                ProfileListBox.Items.Add(Path.GetFileName(f));
        }

        /// <summary>
        /// Each call replaces the previous message and color; an invalid color string throws from
        /// ColorConverter into the caller's catch, or out of the handler if the caller has none.
        /// </summary>
        private void SetProfileStatus(string message, string colorHex)
        {
            ProfileStatusText.Text       = message;
            ProfileStatusText.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(colorHex));
        }
    }
}
