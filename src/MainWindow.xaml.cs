/*
 * Main window of a WPF program that links hardware devices to Microsoft Flight Simulator through
 * WASimCommander. The constructor runs its startup steps in a fixed order. It first enforces a
 * single running copy, then subscribes to CommandBridge events and starts the DeviceManager. Next
 * it sizes the device and handler arrays, loads profiles, and calls StartConnecting.
 * StartConnecting initializes the sim links, builds one handler per device slot, works out which
 * sim version is running, and asks the bridge to acquire controllers. Other handlers copy or
 * delete the wasimcommander-module folder across known Community folders, append log entries to a
 * JSON file, restart the program, and open the other windows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using WASimCommander.CLI.Enums;
using RenneRia.ClassSettings;
using RenneRia.DeviceHandler;
using RenneRia.DeviceHandler.Class;
using RenneRia.DataHandler;
using RenneRia.X_Plane;
using XPlaneConnector;
using DeviceProfile_Rudder = RenneRia.DeviceProfile.Rudder;
using DeviceProfile_Yoke = RenneRia.DeviceProfile.Yoke;
using DeviceProfile_ThrottleSetting = RenneRia.DeviceProfile.ThrottleSetting;
using DeviceProfile_FlapsPanel = RenneRia.DeviceProfile.FlapsPanel;
using DeviceProfile_TrimWheel = RenneRia.DeviceProfile.TrimWheel;
using System.Net.NetworkInformation;
using System.Net.Http;

using System.Collections.Generic;
using System.Windows;
using WASimCommander.CLI;
using WASimCommander.CLI.Structs;

using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinForms = System.Windows.Forms;
using WinIO = System.IO;
using WinMedia = System.Windows.Media;
using WinShapes = System.Windows.Shapes;
using System.Windows.Threading;


namespace RenneRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled by InitializeDevices in the enumeration order of _deviceManager._devices.Keys, so
        /// a device's index depends on that order. The array length is fixed by the key count read
        /// in the constructor.
        /// </summary>
        public Device[] devices;
        /// <summary>
        /// One handler object per device slot. The index binds a handler class to whichever device
        /// sits at that position in devices, so reordering the device keys changes which device
        /// each handler drives.
        /// </summary>
        public object[] Handler;
        /// <summary>
        /// Created and set monitoring in the constructor before the arrays are sized, because the
        /// key count read right after StartMonitoring decides their length.
        /// </summary>
        public DeviceManager _deviceManager;

        /// <summary>
        /// Set to true only at the end of a successful StartConnecting. While it stays false,
        /// StartConnecting can run again, for example from the connect button.
        /// </summary>
        public bool ConnectedToSim = false;
        /// <summary>
        /// An empty value means no custom folder has been chosen. BrowseCustomPath sets it, and
        /// GetAllTargetPaths appends it after the fixed locations, so Insert, Remove and Verify all
        /// include it.
        /// </summary>
        private string customInstallPath = "";

        // Logo click → Developer Settings (3 clicks, each within 600 ms)
        private int _logoClickCount = 0;
        /// <summary>
        /// Created lazily on the first logo click and reused after that.
        /// </summary>
        private DispatcherTimer? _logoClickTimer;

        // Profile panel expanded state
        private bool _profileExpanded = false;
        /// <summary>
        /// Serves both as the greyed text shown in the empty input and as the value that
        /// AddProfileFromInput rejects as a name.
        /// </summary>
        private const string ProfileInputPlaceholder = "New profile name...";

        /// <summary>
        /// Records that a game time below 5 was seen. Together with the saved HasRestarted flag, it
        /// lets GameTimeChangedHandler restart the program only once per drop below 5.
        /// </summary>
        private bool _wasBelow5 = false;
        /// <summary>
        /// Numbers the lines AddtoLogs displays, starting at 1 in each run. It increases only after
        /// the log file has been written successfully.
        /// </summary>
        private int messageCount = 0;

        public MainWindow()
        {
            // Must run before anything else, because the profile and panel code later in the
            // constructor touches the named controls it creates.
            InitializeComponent();

            // Checked before any subscription or device work. On a refusal, Shutdown is requested
            // and the early return leaves the rest of startup undone.
            if (IsAnotherInstanceRunning())
            {
                WpfMessageBox.Show(
                    "Another instance of DaldaTro is already running. Please close the existing DaldaTro first before starting a new one.",
                    "Multiple Instances Detected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                WpfApp.Current.Shutdown();
                return;
            }

            // Routes CommandBridge log entries into ReceiveCommand, which passes selected kinds on
            // to AddtoLogs.
            CommandBridge.LogEntry += ReceiveCommand;

            _deviceManager = new DeviceManager();
            _deviceManager.StartMonitoring();

            // InitializeDevices writes fixed indexes up to 17, so these arrays need at least 18
            // slots. With fewer, the resulting exception is caught in StartConnecting and reported
            // as a connection failure.
            int deviceCount = _deviceManager._devices.Keys.Count;
            devices = new Device[deviceCount];
            Handler = new object[deviceCount];

            // Copies the saved setting into the shared DaldatroProperties value. Window_Loaded
            // copies it again once the window is shown.
            DaldatroProperties.PanelSkipEnabled = Properties.Settings.Default.PanelSkipEnabled;

            // ── Profile ──────────────────────────────────────────────────────
            LoadProfiles();
            SetupProfileInputPlaceholder();

            // Profile panel starts collapsed
            _profileExpanded = false;
            ProfileExpandSection.Visibility = Visibility.Collapsed;
            ProfileSubLabel.Visibility = Visibility.Collapsed;
            // The chevron starts at -90 degrees. The header toggle animates it to 180 when
            // expanded and 0 when collapsed, so this starting angle lasts only until the first
            // click.
            ChevronRotate.Angle = -90;

            // Called after the arrays are sized, because it calls InitializeDevices, which fills
            // them.
            StartConnecting();

            // Subscribed after the connection attempt. Each Message payload then appears in a
            // message box through messageReceiver.
            CommandBridge.Message += messageReceiver;
        }

        /// <summary>
        /// Returns true when this instance must stop. If the user agrees, the other DaldaTro process
        /// is killed and the method returns false. It returns true if the user declines or if the
        /// kill does not finish within 3 seconds.
        /// </summary>
        private bool IsAnotherInstanceRunning()
        {
            // Matches by process name only, so any process with the same executable name counts,
            // wherever it was started from.
            string mutexName = Process.GetCurrentProcess().ProcessName;
            Process[] processes = Process.GetProcessesByName(mutexName);

            // The current process is itself in the list, so only a count above one means another
            // copy exists.
            if (processes.Length > 1)
            {
                Process currentProcess = Process.GetCurrentProcess();
                // Only the first other process found is offered for termination. If more than two
                // copies run, the method checks no others.
                Process? existingProcess = processes.FirstOrDefault(p => p.Id != currentProcess.Id);

                if (existingProcess != null)
                {
                    MessageBoxResult result = WpfMessageBox.Show(
                        $"Another DaldaTro instance is already running (PID: {existingProcess.Id}).\n\n" +
                        $"Do you want to terminate the existing instance and start a new one?",
                        "Multiple Instances Detected",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            existingProcess.Kill();
                            // WaitForExit returns once the 3000 ms timeout passes whether or not
                            // the process has ended, so HasExited is checked afterwards.
                            existingProcess.WaitForExit(3000);

                            if (!existingProcess.HasExited)
                            {
                                WpfMessageBox.Show(
                                    "Failed to terminate the existing DaldaTro instance. Please close it manually.",
                                    "Termination Failed",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                                return true;
                            }
                            // Returning false lets the constructor carry on with normal startup.
                            return false;
                        }
                        catch (Exception ex)
                        {
                            WpfMessageBox.Show(
                                $"Failed to terminate existing instance: {ex.Message}",
                                "Termination Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void messageReceiver(string data)
        {
            // Shows the received text appended to a fixed prefix, blocking the thread that raised
            // the event until the box is closed.
            WpfMessageBox.Show("Eto ang mensaheng natanggap " + data);
        }

        // ═════════════════════════════════════════════════════════════════════
        // PROFILE — collapsible panel
        // ═════════════════════════════════════════════════════════════════════

        // Toggle expand / collapse on header click
        private void ProfileHeader_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
            // The flag is flipped first, and both the chevron target and the panel visibility
            // follow the new value.
            _profileExpanded = !_profileExpanded;

            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = _profileExpanded ? 180 : 0,
                Duration = new System.Windows.Duration(TimeSpan.FromMilliseconds(200)),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            // No From value is set, so each animation starts from the angle currently showing.
            // Rapid clicks therefore reverse smoothly instead of jumping.
            ChevronRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);
            
            if (_profileExpanded)
            {
                ProfileExpandSection.Visibility = Visibility.Visible;
                ProfileSubLabel.Visibility = Visibility.Visible;
            }
            else
            {
                ProfileExpandSection.Visibility = Visibility.Collapsed;
                ProfileSubLabel.Visibility = Visibility.Collapsed;
            }

            // Marking the event handled stops the click from reaching parent elements that might
            // react to it as well.
            e.Handled = true; // prevent bubbling
        }

        private void LoadProfiles()
        {
            List<string> profiles = ProfileSettings.GetProfiles();
            // A new list is bound on every call, which is how AddProfileFromInput makes a newly
            // added name appear.
            ProfileComboBox.ItemsSource = profiles;
            // Selecting the active profile runs ProfileComboBox_SelectionChanged, which shows it.
            string active = ProfileSettings.GetActiveProfile();
            // The match ignores case. If nothing matches, the selection becomes null, the
            // SelectionChanged handler returns early, and the name display keeps its previous
            // text.
            ProfileComboBox.SelectedItem = profiles.FirstOrDefault(p => p.Equals(active, StringComparison.OrdinalIgnoreCase));
        }

        private void UpdateProfileDisplay(string name)
        {
            // Blank or whitespace names leave the displayed name and avatar unchanged.
            if (string.IsNullOrWhiteSpace(name))
                return;

            ProfileNameDisplay.Text = name;

            // Two-initials avatar
            string[] words = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Takes the first letter of up to two words. For example, " alpha bravo charlie "
            // splits into alpha, bravo and charlie and gives "AB", while a single word such as
            // "pilot" gives "P".
            ProfileAvatarText.Text = string.Concat(words.Take(2).Select(w => char.ToUpper(w[0]).ToString()));
        }

        private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the list is rebound or when no profile matched, so the
            // handler stops here without changing the active profile.
            string? selected = ProfileComboBox.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(selected))
                return;

            // The new choice is stored as the active profile before the header display is updated.
            ProfileSettings.SetActiveProfile(selected);
            UpdateProfileDisplay(selected);
        }

        private void AddProfileButton_Click(object sender, RoutedEventArgs e)
        {
            AddProfileFromInput();
        }

        private void NewProfileInput_KeyDown(object sender, WpfKeyEventArgs e)
        {
            // Only the Enter key adds a profile; other keys are left for normal typing.
            if (e.Key == Key.Enter)
                AddProfileFromInput();
        }

        private void AddProfileFromInput()
        {
            string raw = NewProfileInput.Text.Trim();
            // The placeholder text is rejected because the box holds it whenever it is empty and
            // unfocused.
            if (string.IsNullOrEmpty(raw) || raw == ProfileInputPlaceholder)
                return;

            List<string> existing = ProfileSettings.GetProfiles();
            // The duplicate check ignores case, so "Default" and "default" count as the same name.
            // A duplicate is dropped without any message.
            if (existing.Any(p => p.Equals(raw, StringComparison.OrdinalIgnoreCase)))
            {

                return;
            }

            ProfileSettings.AddProfile(raw);
            // Rebinds the list so the new name appears. The selection is then restored from
            // ProfileSettings.GetActiveProfile.
            LoadProfiles();

            // Runs only after a profile was actually added; an empty, placeholder or duplicate
            // input returns before reaching this line.
            CalibrationProfileStateStore.ResetCurrentProfile();
        }

        /// <summary>
        /// The placeholder is the input's own text, shown greyed while the box is empty and has no
        /// focus, which is why AddProfileFromInput refuses it as a name.
        /// </summary>
        private void SetupProfileInputPlaceholder()
        {
            NewProfileInput.Text = ProfileInputPlaceholder;
            NewProfileInput.Foreground = WinMedia.Brushes.Gray;
            NewProfileInput.GotFocus += (s, e) =>
            {
                // The box is cleared on focus only when it shows the placeholder, so real text
                // that was typed earlier is kept.
                if (NewProfileInput.Text != ProfileInputPlaceholder) return;
                NewProfileInput.Text = "";
                // ClearValue drops the grey foreground set locally, so the color comes back from
                // the style or the default instead of being hard-coded.
                NewProfileInput.ClearValue(ForegroundProperty);
            };
            NewProfileInput.LostFocus += (s, e) =>
            {
                // Only a truly empty box gets the placeholder back; whitespace-only text stays as
                // typed.
                if (!string.IsNullOrEmpty(NewProfileInput.Text)) return;
                NewProfileInput.Text = ProfileInputPlaceholder;
                NewProfileInput.Foreground = WinMedia.Brushes.Gray;
            };
        }

        private void DetectGameTime()
        {
            // Called from StartConnecting after WASim.Instance.InitializeWASim. Each call adds one
            // more subscription of GameTimeChangedHandler.
            WASim.Instance.OnGameTimeChanged += GameTimeChangedHandler;
        }

        private void GameTimeChangedHandler(int gameTime)
        {
            // Times from 5 to 10 change nothing. For example, the sequence 2, 7, 12 arms the flag
            // at 2, ignores 7, and restarts at 12, provided HasRestarted is false.
            if (gameTime < 5)
            {
                _wasBelow5 = true;
                Properties.Settings.Default.HasRestarted = false;
                // The reset flag is saved on every update below 5, so a new process started later
                // sees that a restart is allowed again.
                Properties.Settings.Default.Save();
            }
            else if (gameTime > 10 && _wasBelow5 && !Properties.Settings.Default.HasRestarted)
            {
                // Before relaunching, the flag is saved as true. The new process therefore starts
                // with _wasBelow5 false and will not restart until the time falls below 5 again.
                _wasBelow5 = false;
                Properties.Settings.Default.HasRestarted = true;
                Properties.Settings.Default.Save();

                // Dispatcher.Invoke runs the relaunch and Shutdown on the window's UI thread,
                // whatever thread raised the game time event.
                Dispatcher.Invoke(() =>
                {
                    string? exePath = Process.GetCurrentProcess().MainModule!.FileName;
                    // The new process starts before this one shuts down, so its single-instance
                    // check in the constructor can still find this process.
                    Process.Start(exePath);
                    WpfApp.Current.Shutdown();
                });
            }
        }

        private void DaldatroLogo_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
            // Each click adds one. The timer below resets the count if the next click does not
            // arrive within the interval.
            _logoClickCount++;

            if (_logoClickTimer == null)
            {
                _logoClickTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                // When a full interval passes with no new click, the count goes back to zero and
                // the timer stops.
                _logoClickTimer.Tick += (s, args) =>
                {
                    _logoClickCount = 0;
                    _logoClickTimer.Stop();
                };
            }
            // Stopping and then starting restarts the 600 ms window at every click. For example,
            // clicks at 0, 400 and 900 ms reach 3, but clicks at 0 and 700 ms do not, because the
            // tick at 600 ms resets the count first.
            _logoClickTimer.Stop();
            _logoClickTimer.Start();

            if (_logoClickCount >= 3)
            {
                // The count and timer are reset before the dialog opens, so the next three clicks
                // begin a fresh sequence.
                _logoClickCount = 0;
                _logoClickTimer.Stop();
                OpenDeveloperSettings();
            }
        }

        private void OpenDeveloperSettings()
        {
            var prompt = new DevPasswordPrompt();
            // ShowDialog blocks until the prompt closes, so Authenticated is read only after the
            // user has finished.
            prompt.ShowDialog();
            if (prompt.Authenticated)
            {
                var settings = new DeveloperSection();
                // Show opens the settings non-modally, so the main window stays usable while they
                // are open.
                settings.Show();
            }
        }

        // ═════════════════════════════════════════════════════════════════════
        // REFRESH — rotate icon then restart app
        // ═════════════════════════════════════════════════════════════════════

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so repeated clicks cannot start more spins or more restarts while
            // the animation runs.
            RefreshButton.IsEnabled = false;

            var template = RefreshButton.Template;
            // The restart is tied to the spin animation's Completed event. It therefore happens
            // only if the button template contains a Path named RefreshPath.
            var icon = template.FindName("RefreshPath", RefreshButton) as System.Windows.Shapes.Path;

            if (icon != null)
            {
                var transform = new WinMedia.RotateTransform(0);
                icon.RenderTransform = transform;
                // An origin of 0.5, 0.5 makes the icon rotate about its own centre instead of its
                // top-left corner.
                icon.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                // Makes one full turn over 2 seconds, speeding up over the first 20 percent and
                // slowing down over the last 40 percent, on top of the cubic ease.
                var spinAnim = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = new System.Windows.Duration(TimeSpan.FromSeconds(2)),
                    AccelerationRatio = 0.2,
                    DecelerationRatio = 0.4,
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                    }
                };

                spinAnim.Completed += (s, args) =>
                {
                    // Launches a new copy from the current executable's path, then shuts this one
                    // down.
                    string? exePath = Process.GetCurrentProcess().MainModule!.FileName;
                    Process.Start(exePath);
                    WpfApp.Current.Shutdown();
                };

                transform.BeginAnimation(
                    System.Windows.Media.RotateTransform.AngleProperty, spinAnim);
            }
        }

        // ═════════════════════════════════════════════════════════════════════
        // CONNECTION
        // ═════════════════════════════════════════════════════════════════════

        
        private void StartConnecting()
        {
            // Prevents a second full initialization once a connection has succeeded.
            if (!ConnectedToSim)
            {
                try
                {
                    // The order matters. MSFS and WASim are initialized before DetectGameTime
                    // subscribes to the WASim game time event, and before the device handlers are
                    // built. An exception at any step goes to the catch below.
                    MSFSManager.Instance.InitializeMSFS();
                    WASim.Instance.InitializeWASim();
                    DetectGameTime();
                    InitializeDevices();

                    string? simVersion = null;
                    bool msfs2024Running = Process.GetProcessesByName("FlightSimulator2024").Length > 0;
                    bool msfs2020Running = Process.GetProcessesByName("FlightSimulator").Length > 0;

                    // The process-name check comes first. When both simulators run, 2024 wins,
                    // because the 2020 branch requires 2024 to be absent.
                    if (msfs2020Running && !msfs2024Running) simVersion = "2020";
                    else if (msfs2024Running) simVersion = "2024";
                    else
                    {
                        // Fallback when neither process name is found: only processes with a
                        // visible main window title are searched for a simulator title.
                        Process[] allProcs = Process.GetProcesses().Where(p => !string.IsNullOrEmpty(p.MainWindowTitle)).ToArray();
                        msfs2024Running = allProcs.Any(p => p.MainWindowTitle.Contains("Microsoft Flight Simulator 2024"));
                        // A title containing "2024" is excluded here, so a 2024 window is not also
                        // counted as 2020.
                        msfs2020Running = allProcs.Any(p => p.MainWindowTitle.Contains("Microsoft Flight Simulator") && !p.MainWindowTitle.Contains("2024"));

                        if (msfs2020Running && !msfs2024Running) simVersion = "2020";
                        else if (msfs2024Running) simVersion = "2024";
                        else
                        {
                            WpfMessageBox.Show("Failed to connect. Microsoft Flight Simulator is not running.",
                                               "Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            // Returning here leaves ConnectedToSim false even though
                            // initialization and handler creation have already run. The connect
                            // button then repeats the whole sequence.
                            return;
                        }
                    }

                    // Passes "2020" or "2024" to the bridge; both fallback branches return before
                    // this point when neither is found.
                    CommandBridge.flightSimChecker(simVersion);
                    CommandBridge.AcquireControllerStateSend("Acquire");
                    // Set last, so any exception above leaves it false and allows another attempt.
                    ConnectedToSim = true;
                }
                catch (Exception ex)
                {
                    WpfMessageBox.Show($"Failed to connect to Microsoft Flight Simulator.\n\nError: {ex.Message}",
                                       "Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void InitializeDevices()
        {
            int i = 0;
            // Copies devices in the key enumeration order, so devices[i] is the i-th key's device.
            foreach (string pId in _deviceManager._devices.Keys)
            {
                devices[i] = _deviceManager.GetDeviceByPID(pId);
                i++;
            }

            // Each index expects the device at that same position in key order. Every handler gets
            // that device and this window.
            Handler[0] = new ELT_STD_MSFS(devices[0], this);
            Handler[1] = new HBM_STD(devices[1], this);
            Handler[2] = new PBK_PUL(devices[2], this);
            Handler[3] = new FTS_STD(devices[3], this);
            Handler[5] = new THR_VER(devices[5], this);
            Handler[6] = new SWP_172(devices[6], this);
            Handler[7] = new TRW_IND(devices[7], this);
            Handler[8] = new G1T_ADP(devices[8], this);
            // The same G1T_XFD class serves two slots; the DisplayRole argument separates the PFD
            // unit from the MFD unit.
            Handler[9] = new G1T_XFD(devices[9], this, DisplayRole.PFD);
            Handler[10] = new G1T_XFD(devices[10], this, DisplayRole.MFD);
            Handler[11] = new RUD_STD(devices[11], this);
            Handler[12] = new YOK_STD(devices[12], this);
            Handler[13] = new FLP_STD(devices[13], this);
            Handler[14] = new MIP_172D(devices[14], this);
            Handler[15] = new CMP_STD(devices[15], this);
            Handler[16] = new BRK_172(devices[16], this);
            Handler[17] = new IGP_152(devices[17], this);
        }

        // ═════════════════════════════════════════════════════════════════════
        // FILE UTILITIES
        // ═════════════════════════════════════════════════════════════════════

        private List<string> GetAllTargetPaths()
        {
            // ApplicationData is the roaming AppData folder, so the entries beginning with ".."
            // step up into its sibling Local folder.
            string userPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var targetPaths = new List<string>
            {
                @"..\Local\Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\Packages\Community",
                @"Microsoft Flight Simulator\Packages\Community",
                @"..\Local\MSFSPackages\Community",
                @"..\Local\Packages\LocalCache\Packages",
                @"Microsoft Flight Simulator 2024\Packages\Community",
                @"..\Local\Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\Packages\Community"
            };

            var resolvedPaths = targetPaths.Select(p => WinIO.Path.GetFullPath(WinIO.Path.Combine(userPath, p))).ToList();

            if (!string.IsNullOrWhiteSpace(customInstallPath))
                resolvedPaths.Add(customInstallPath);

            return resolvedPaths;
        }

        // ═════════════════════════════════════════════════════════════════════
        // COMMAND RECEIVER & LOGGING
        // ═════════════════════════════════════════════════════════════════════

        public async void ReceiveCommand(string name, string data)
        {
            // Every command goes to debug output. Names other than Error, ComNames and Skyview go
            // nowhere else.
            Debug.WriteLine("Error Logs Section: " + name + " " + data);

            if (name == "Error")
            {
                // Dispatcher.Invoke is used because AddtoLogs builds a TextBlock, which has to be
                // created on the UI thread.
                Dispatcher.Invoke(() => AddtoLogs(data));
            }
            else if (name == "ComNames")
            {
                // ComNames entries are held for 5 seconds before being logged. Because the method
                // is async void, the caller does not wait for the delay.
                await Task.Delay(5000);
                Dispatcher.Invoke(() => AddtoLogs(data));
            }
            else if (name == "Skyview")
            {
                Dispatcher.Invoke(() => AddtoLogs(data));
            }
        }

        public void AddtoLogs(string command)
        {
            try
            {
                // The log lives under the program's base directory, at Data\ErrorLogs.Json.
                string filePath = WinIO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ErrorLogs.Json");
                string? directoryPath = WinIO.Path.GetDirectoryName(filePath);

                // Creates the Data folder on the first write so that WriteAllText below can
                // succeed.
                if (!Directory.Exists(directoryPath!))
                    Directory.CreateDirectory(directoryPath!);

                var logList = new List<string>();

                if (File.Exists(filePath))
                {
                    string existingJson = File.ReadAllText(filePath);
                    // An empty or whitespace-only file starts a new list. Malformed JSON throws,
                    // the catch below handles it, and the entry is not written.
                    if (!string.IsNullOrWhiteSpace(existingJson))
                        logList = System.Text.Json.JsonSerializer.Deserialize<List<string>>(existingJson)!;
                }

                logList.Add(command);

                string updatedJson = System.Text.Json.JsonSerializer.Serialize(logList, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // Rewrites the whole file on every entry, so each call reads and writes every
                // earlier entry as well.
                File.WriteAllText(filePath, updatedJson);

                Debug.WriteLine("Logs are " + command);

                // Incremented only after the file write succeeds, so a failed write does not use
                // up a number.
                messageCount++;
                var textBlock = new TextBlock
                {
                    Text = $"{messageCount}: {command}",
                    FontSize = 14,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (WinMedia.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EDEADE")),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 900,
                    Margin = new Thickness(0, 5, 0, 5),
                    FontFamily = new System.Windows.Media.FontFamily("Arial"),
                    FontStyle = System.Windows.FontStyles.Italic,
                    FontWeight = System.Windows.FontWeights.Bold,
                    FontStretch = System.Windows.FontStretches.Expanded
                };

                var logSection = new LogSection();
                Dispatcher.Invoke(() => logSection.MessageList.Children.Add(textBlock));
                Dispatcher.Invoke(() => logSection.MessageScrollViewer.ScrollToEnd());
            }
            catch (Exception ex)
            {
                // Any failure, whether file access or JSON, is reported only to debug output and
                // the entry is lost.
                Debug.WriteLine("Error writing to log file: " + ex.Message);
            }
        }

        // ═════════════════════════════════════════════════════════════════════
        // MSFS PLUGIN MANAGEMENT
        // ═════════════════════════════════════════════════════════════════════

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox!.SelectedItem is ComboBoxItem item)
            {
                // Chooses the action by matching the selected item's text exactly; any other text
                // does nothing.
                string selectedValue = item.Content.ToString()!;

                if (selectedValue == "Insert")
                    InsertPlugin();
                else if (selectedValue == "Remove")
                    RemovePlugin();
                else if (selectedValue == "Verify")
                    VerifyPlugin();
                else if (selectedValue == "Browse")
                    BrowseCustomPath();
                else if (selectedValue == "Logs")
                    OpenLogs();

                // Resetting to -1 lets the same action be chosen twice in a row. The
                // SelectionChanged raised by the reset finds no selected item and does nothing.
                comboBox.SelectedIndex = -1;
            }
        }

        private void OpenLogs()
        {
            LogSection log = new LogSection();
            log.Show();
        }

        private void BrowseCustomPath()
        {
            // The using declaration disposes of the WinForms dialog when the method returns.
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select Community folder for plugin installation",
                ShowNewFolderButton = true
            };

            WinForms.DialogResult result = dialog.ShowDialog();
            if (result == WinForms.DialogResult.OK)
            {
                // Only an OK result changes the path; cancelling keeps the earlier choice.
                customInstallPath = dialog.SelectedPath;
                Debug.WriteLine("Custom installation path selected: " + customInstallPath);

                WpfMessageBox.Show(
                    $"Custom path set to:\n{customInstallPath}\n\nThe plugin will be installed to this location when you select 'Insert'.",
                    "Custom Path Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void VerifyPlugin()
        {
            var targetPaths = GetAllTargetPaths();
            var foundPaths = new List<string>();

            foreach (var path in targetPaths)
            {
                // Only checks that the folder exists; its contents are not examined.
                string finalPath = WinIO.Path.Combine(path, "wasimcommander-module");
                if (Directory.Exists(finalPath))
                    foundPaths.Add(finalPath);
            }

            if (foundPaths.Count > 0)
            {
                string message = $"The Plugin was found in {foundPaths.Count} location(s):\n\n";
                foreach (var path in foundPaths)
                    message += $"• {path}\n";

                WpfMessageBox.Show(message, "Verification", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                WpfMessageBox.Show(
                    "The Plugin does not exist in any of the target directories.",
                    "Verification",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void InsertPlugin()
        {
            // The source is the wasimcommander-module folder that sits next to the running
            // executable.
            string sourceFolder = WinIO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wasimcommander-module");

            if (!Directory.Exists(sourceFolder))
            {
                WpfMessageBox.Show(
                    "Source plugin folder not found in the application directory.",
                    "Insert Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var targetPaths = GetAllTargetPaths();
            int successCount = 0;
            int failCount = 0;
            var successPaths = new List<string>();
            var failedPaths = new List<string>();

            foreach (var basePath in targetPaths)
            {
                string destFolder = WinIO.Path.Combine(basePath, "wasimcommander-module");

                try
                {
                    // Missing Community folders are created, so every target path receives a copy
                    // whether or not that simulator version is installed.
                    if (!Directory.Exists(basePath))
                        Directory.CreateDirectory(basePath);

                    // Existing files are overwritten, but files already in the destination that
                    // are not in the source are kept.
                    CopyDirectory(sourceFolder, destFolder);
                    successCount++;
                    successPaths.Add(destFolder);
                }
                catch (UnauthorizedAccessException)
                {
                    // Access-denied failures are marked specially; any other exception adds its
                    // message to the failure list.
                    failCount++;
                    failedPaths.Add(destFolder + " (Access Denied)");
                }
                catch (Exception ex)
                {
                    failCount++;
                    failedPaths.Add(destFolder + " (" + ex.Message + ")");
                }
            }

            // One success is enough to show the success summary, with any failures listed under
            // it.
            if (successCount > 0)
            {
                string message = $"Plugin successfully installed to {successCount} location(s):\n\n";
                foreach (var path in successPaths)
                    message += $"✓ {path}\n";

                if (failCount > 0)
                {
                    message += $"\n\nFailed to install to {failCount} location(s):\n";
                    foreach (var path in failedPaths)
                        message += $"✗ {path}\n";
                }

                WpfMessageBox.Show(message, "Installation Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                string message = "Plugin installation failed in all target directories:\n\n";
                foreach (var path in failedPaths)
                    message += $"✗ {path}\n";

                WpfMessageBox.Show(message, "Installation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CopyDirectory(string sourceDir, string destDir)
        {
            // CreateDirectory does nothing if the folder exists, so copying over an existing
            // install works.
            Directory.CreateDirectory(destDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = WinIO.Path.Combine(destDir, WinIO.Path.GetFileName(file));
                // Overwrite is true, so an existing file of the same name is replaced.
                File.Copy(file, destFile, true);
            }

            foreach (string directory in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = WinIO.Path.Combine(destDir, WinIO.Path.GetFileName(directory));
                // Recurses depth-first, rebuilding the same subfolder names under the destination.
                CopyDirectory(directory, destSubDir);
            }
        }

        private void RemovePlugin()
        {
            MessageBoxResult confirmResult = WpfMessageBox.Show(
                "Are you sure you want to remove the plugin from all installations?\n\nThis action cannot be undone.",
                "Confirm Removal",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes cancels before anything is touched.
            if (confirmResult != MessageBoxResult.Yes)
                return;

            var targetPaths = GetAllTargetPaths();
            int removedCount = 0;
            int notFoundCount = 0;
            var removedPaths = new List<string>();
            var notFoundPaths = new List<string>();

            foreach (var path in targetPaths)
            {
                string finalPath = WinIO.Path.Combine(path, "wasimcommander-module");

                try
                {
                    if (Directory.Exists(finalPath))
                    {
                        // The recursive flag deletes the folder with all of its contents.
                        Directory.Delete(finalPath, true);
                        removedCount++;
                        removedPaths.Add(finalPath);
                    }
                    else
                    {
                        notFoundCount++;
                        notFoundPaths.Add(finalPath);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // A path that fails shows its own message box and is counted as neither
                    // removed nor not found.
                    WpfMessageBox.Show(
                        $"Access denied when trying to delete:\n{finalPath}\n\nPlease run the application as administrator.",
                        "Access Denied",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    WpfMessageBox.Show(
                        $"Failed to delete:\n{finalPath}\n\nError: {ex.Message}",
                        "Deletion Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }

            // The summary reports only removed and not-found paths; failures were already shown
            // one by one.
            if (removedCount > 0)
            {
                string message = $"Plugin successfully removed from {removedCount} location(s):\n\n";
                foreach (var path in removedPaths)
                    message += $"✓ {path}\n";

                if (notFoundCount > 0)
                    message += $"\n\nPlugin was not found in {notFoundCount} location(s).";

                WpfMessageBox.Show(message, "Removal Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                WpfMessageBox.Show(
                    "The Plugin was not found in any of the target directories.",
                    "Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // ═════════════════════════════════════════════════════════════════════
        // NAVIGATION
        // ═════════════════════════════════════════════════════════════════════

        private void Rectangle_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
            // The device list opens and the main window is only hidden, not closed, so its state
            // and subscriptions stay alive.
            DeviceSection DeviceList = new DeviceSection();
            DeviceList.Show();
            Hide();
        }

        private void Rectangle_MouseLeftButtonDown_3(object sender, WpfMouseButtonEventArgs e) => OpenSkyview();

        private void Rectangle_MouseLeftButtonDown_4(object sender, WpfMouseButtonEventArgs e)
        {
            WpfMessageBox.Show("Coming Soon!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
            


        private void Rectangle_MouseLeftButtonDown_5(object sender, WpfMouseButtonEventArgs e)
        {
            // The flag is set before the checklist opens. It is not saved here.
            Properties.Settings.Default.FlightChecklistIsOpen = 1;
            FlightChecklistSetting flightChecklistSection = new FlightChecklistSetting();
            flightChecklistSection.Show();
        }

        private void Rectangle_MouseLeftButtonDown_6(object sender, WpfMouseButtonEventArgs e)
        {
            DeviceSection DeviceList = new DeviceSection();
            DeviceList.Show();
            Hide();
        }

        private void OpenSkyview()
        {
            SkyviewSection skyview = new SkyviewSection();
            skyview.Show();
        }

        private void BackButtonOverlay_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
            // Shows MainFrame again, which the Rudder, Yoke and Trim handlers hide, then replays
            // the five entrance storyboards.
            MainFrame.Visibility = Visibility.Visible;
            RestartAnimation("AnimateBox");
            RestartAnimation("AnimateBox2");
            RestartAnimation("AnimateBox3");
            RestartAnimation("AnimateBox4");
            RestartAnimation("AnimateBox5");
        }

        private void RestartAnimation(string storyboardName)
        {
            var sb = Resources[storyboardName] as System.Windows.Media.Animation.Storyboard;
            // Begin with isControllable set to true lets a later call restart the same storyboard.
            // A missing key gives null and is skipped.
            if (sb != null)
                sb.Begin(this, true);
        }

        // ═════════════════════════════════════════════════════════════════════
        // WINDOW LIFECYCLE
        // ═════════════════════════════════════════════════════════════════════

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DaldatroProperties.PanelSkipEnabled = Properties.Settings.Default.PanelSkipEnabled;
            // A direct cast, so the window expects an OpenAnimation resource to exist.
            var sb = (System.Windows.Media.Animation.Storyboard)Resources["OpenAnimation"];
            sb.Begin(this);
        }

        /// <summary>
        /// Closing the main window shuts down the whole application, including any other windows
        /// that are open.
        /// </summary>
        private void Window_Closing_1(object sender, CancelEventArgs e) => WpfApp.Current.Shutdown();

        private void Image_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
            LogSection LogList = new LogSection();
            LogList.Show();
            Hide();
        }

        private void LockToggleButton_Click(object sender, RoutedEventArgs e)
        {
          
        }


        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Toggles between maximized and normal; a minimized window goes to maximized.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) => 
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();


        private void DeviceBackButtonOverlay_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
        }

        private void Back_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Hides MainFrame; BackButtonOverlay_MouseLeftButtonDown makes it visible again.
        /// </summary>
        private void Rudder_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e) => MainFrame.Visibility = Visibility.Hidden;

        private void Yoke_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e) => MainFrame.Visibility = Visibility.Hidden;

        private void Trim_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e) => MainFrame.Visibility = Visibility.Hidden;

        /// <summary>
        /// Each of these opens its settings window modally, blocking the main window until it
        /// closes.
        /// </summary>
        private void RudderSetting(object sender, WpfMouseButtonEventArgs e) => new DeviceProfile_Rudder().ShowDialog();
        private void TrimWheelSetting(object sender, WpfMouseButtonEventArgs e) => new DeviceProfile_TrimWheel().ShowDialog();
        private void YokeSetting(object sender, WpfMouseButtonEventArgs e) => new DeviceProfile_Yoke().ShowDialog();
        private void ThrottleSetting(object sender, WpfMouseButtonEventArgs e) => new DeviceProfile_ThrottleSetting().ShowDialog();
        private void FlapsSetting(object sender, WpfMouseButtonEventArgs e) => new DeviceProfile_FlapsPanel().ShowDialog();

        private void save(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {

        }

        /// <summary>
        /// Lets the user retry, because StartConnecting does nothing once ConnectedToSim is true.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e) => StartConnecting();

        private void Device_MouseEnter(object sender, WpfMouseEventArgs e)
        {
            if (sender is Grid container)
            {
                // Uses the first Rectangle inside the hovered Grid as the highlight; a Grid with
                // none is left alone.
                WinShapes.Rectangle? blueRect = container.Children.OfType<WinShapes.Rectangle>().FirstOrDefault();
                if (blueRect != null)
                {
                    // FindResource throws if the brush key is missing. Opacity rises from 0.5 to
                    // 0.7 while hovered.
                    blueRect.Fill = (System.Windows.Media.Brush)FindResource("HoverBlueWhiteGradientBrush");
                    blueRect.Opacity = 0.7;
                }
            }
        }

        private void Device_MouseLeave(object sender, WpfMouseEventArgs e)
        {
            if (sender is Grid container)
            {
                WinShapes.Rectangle? blueRect = container.Children.OfType<WinShapes.Rectangle>().FirstOrDefault();
                if (blueRect != null)
                {
                    // Restores the resting brush and opacity that Device_MouseEnter replaced.
                    blueRect.Fill = (System.Windows.Media.Brush)FindResource("BlueWhiteGradientBrush");
                    blueRect.Opacity = 0.5;
                }
            }
        }

        private async void DelayedOpenSkyview()
        {
            // Waits 3 seconds without blocking, then asks with a WinForms message box before
            // opening Skyview.
            await Task.Delay(3000);

            WinForms.DialogResult result = WinForms.MessageBox.Show(
                "Do you want to open Skyview?",
                "Open Skyview",
                WinForms.MessageBoxButtons.YesNo,
                WinForms.MessageBoxIcon.Question);

            if (result == WinForms.DialogResult.Yes)
                OpenSkyview();
        }

        private void CopyToDaldatroInstallIfMissing()
        {
            string daldatroPath = @"C:\Program Files (x86)\MelveLin Inc\DALDATRO MELVELIN COMPATIBLE WITH MSFS";

            // An existing folder counts as installed, even if it is empty, and nothing is copied.
            if (Directory.Exists(daldatroPath))
                return;

            string currentDir = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                Directory.CreateDirectory(daldatroPath);
                
                // Copies only the top-level files of the program folder; subfolders are not
                // copied.
                foreach (string file in Directory.GetFiles(currentDir, "*", SearchOption.TopDirectoryOnly))
                {
                    string destFile = WinIO.Path.Combine(daldatroPath, WinIO.Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                }
                Debug.WriteLine("Daldatro install directory created at: " + daldatroPath);
            }
            catch (UnauthorizedAccessException)
            {
                WpfMessageBox.Show(
                    $"Access denied when copying to:\n{daldatroPath}\n\nPlease run as Administrator.",
                    "Copy Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Failed to populate Daldatro install directory: " + ex.Message);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Sends a fixed text through CommandBridge.MessageSend.
            CommandBridge.MessageSend("Hello world");
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            string tailNumber = RegistrationTailNumberInput.Text.Trim();
            string password = RegistrationPasswordInput.Password;

            // The tail number is trimmed before the check, but the password is used as typed.
            if (string.IsNullOrEmpty(tailNumber))
            {
                RegistrationStatusText.Text = "Please enter a tail number.";
                RegistrationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 102, 102));
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                RegistrationStatusText.Text = "Please enter a password.";
                RegistrationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 102, 102));
                return;
            }

            // After validation this handler only updates the status text, in orange, and clears
            // the password box.
            RegistrationStatusText.Text = "Registration attempt for tail number: " + tailNumber;
            RegistrationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 152, 32));
            RegistrationPasswordInput.Clear();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the same two inputs as registration; unlike registration, it leaves the
            // password in the box.
            string tailNumber = RegistrationTailNumberInput.Text.Trim();
            string password = RegistrationPasswordInput.Password;

            if (string.IsNullOrEmpty(tailNumber))
            {
                RegistrationStatusText.Text = "Please enter a tail number.";
                RegistrationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 102, 102));
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                RegistrationStatusText.Text = "Please enter a password.";
                RegistrationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 102, 102));
                return;
            }

            // A successful validation shows the status in green; the error messages above use red.
            RegistrationStatusText.Text = "Login attempt for tail number: " + tailNumber;
            RegistrationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
        }
    }
}
