/*
 * A window that binds up to four potentiometers to six joystick axes, calibrates each one's raw
 * range and forwards scaled 0–100 values as calculator code through the WASim client. A 50 ms
 * DispatcherTimer polls the device, refreshes the raw axis readouts, normalises every bound pot
 * with its min/max and sends the result. Binding takes two clicks: a pot's Bind button sets
 * currentBindingTarget, then an axis button completes the binding. Bindings and ranges persist in
 * application settings, where -1 means unbound and a stored max of 0 reads back as 65535. The
 * flightSim string, taken from running process names and later from CommandBridge.FlightSim,
 * chooses which command each pot sends.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.FlightSimulator.SimConnect;
using SharpDX.DirectInput;
using WASimCommander.CLI;
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Client;
using XPlaneConnector;
using XPlaneConnector.DataRefs;


namespace RenneRia
{
    /// <summary>
    /// Interaction logic for JoystickCalibration.xaml
    /// </summary>
    public partial class JoystickCalibration : Window
    {
        /// <summary>
        /// Stays null when construction fails in InitializeJoystick; every later use checks it
        /// first.
        /// </summary>
        private JoystickManager joystickManager;
        /// <summary>
        /// Only created after the joystick opens successfully, so it can be null at close time.
        /// </summary>
        private DispatcherTimer pollTimer;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// "2020", "2024" or null; while it is null the pot handlers send nothing.
        /// </summary>
        private string flightSim;

        // Bound axis index (null = none bound)
        private int? pot1Axis = null;
        /// <summary>
        /// Axis indices 0–5 follow the order in GetAxisValue: X, Y, Z, RotationX, RotationY,
        /// RotationZ.
        /// </summary>
        private int? pot2Axis = null;
        private int? pot3Axis = null;
        private int? pot4Axis = null;

        // Calibration range per pot
        private int pot1Min = 0, pot1Max = 65535;
        /// <summary>
        /// These are raw axis readings, not percentages; the 0–65535 default is used until a
        /// calibration replaces it.
        /// </summary>
        private int pot2Min = 0, pot2Max = 65535;
        private int pot3Min = 0, pot3Max = 65535;
        private int pot4Min = 0, pot4Max = 65535;

        /// <summary>
        /// The pot number (1–4) waiting for an axis click; while it is null, axis buttons do
        /// nothing.
        /// </summary>
        private int? currentBindingTarget = null;

        /// <summary>
        /// Settings load before InitializeJoystick starts the timer, so the very first tick already
        /// uses the saved bindings and ranges.
        /// </summary>
        public JoystickCalibration()
        {
            InitializeComponent();
            CommandBridge.FlightSim += flightSimCheck;
            InitializeTrayIcon();
            LoadSettings();
            InitializeJoystick();
            // If both processes run, the 2024 value wins; if neither runs, flightSim stays null
            // until CommandBridge raises FlightSim.
            bool MSPF24 = System.Diagnostics.Process.GetProcessesByName("FlightSimulator2024").Length > 0;
            if (System.Diagnostics.Process.GetProcessesByName("FlightSimulator").Length > 0 && MSPF24 == false)
                flightSim = "2020"; //MSPF20
            else if (MSPF24 == true)
                flightSim = "2024"; //MSPF24
        }

        /// <summary>
        /// Any other string leaves the current value in place.
        /// </summary>
        private void flightSimCheck(string fsdata)
        {
            if (fsdata == "2020") flightSim = "2020";
            else if (fsdata == "2024") flightSim = "2024";
        }

        /// <summary>
        /// The icon stays hidden until MinimizeToTray. Exit hides it before closing so the tray
        /// does not keep a stale icon.
        /// </summary>
        private void InitializeTrayIcon()
        {
            notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Visible = false,
                Text = "Joystick Calibration"
            };

            notifyIcon.DoubleClick += (s, e) => ShowFromTray();

            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            contextMenu.Items.Add("Show", null, (s, e) => ShowFromTray());
            contextMenu.Items.Add("Exit", null, (s, e) =>
            {
                notifyIcon.Visible = false;
                this.Close();
            });
            notifyIcon.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Hides the icon again once the window is back, so the window and the icon are never both
        /// visible.
        /// </summary>
        public void ShowFromTray()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
            notifyIcon.Visible = false;
        }

        /// <summary>
        /// Hide keeps the window alive and does not stop pollTimer, so pots keep polling and
        /// sending while the window sits in the tray.
        /// </summary>
        private void MinimizeToTray()
        {
            this.Hide();
            notifyIcon.Visible = true;
            notifyIcon.ShowBalloonTip(2000, "Joystick Calibration",
                "Minimized to tray. Double-click icon to restore.",
                System.Windows.Forms.ToolTipIcon.Info);
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            MinimizeToTray();
        }

        /// <summary>
        /// Persists before closing, so bindings survive even if closing is interrupted.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            notifyIcon.Visible = false;
            this.Close();
        }

        /// <summary>
        /// A negative stored axis means unbound. A stored max of 0 is read as 65535, because with
        /// max &lt;= min NormalizeValue would return 0 for every reading. Any exception is only
        /// logged, which can leave some fields loaded and the rest at their defaults.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                int p1 = RenneRia.Properties.Settings.Default.Pot1Axis;
                int p2 = RenneRia.Properties.Settings.Default.Pot2Axis;
                int p3 = RenneRia.Properties.Settings.Default.Pot3Axis;
                int p4 = RenneRia.Properties.Settings.Default.Pot4Axis;

                if (p1 >= 0) { pot1Axis = p1; Pot1AxisText.Text = $"AXIS {pot1Axis}"; Pot1BindButton.Content = "REBIND"; }
                else { pot1Axis = null; Pot1AxisText.Text = "NOT BOUND"; Pot1BindButton.Content = "BIND AXIS"; }

                if (p2 >= 0) { pot2Axis = p2; Pot2AxisText.Text = $"AXIS {pot2Axis}"; Pot2BindButton.Content = "REBIND"; }
                else { pot2Axis = null; Pot2AxisText.Text = "NOT BOUND"; Pot2BindButton.Content = "BIND AXIS"; }

                if (p3 >= 0) { pot3Axis = p3; Pot3AxisText.Text = $"AXIS {pot3Axis}"; Pot3BindButton.Content = "REBIND"; }
                else { pot3Axis = null; Pot3AxisText.Text = "NOT BOUND"; Pot3BindButton.Content = "BIND AXIS"; }

                if (p4 >= 0) { pot4Axis = p4; Pot4AxisText.Text = $"AXIS {pot4Axis}"; Pot4BindButton.Content = "REBIND"; }
                else { pot4Axis = null; Pot4AxisText.Text = "NOT BOUND"; Pot4BindButton.Content = "BIND AXIS"; }

                pot1Min = RenneRia.Properties.Settings.Default.Pot1Min;
                // Example: stored Pot1Min 0 and Pot1Max 0 load as the range 0 to 65535, not an
                // empty range.
                pot1Max = RenneRia.Properties.Settings.Default.Pot1Max == 0 ? 65535 : RenneRia.Properties.Settings.Default.Pot1Max;
                pot2Min = RenneRia.Properties.Settings.Default.Pot2Min;
                pot2Max = RenneRia.Properties.Settings.Default.Pot2Max == 0 ? 65535 : RenneRia.Properties.Settings.Default.Pot2Max;
                pot3Min = RenneRia.Properties.Settings.Default.Pot3Min;
                pot3Max = RenneRia.Properties.Settings.Default.Pot3Max == 0 ? 65535 : RenneRia.Properties.Settings.Default.Pot3Max;
                pot4Min = RenneRia.Properties.Settings.Default.Pot4Min;
                pot4Max = RenneRia.Properties.Settings.Default.Pot4Max == 0 ? 65535 : RenneRia.Properties.Settings.Default.Pot4Max;

                System.Diagnostics.Debug.WriteLine($"Settings loaded: P1={p1} P2={p2} P3={p3} P4={p4}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to load settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Null bindings are written as -1, the marker LoadSettings turns back into null.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                RenneRia.Properties.Settings.Default.Pot1Axis = pot1Axis ?? -1;
                RenneRia.Properties.Settings.Default.Pot2Axis = pot2Axis ?? -1;
                RenneRia.Properties.Settings.Default.Pot3Axis = pot3Axis ?? -1;
                RenneRia.Properties.Settings.Default.Pot4Axis = pot4Axis ?? -1;

                RenneRia.Properties.Settings.Default.Pot1Min = pot1Min;
                RenneRia.Properties.Settings.Default.Pot1Max = pot1Max;
                RenneRia.Properties.Settings.Default.Pot2Min = pot2Min;
                RenneRia.Properties.Settings.Default.Pot2Max = pot2Max;
                RenneRia.Properties.Settings.Default.Pot3Min = pot3Min;
                RenneRia.Properties.Settings.Default.Pot3Max = pot3Max;
                RenneRia.Properties.Settings.Default.Pot4Min = pot4Min;
                RenneRia.Properties.Settings.Default.Pot4Max = pot4Max;

                RenneRia.Properties.Settings.Default.Save();
                System.Diagnostics.Debug.WriteLine(
                    $"Settings saved: P1={pot1Axis ?? -1} P2={pot2Axis ?? -1} P3={pot3Axis ?? -1} P4={pot4Axis ?? -1}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to save settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks for confirmation, then returns every binding, range, readout and status to its
        /// default and saves at once, so the reset survives a restart.
        /// </summary>
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "This will clear ALL bindings and calibration data for every potentiometer.\n\nAre you sure?",
                "Reset All — Confirm",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            pot1Axis = null; pot2Axis = null; pot3Axis = null; pot4Axis = null;
            pot1Min = 0; pot1Max = 65535;
            pot2Min = 0; pot2Max = 65535;
            pot3Min = 0; pot3Max = 65535;
            pot4Min = 0; pot4Max = 65535;

            Pot1AxisText.Text = "NOT BOUND"; Pot1BindButton.Content = "BIND AXIS";
            Pot2AxisText.Text = "NOT BOUND"; Pot2BindButton.Content = "BIND AXIS";
            Pot3AxisText.Text = "NOT BOUND"; Pot3BindButton.Content = "BIND AXIS";
            Pot4AxisText.Text = "NOT BOUND"; Pot4BindButton.Content = "BIND AXIS";

            Pot1Value.Text = "0"; Pot1Progress.Value = 0;
            Pot2Value.Text = "0"; Pot2Progress.Value = 0;
            Pot3Value.Text = "0"; Pot3Progress.Value = 0;
            Pot4Value.Text = "0"; Pot4Progress.Value = 0;

            // Also cancels any binding still waiting for an axis click.
            currentBindingTarget = null;
            BindingStatusText.Text = "READY";
            BindingStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x0A, 0x84, 0xFF));

            SaveSettings();

            MessageBox.Show("All bindings and calibration data have been cleared.",
                "Reset Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            System.Diagnostics.Debug.WriteLine("All settings reset to defaults.");
        }

        /// <summary>
        /// If JoystickManager throws, joystickManager stays null and no timer is created, so
        /// nothing is ever polled or sent.
        /// </summary>
        private void InitializeJoystick()
        {
            try
            {
                joystickManager = new JoystickManager();
                JoystickNameText.Text = joystickManager.Joystick.Information.ProductName;
                StatusText.Text = "CONNECTED";
                StatusIndicator.Fill = System.Windows.Media.Brushes.Lime;

                pollTimer = new DispatcherTimer();
                // 50 ms means about 20 polls, and about 20 sends per bound pot, each second.
                pollTimer.Interval = TimeSpan.FromMilliseconds(50);
                pollTimer.Tick += PollTimer_Tick;
                pollTimer.Start();
            }
            catch (Exception ex)
            {
                JoystickNameText.Text = "NO JOYSTICK DETECTED";
                StatusText.Text = "DISCONNECTED";
                StatusIndicator.Fill = System.Windows.Media.Brushes.Red;
                System.Diagnostics.Debug.WriteLine("Failed to initialize joystick: " + ex.Message);
            }
        }

        /// <summary>
        /// For each bound pot: read the raw axis, normalise it with that pot's range, show it, then
        /// send it. The send happens on every tick even when the value has not changed. One
        /// exception ends the rest of that tick, so pots later in the sequence skip that round.
        /// </summary>
        private void PollTimer_Tick(object sender, EventArgs e)
        {
            if (joystickManager?.Joystick == null)
                return;

            try
            {
                // Poll refreshes the device data before GetCurrentState reads the snapshot.
                joystickManager.Joystick.Poll();
                var state = joystickManager.Joystick.GetCurrentState();
                UpdateAxisDisplays(state);

                if (pot1Axis.HasValue)
                {
                    int raw = GetAxisValue(state, pot1Axis.Value);
                    int val = NormalizeValue(raw, pot1Min, pot1Max);
                    Pot1Value.Text = val.ToString();
                    Pot1Progress.Value = val;
                    OnPot1ValueChanged(val);
                }

                if (pot2Axis.HasValue)
                {
                    int raw = GetAxisValue(state, pot2Axis.Value);
                    int val = NormalizeValue(raw, pot2Min, pot2Max);
                    Pot2Value.Text = val.ToString();
                    Pot2Progress.Value = val;
                    OnPot2ValueChanged(val);
                }

                if (pot3Axis.HasValue)
                {
                    int raw = GetAxisValue(state, pot3Axis.Value);
                    int val = NormalizeValue(raw, pot3Min, pot3Max);
                    Pot3Value.Text = val.ToString();
                    Pot3Progress.Value = val;
                    OnPot3ValueChanged(val);
                }

                if (pot4Axis.HasValue)
                {
                    int raw = GetAxisValue(state, pot4Axis.Value);
                    int val = NormalizeValue(raw, pot4Min, pot4Max);
                    Pot4Value.Text = val.ToString();
                    Pot4Progress.Value = val;
                    OnPot4ValueChanged(val);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Polling error: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows raw values for all six axes whether or not they are bound, which lets the user
        /// spot the moving axis before binding it.
        /// </summary>
        private void UpdateAxisDisplays(JoystickState state)
        {
            Axis0Value.Text = state.X.ToString();
            Axis1Value.Text = state.Y.ToString();
            Axis2Value.Text = state.Z.ToString();
            Axis3Value.Text = state.RotationX.ToString();
            Axis4Value.Text = state.RotationY.ToString();
            Axis5Value.Text = state.RotationZ.ToString();
        }

        /// <summary>
        /// Indices match the Axis0–Axis5 buttons; any other index reads as 0.
        /// </summary>
        private int GetAxisValue(JoystickState state, int axisIndex)
        {
            return axisIndex switch
            {
                0 => state.X,
                1 => state.Y,
                2 => state.Z,
                3 => state.RotationX,
                4 => state.RotationY,
                5 => state.RotationZ,
                _ => 0
            };
        }

        /// <summary>
        /// Example: min 1000, max 61000 and raw 31000 give 30000 / 60000 = 0.5, so 50. A raw value
        /// below min goes negative and clamps to 0. The int cast truncates, so 49.99 becomes 49. An
        /// empty or inverted range returns 0.
        /// </summary>
        private int NormalizeValue(int rawValue, int min, int max)
        {
            if (max <= min) return 0;
            int value = (int)(((double)(rawValue - min) / (max - min)) * 100);
            return Math.Clamp(value, 0, 100);
        }

        /// <summary>
        /// Only records the pending pot; clicking another Bind button before an axis replaces the
        /// target.
        /// </summary>
        private void StartBinding(int potNumber)
        {
            currentBindingTarget = potNumber;
            BindingStatusText.Text = $"CLICK AN AXIS TO BIND POT {potNumber}";
            BindingStatusText.Foreground = System.Windows.Media.Brushes.Orange;
        }

        /// <summary>
        /// The duplicate check compares int? with int, so an unbound pot (null) never counts.
        /// Confirming reassignment does not clear the other pot's binding, so both pots then read
        /// the same axis. Declining cancels the pending binding entirely.
        /// </summary>
        private void BindAxisToPotentiometer(int potNumber, int axisIndex)
        {
            bool alreadyBound = false;

            if (potNumber != 1 && pot1Axis == axisIndex) alreadyBound = true;
            if (potNumber != 2 && pot2Axis == axisIndex) alreadyBound = true;
            if (potNumber != 3 && pot3Axis == axisIndex) alreadyBound = true;
            if (potNumber != 4 && pot4Axis == axisIndex) alreadyBound = true;

            if (alreadyBound)
            {
                var result = MessageBox.Show(
                    $"Axis {axisIndex} is already bound to another potentiometer. Do you want to reassign it?",
                    "Axis Already Bound",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    currentBindingTarget = null;
                    BindingStatusText.Text = "READY";
                    BindingStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x0A, 0x84, 0xFF));
                    return;
                }
            }

            // Binding resets the range to the full default, so a calibration made for a previous
            // axis is not carried over.
            switch (potNumber)
            {
                case 1:
                    pot1Axis = axisIndex;
                    pot1Min = 0; pot1Max = 65535;
                    Pot1AxisText.Text = $"AXIS {axisIndex}";
                    Pot1BindButton.Content = "REBIND";
                    break;
                case 2:
                    pot2Axis = axisIndex;
                    pot2Min = 0; pot2Max = 65535;
                    Pot2AxisText.Text = $"AXIS {axisIndex}";
                    Pot2BindButton.Content = "REBIND";
                    break;
                case 3:
                    pot3Axis = axisIndex;
                    pot3Min = 0; pot3Max = 65535;
                    Pot3AxisText.Text = $"AXIS {axisIndex}";
                    Pot3BindButton.Content = "REBIND";
                    break;
                case 4:
                    pot4Axis = axisIndex;
                    pot4Min = 0; pot4Max = 65535;
                    Pot4AxisText.Text = $"AXIS {axisIndex}";
                    Pot4BindButton.Content = "REBIND";
                    break;
            }

            // Saves straight away, so a new binding persists without closing the window.
            currentBindingTarget = null;
            BindingStatusText.Text = "BINDING COMPLETE";
            BindingStatusText.Foreground = System.Windows.Media.Brushes.Lime;
            SaveSettings();
            System.Diagnostics.Debug.WriteLine($"Bound Pot{potNumber} to Axis{axisIndex}");
        }

        private void Pot1Bind_Click(object sender, RoutedEventArgs e) => StartBinding(1);
        private void Pot2Bind_Click(object sender, RoutedEventArgs e) => StartBinding(2);
        private void Pot3Bind_Click(object sender, RoutedEventArgs e) => StartBinding(3);
        private void Pot4Bind_Click(object sender, RoutedEventArgs e) => StartBinding(4);

        /// <summary>
        /// Axis clicks count only while a binding is pending.
        /// </summary>
        private void Axis0_Click(object sender, RoutedEventArgs e) { if (currentBindingTarget.HasValue) BindAxisToPotentiometer(currentBindingTarget.Value, 0); }
        private void Axis1_Click(object sender, RoutedEventArgs e) { if (currentBindingTarget.HasValue) BindAxisToPotentiometer(currentBindingTarget.Value, 1); }
        private void Axis2_Click(object sender, RoutedEventArgs e) { if (currentBindingTarget.HasValue) BindAxisToPotentiometer(currentBindingTarget.Value, 2); }
        private void Axis3_Click(object sender, RoutedEventArgs e) { if (currentBindingTarget.HasValue) BindAxisToPotentiometer(currentBindingTarget.Value, 3); }
        private void Axis4_Click(object sender, RoutedEventArgs e) { if (currentBindingTarget.HasValue) BindAxisToPotentiometer(currentBindingTarget.Value, 4); }
        private void Axis5_Click(object sender, RoutedEventArgs e) { if (currentBindingTarget.HasValue) BindAxisToPotentiometer(currentBindingTarget.Value, 5); }

        /// <summary>
        /// Calibration needs a bound axis, because CalibrateAxis reads the pot's axis index without
        /// checking it.
        /// </summary>
        private void Pot1Calibrate_Click(object sender, RoutedEventArgs e)
        {
            if (!pot1Axis.HasValue)
            { MessageBox.Show("Please bind an axis first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            CalibrateAxis(1);
        }

        private void Pot2Calibrate_Click(object sender, RoutedEventArgs e)
        {
            if (!pot2Axis.HasValue)
            { MessageBox.Show("Please bind an axis first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            CalibrateAxis(2);
        }

        private void Pot3Calibrate_Click(object sender, RoutedEventArgs e)
        {
            if (!pot3Axis.HasValue)
            { MessageBox.Show("Please bind an axis first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            CalibrateAxis(3);
        }

        private void Pot4Calibrate_Click(object sender, RoutedEventArgs e)
        {
            if (!pot4Axis.HasValue)
            { MessageBox.Show("Please bind an axis first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            CalibrateAxis(4);
        }

        /// <summary>
        /// Captures a single snapshot after each of two modal prompts. Cancel at either step leaves
        /// the existing range untouched, and a missing joystick after step 1 returns silently.
        /// </summary>
        private void CalibrateAxis(int potNumber)
        {
            // The null-forgiving operator relies on the Calibrate handlers having checked
            // HasValue; an unknown pot number falls back to axis 0.
            int axisIndex = potNumber switch { 1 => pot1Axis!.Value, 2 => pot2Axis!.Value, 3 => pot3Axis!.Value, 4 => pot4Axis!.Value, _ => 0 };

            var result = MessageBox.Show(
                $"Move Potentiometer {potNumber} to MINIMUM position then click OK.",
                "Calibration - Step 1 of 2",
                MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (result != MessageBoxResult.OK) return;

            if (joystickManager?.Joystick == null) return;

            joystickManager.Joystick.Poll();
            var stateMin = joystickManager.Joystick.GetCurrentState();
            int minValue = GetAxisValue(stateMin, axisIndex);

            result = MessageBox.Show(
                $"Move Potentiometer {potNumber} to MAXIMUM position then click OK.\n\n(Min captured: {minValue})",
                "Calibration - Step 2 of 2",
                MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (result != MessageBoxResult.OK) return;

            joystickManager.Joystick.Poll();
            var stateMax = joystickManager.Joystick.GetCurrentState();
            int maxValue = GetAxisValue(stateMax, axisIndex);

            // Equal values are still stored, and NormalizeValue then returns 0 for every reading
            // of that pot.
            if (minValue == maxValue)
            { MessageBox.Show("Warning: Min and Max values are identical. The potentiometer may not have moved.\nCalibration saved anyway.", "Calibration Warning", MessageBoxButton.OK, MessageBoxImage.Warning); }

            // The swap keeps min below max for a pot wired in reverse, but it does not invert
            // direction: a pot reading 60000 at MINIMUM and 2000 at MAXIMUM gets the range 2000 to
            // 60000 and shows 100 at its minimum position.
            if (minValue > maxValue) { int tmp = minValue; minValue = maxValue; maxValue = tmp; }

            switch (potNumber)
            {
                case 1: pot1Min = minValue; pot1Max = maxValue; break;
                case 2: pot2Min = minValue; pot2Max = maxValue; break;
                case 3: pot3Min = minValue; pot3Max = maxValue; break;
                case 4: pot4Min = minValue; pot4Max = maxValue; break;
            }

            SaveSettings();
            System.Diagnostics.Debug.WriteLine($"Pot{potNumber} calibrated: Min={minValue} Max={maxValue}");
            MessageBox.Show($"Potentiometer {potNumber} calibrated and saved!\n\nMin: {minValue}\nMax: {maxValue}", "Calibration Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Saves, stops polling, releases the device and disposes the tray icon so it does not
        /// linger after the window is gone.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveSettings();
            pollTimer?.Stop();
            joystickManager?.Joystick?.Unacquire();
            joystickManager?.DirectInput?.Dispose();

            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
            }
        }

        /// <summary>
        /// Lets the user drag the window by any background area.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Sends only when a joystick, a binding and a WASim client exist. The 2020 string holds
        /// several CR-LF-separated statements that store the value in register s0 and reload it
        /// with l0, so one value feeds both writes.
        /// </summary>
        private void OnPot1ValueChanged(int value)
        {
            if (joystickManager?.Joystick != null && pot1Axis.HasValue && WASimSkyview.Instance?.WASimClient != null)
            {
                try { if (flightSim == "2024") WASim.Instance.WASimClient.executeCalculatorCode($"{value} (>B:LIGHTING_PANEL_1_Set)");
                        else if (flightSim == "2020") WASim.Instance.WASimClient.executeCalculatorCode($"{value} s0 (>L:LIGHTING_POTENTIOMETER_3) \r\nl0 3 (>K:2:LIGHT_POTENTIOMETER_SET)");}
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("Pot1 command error: " + ex.Message); }
            }
        }

        private void OnPot2ValueChanged(int value)
        {
            if (joystickManager?.Joystick != null && pot2Axis.HasValue && WASimSkyview.Instance?.WASimClient != null)
            {
                try {
                    // Writes the value to both a B: and an L: variable in two separate calls.
                    if (flightSim == "2024") {
                        WASim.Instance.WASimClient.executeCalculatorCode($"{value} (>B:LIGHTING_PANEL_2_Set)");
                        WASim.Instance.WASimClient.executeCalculatorCode($"{value} (>L:LIGHTING_PANEL_2)");
                    }
                    else if (flightSim == "2020") WASim.Instance.WASimClient.executeCalculatorCode($"{value} s0 (>L:LIGHTING_PANEL_1) \r\nl0 1 (>K:2:PANEL_LIGHTS_POWER_SETTING_SET) \r\n1 l0 (>K:2:PANEL_LIGHTS_SET)");
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("Pot2 command error: " + ex.Message); }
            }
        }

        private void OnPot3ValueChanged(int value)
        {
            if (joystickManager?.Joystick != null && pot3Axis.HasValue && WASimSkyview.Instance?.WASimClient != null)
            {
                // Same guard and dispatch as the other pots; the 2020 string again reuses the
                // value through s0 and l0.
                try { if (flightSim == "2024") WASim.Instance.WASimClient.executeCalculatorCode($"{value} (>B:LIGHTING_PEDESTRAL_1_Set)");
                        else if (flightSim == "2020") WASim.Instance.WASimClient.executeCalculatorCode($"{value} s0 (>L:LIGHTING_PEDESTRAL_1) \r\nl0 1 (>K:2:PEDESTRAL_LIGHTS_POWER_SETTING_SET) \r\nl2 ! 1 l0 (>K:2:PEDESTRAL_LIGHTS_SET)");
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("Pot3 command error: " + ex.Message); }
            }
        }

        /// <summary>
        /// Last pot; when flightSim matches neither value, nothing is sent.
        /// </summary>
        private void OnPot4ValueChanged(int value)
        {
            if (joystickManager?.Joystick != null && pot4Axis.HasValue && WASimSkyview.Instance?.WASimClient != null)
            {
                try { if (flightSim == "2024") WASim.Instance.WASimClient.executeCalculatorCode($"{value} (>B:LIGHTING_POTENTIOMETER_5_Set)");
                        else if(flightSim == "2020") WASim.Instance.WASimClient.executeCalculatorCode($"{value} s0 (>L:LIGHTING_POTENTIOMETER_4) \r\nl0 4 (>K:2:LIGHT_POTENTIOMETER_SET)");
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("Pot4 command error: " + ex.Message); }
            }
        }
    }
}
