/*
 * Drives a serial-connected G1000-style bezel panel: it receives JSON button and encoder messages
 * from the port and turns each one into a simulator command. Most commands are calculator code,
 * either run directly on the WASimCommander client or handed to OnButtonDown with the target
 * "wasim"; the autopilot mode buttons instead hand a named action to OnButtonDown with the target
 * "simconnect". ProcessMessage picks the PFD or MFD table by combining the unit's DisplayRole with
 * XFDRole, a swap flag that ReceiveCommand saves to application settings and to a small CSV file,
 * which GetCsvValue reads back. Device connect and disconnect events reopen or close the port and
 * attach or detach handlers on CommandBridge and WASim, and some of those handlers write command
 * objects back to the port. All handlers share the encoder counter and the button fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RenneRia.DeviceHandler;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Policy;
using RenneRia;
using WASimCommander.CLI.Structs;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Net.Http;



namespace RenneRia
{
    /// <summary>
    /// Each instance is bound to one Device and follows its COM port. The base class is built on
    /// the port known at construction, and later connect events reinitialise it on the port they
    /// report.
    /// </summary>
    public class G1T_XFD : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// The screen this unit stands for. ProcessMessage pairs it with XFDRole, so the table
        /// actually used can be the opposite of this value.
        /// </summary>
        private DisplayRole _displayRole;

        /// <summary>
        /// Reads the device's port on every access, so it follows the Device after reconnects
        /// rather than keeping the port the base class was built with.
        /// </summary>
        public string COMPort => _device.COMPort;

        public Device Device => _device;

        /// <summary>
        /// Setting the same role again is ignored. A new role takes effect from the next message
        /// ProcessMessage handles, because the role is read per message.
        /// </summary>
        public DisplayRole DisplayRole
        {
            get => _displayRole;
            set
            {
                if (_displayRole != value)
                {
                    _displayRole = value;
                    Debug.WriteLine($"Display role changed to: {_displayRole}");
                }
            }
        }

        /// <summary>
        /// Only OnG1000Calibration sets or clears this flag, using two exact command strings.
        /// SendCalibrationValue forwards controls only while it is true.
        /// </summary>
        bool _calibrationActive = false;
        /// <summary>
        /// The base constructor receives the device's port before any of this body runs. The device
        /// events are subscribed first, then one of the two handlers is called by hand. A device
        /// that already has a port is therefore set up at once. A device without one goes through
        /// the disconnect path, which sends the disconnected status and closes the port.
        /// </summary>
        public G1T_XFD(Device device, MainWindow mainWindow, DisplayRole displayRole) : base(device.COMPort)
        {
            _device = device;


            _mainWindow = mainWindow;
            _displayRole = displayRole;

            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            // A null or empty port is treated as not connected.
            if (!string.IsNullOrEmpty(device.COMPort))
            {
                OnDeviceConnected(device.COMPort);
            }
            else
            {
                OnDeviceDisconnected();
            }
        }

        /// <summary>
        /// C# events keep duplicates, so each handler that disconnect does not remove is removed
        /// here before it is added again.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            // Reconfigure serial port to use the new COM port.
            ReinitializePort(comPort);
            // The same label "G1T-XFD" is sent with false on disconnect, so listeners can pair the
            // two status messages.
            CommandBridge.DeviceConnectionStatusSend("G1T-XFD", true);

            // Calibration start and end notices arrive on G1000Calibration2 and toggle
            // _calibrationActive. The separate G1000Calibration event below only stores its text
            // in XFDCalibrationState.
            CommandBridge.G1000Calibration2 -= OnG1000Calibration;
            CommandBridge.G1000Calibration2 += OnG1000Calibration;
            // Once a disconnect has set _isSubscribed it stays true, because nothing in this class
            // sets it back to false. Every connect after the first disconnect therefore clears
            // _isSubscribed2 here.
            if (_isSubscribed)
            {
                _isSubscribed2 = false;
            }
            // OnDeviceDisconnected removes this handler, so swap requests reach ReceiveCommand,
            // and are saved by this unit, only between a connect and the next disconnect.
            CommandBridge.XFDSwap += ReceiveCommand;
            // Light changes reported by WASim are passed straight to the panel over the serial
            // port by AvionicsBatchUpdate.
            WASim.Instance.OnLight5Changed -= AvionicsBatchUpdate;
            WASim.Instance.OnLight5Changed += AvionicsBatchUpdate;
            // The saved swap flag is reloaded on every connect, so a value changed while
            // disconnected, or by another instance sharing the same settings object, is picked up
            // here. Before the first connect, XFDRole keeps its initial value of 1.
            XFDRole = Properties.Settings.Default.XFDSwapValue;
            CommandBridge.G1000Calibration -= XFDCalibration;
            CommandBridge.G1000Calibration += XFDCalibration;
            CommandBridge.XFDLightSwitch -= XFDLightSwitch;
            CommandBridge.XFDLightSwitch += XFDLightSwitch;


        }

        /// <summary>
        /// Only the XFDSwap subscription is reversed here. The calibration, light and light-switch
        /// handlers stay attached and are replaced on the next connect.
        /// </summary>
        private void OnDeviceDisconnected()
        {
            CommandBridge.XFDSwap -= ReceiveCommand;

            // On the first disconnect both flags become true. Later disconnects leave them as they
            // are.
            if (!_isSubscribed)
            {
                _isSubscribed = true;
                _isSubscribed2 = true;
            }
            CommandBridge.DeviceConnectionStatusSend("G1T-XFD", false);
            // Close the current port.
            ClosePort();
        }

        /// <summary>
        /// Any other command text leaves the flag unchanged. The comparison is exact and
        /// case-sensitive.
        /// </summary>
        private void OnG1000Calibration(string command)
        {
            if (command == "CalibrationHasStarted")
            {
                _calibrationActive = true;
                System.Diagnostics.Debug.WriteLine("G1T_XFD: calibration mode ON");
            }
            else if (command == "CalibrationHasEnded")
            {
                _calibrationActive = false;
                System.Diagnostics.Debug.WriteLine("G1T_XFD: calibration mode OFF");
            }
        }

        /// <summary>
        /// Holds the last raw string from CommandBridge.G1000Calibration. Each event replaces it,
        /// and it starts as null.
        /// </summary>
        private string XFDCalibrationState;

        private void XFDCalibration(string data)
        {
            XFDCalibrationState = data;
        }
        /// <summary>
        /// Handles a swap request from CommandBridge.XFDSwap. Only the value 1 selects the swapped
        /// layout; 0 and every other number store 0. The setting is saved first and XFDRole is read
        /// back from it. The same value is then written to Data\XFD.csv; for example, number 1
        /// produces the two lines "XFD" and "1". Any failure while saving the setting or writing
        /// the file is shown to the user in a message box rather than thrown.
        /// </summary>
        private void ReceiveCommand(int number)
        {
            Debug.WriteLine("Received num" + number);
            try
            {
                if (number == 1)
                {
                    Properties.Settings.Default.XFDSwapValue = 1;
                }
                else
                {
                    Properties.Settings.Default.XFDSwapValue = 0;
                }

                // Save persists the user settings, so the choice survives a restart. XFDRole is
                // then taken from the setting rather than from number, which keeps the two in
                // step.
                Properties.Settings.Default.Save();
                XFDRole = Properties.Settings.Default.XFDSwapValue;

                Debug.WriteLine("TESTING " + Properties.Settings.Default.XFDSwapValue);

                // Resolves the folder three levels above the executable's folder, for example from
                // Proj\bin\Debug\sub\ to Proj\. The result goes into the shared path fields, which
                // GetCsvValue also overwrites.
                projectRootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\"));
                baseFolderPath = Path.Combine(projectRootPath, "Data");
                filePath = Path.Combine(baseFolderPath, "XFD.csv");

                // The folder must exist before WriteAllText runs, because writing into a missing
                // folder throws.
                if (!Directory.Exists(baseFolderPath))
                {
                    Directory.CreateDirectory(baseFolderPath);
                }

                // Create CSV content
                csvContent = "XFD\n" + $"{XFDRole}";

                // Save CSV content to a file
                File.WriteAllText(filePath, csvContent);

            }
            catch (Exception ex)
            {
                // A failed file write happens after the setting is already saved, so the setting
                // and the CSV file can disagree until the next successful swap.
                MessageBox.Show("Error saving yoke settings: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs for each message the base handler delivers. A message is expected to be a JSON
        /// object with the string fields ButtonName and ButtonState. A missing field becomes null,
        /// which matches no control name, so only the calibration sends at the top of the chosen
        /// handler run for it.
        /// </summary>
        protected override void ProcessMessage(string message)
        {
            // Blank lines from the port are skipped before parsing, so they never reach the
            // handlers.
            if (string.IsNullOrWhiteSpace(message)) return;

            try
            {
                // Text that fails to parse throws JsonReaderException, which is logged and
                // dropped. Other exception types are not caught here.
                var data = JObject.Parse(message);
                // Only slot 1 of the three-element arrays is used. Each message overwrites it, so
                // it holds just the latest control.
                Button_Name[1] = data["ButtonName"]?.ToString();
                Button_State[1] = data["ButtonState"]?.ToString();

                // XFDRole 1 means swapped: a unit set as PFD runs the MFD table, and a unit set as
                // MFD runs the PFD table. With any other XFDRole, each unit runs its own table. A
                // DisplayRole other than PFD or MFD runs neither. Both handlers are async void, so
                // they are not awaited and their exceptions do not reach the catch below.
                if (XFDRole == 1)
                {
                    if (_displayRole == DisplayRole.PFD)
                    {
                        HandleMFD(Button_Name[1], Button_State[1]);
                    }
                    else if (_displayRole == DisplayRole.MFD)
                    {
                        HandlePFD(Button_Name[1], Button_State[1]);
                    }
                }
                else
                {
                    if (_displayRole == DisplayRole.PFD)
                    {
                        HandlePFD(Button_Name[1], Button_State[1]);
                    }
                    else if (_displayRole == DisplayRole.MFD)
                    {
                        HandleMFD(Button_Name[1], Button_State[1]);
                    }
                }
            }
            catch (JsonReaderException jex)
            {
                Debug.WriteLine("Failed to parse JSON: " + jex.Message);
            }
        }

        /// <summary>
        /// _isSubscribed and _isSubscribed2 are changed only by the connect and disconnect handlers
        /// above.
        /// </summary>
        private bool _isSubscribed = false;
        private bool _isSubscribed2 = false;
        private bool _isSubscribed3 = false;

        /// <summary>
        /// Each array has three slots, but ProcessMessage writes only index 1.
        /// </summary>
        private string[] Button_State = new string[3];
        private string[] Button_Name = new string[3];
        /// <summary>
        /// One counter is shared by NAV_VOL, HDG and COM_VOL in HandlePFD, HandleMFD and
        /// HandleSixPacks. Detents from different knobs add to the same count, and the second event
        /// after a reset fires in the direction that event carries.
        /// </summary>
        private int Encoder_Counter = 0;
        private int Encoder_Counter1 = 0;

        private float dimvalue = 0;
        private float IngameTime = 0;

        /// <summary>
        /// ProcessMessage compares this swap flag exactly against 1. It is stored as a float,
        /// although ReceiveCommand writes only 0 or 1.
        /// </summary>
        private float XFDRole = 1;
        private StringBuilder _serialDataBuffer = new StringBuilder();
        /// <summary>
        /// Only state 0 sends anything: an object whose command member is 0. Every other state is
        /// ignored.
        /// </summary>
        private void XFDLightSwitch(int state)
        {
            if (state == 0)
            {
                SendToPort(new { command = 0 });
            }
            else
            {
            }
        }

        /// <summary>
        /// Forwards every light value unchanged as the command member of the object sent to the
        /// port, so the panel receives each change WASim reports.
        /// </summary>
        private void AvionicsBatchUpdate(int value)
        {
            SendToPort(new { command = value });
        }

        /// <summary>
        /// Runs the same calculator code "times" times, waiting delayMs after each run, including
        /// the last. With the defaults that is 10 runs spread over at least about 100 ms. The pan
        /// handlers use it to turn one pan event into a burst of joystick steps.
        /// </summary>
        private async Task RepeatExecuteAsync(string command, int times = 10, int delayMs = 10)
        {
            for (int i = 0; i < times; i++)
            {
                WASim.Instance.WASimClient.executeCalculatorCode(command);
                await Task.Delay(delayMs);
            }
        }

        /// <summary>
        /// Maps one control event to PFD commands. direction1 names the control; direction2 is its
        /// state, "On"/"Off" for buttons or "Right"/"Left" for knobs. The checks are separate if
        /// statements rather than else-if, so every check runs for each event, but the control
        /// names are distinct and at most one branch acts. Buttons call OnButtonDown on "On" and
        /// OnButtonUp on "Off" with the same id, while knob turns run calculator code directly.
        /// </summary>
        public async void HandlePFD(string direction1, string direction2)
        {
            // Every event goes to both calibration channels before it is mapped, whether or not
            // _calibrationActive is set. Calibration listeners therefore see every control name,
            // including names this table does not map.
            CommandBridge.G1000CalibrationValueSend2(direction1);
            CommandBridge.SendG1000MFDCalibrationValue(direction1);

            if (direction1 == "NAV_VOL_EN")
            {
            }

            // Volume acts on every second detent. The first event moves the counter from 0 to 1
            // and does nothing; the second reaches 2, sends INC or DEC according to its own
            // direction, and resets the counter to 0. A Right then Left pair therefore gives one
            // DEC.
            if (direction1 == "NAV_VOL")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {
                            WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_VOL_1_INC)");

                    }
                    if (direction2 == "Left")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_VOL_1_DEC)");

                    }
                    Encoder_Counter = 0;
                }
            }

            // Buttons like this pass calculator code with the target "wasim". The autopilot mode
            // buttons further down pass a named action with the target "simconnect" instead.
            if (direction1 == "NAV")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("NAV", "(>H:AS1000_PFD_NAV_Switch)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("NAV");
                }
            }

            if (direction1 == "NAV_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("NAV_EN", "(>H:AS1000_PFD_NAV_Push)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("NAV_EN");
                }
            }

            // The heading bug steps by the value 1 each time this fires. As with volume, only
            // every second detent fires, so two detents move the bug by one step.
            if (direction1 == "HDG")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>K:HEADING_BUG_INC)");

                    }
                    if (direction2 == "Left")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>K:HEADING_BUG_DEC)");

                    }
                    Encoder_Counter = 0;
                }
            }

            // The large and small NAV knobs act on every detent and do not use the counter.
            if (direction1 == "NAV1")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_NAV_Large_INC)");

                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_NAV_Large_DEC)");

                }
            }
            // This fires on every HDG_EN event regardless of state, so a press and its release
            // each set the bug to the current heading indicator reading. The MFD table acts on the
            // press only.
            if (direction1 == "HDG_EN")
            {
                WASim.Instance.WASimClient.executeCalculatorCode("(A:HEADING INDICATOR, degrees) (>K:HEADING_BUG_SET)");
            }

            if (direction1 == "NAV2")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_NAV_Small_INC)");
                    
                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_NAV_Small_DEC)");
                    
                }
            }

            // Reads the autopilot altitude target, adds or subtracts 100 feet, writes it back,
            // then fires AP_KNOB_Up. For example, a 5000 ft target becomes 5100 on Right. There is
            // no counter, so every detent changes the target.
            if (direction1 == "ALT2")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 100 + (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");
                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 100 - (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");

                }
            }

            // Works like ALT2 but with 1000 ft steps; for example, 5000 becomes 4000 on Left.
            if (direction1 == "ALT")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 1000 + (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");

                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 1000 - (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");

                }
            }

            if (direction1 == "COM_VOL_EN")
            {
            }

            // This also uses the shared counter, so a NAV_VOL detent followed by a COM_VOL detent
            // fires COM volume once.
            if (direction1 == "COM_VOL")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("(>K:COM1_VOLUME_INC)");

                    }
                    if (direction2 == "Left")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("(>K:COM1_VOLUME_DEC)");

                    }
                    Encoder_Counter = 0;
                }
            }

            if (direction1 == "COM")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("COM", "(>H:AS1000_PFD_COM_Switch)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("COM");
                }
            }

            if (direction1 == "COM_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("COM_EN", "(>H:AS1000_PFD_COM_Push)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("COM_EN");
                }
            }

            if (direction1 == "COM2")
            {
                if (direction2 == "Right")
                {
                
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_COM_Small_INC)");

                }
                if (direction2 == "Left")
                {
                 
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_COM_Small_DEC)");

                }
            }
            if (direction1 == "COM1")
            {
                if (direction2 == "Right")
                {
                  
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_COM_Large_INC)");

                }
                if (direction2 == "Left")
                {
                   
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_COM_Large_DEC)");

                }
            }

            if (direction1 == "CRS_BARO_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("CRS_BARO_EN", "(>H:AS1000_PFD_CRS_PUSH)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("CRS_BARO_EN");
                }
            }

            // A Right turn is sent immediately. The method then waits before the Left check, so a
            // Left turn is sent only after the delay.
            if (direction1 == "CRS_BARO2")
            {
                if (direction2 == "Right")
                {
                 
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_CRS_INC)");
                }

                // Every CRS_BARO2 event pauses here, whatever its direction. Because
                // ProcessMessage has already returned, later messages can start other handler
                // calls while this one is paused.
                await Task.Delay(10);

                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_CRS_DEC)");
                }

            }

            if (direction1 == "CRS_BARO")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_BARO_INC)");
                }

                // The BARO knob gets the same 10 ms pause. The MFD table has no such wait.
                await Task.Delay(10);

                if (direction2 == "Left")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_BARO_DEC)");
                }
            }

            if (direction1 == "PAN_SW")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("PAN_SW", "(>H:AS1000_PFD_JOYSTICK_PUSH)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("PAN_SW");
                }
            }

            // Each pan direction sends 10 joystick steps 10 ms apart, keeping this call paused for
            // at least about 100 ms. The letters map as C right, A left, D up and B down. These
            // branches act on any state value.
            if (direction1 == "PAN_DIR_C")
            {
                await RepeatExecuteAsync("(>H:AS1000_PFD_JOYSTICK_RIGHT)", 10, 10);
            }

            if (direction1 == "PAN_DIR_A")
            {
                await RepeatExecuteAsync("(>H:AS1000_PFD_JOYSTICK_LEFT)", 10, 10);
            }
            if (direction1 == "PAN_DIR_D")
            {
                await RepeatExecuteAsync("(>H:AS1000_PFD_JOYSTICK_UP)", 10, 10);
            }
            if (direction1 == "PAN_DIR_B")
            {
                await RepeatExecuteAsync("(>H:AS1000_PFD_JOYSTICK_DOWN)", 10, 10);
            }

            // Right turns send RANGE_DEC and Left turns send RANGE_INC, the reverse of the other
            // knobs, where Right sends INC.
            if (direction1 == "PAN_ENC")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_RANGE_DEC)");
                }

                if (direction2 == "Left")
                {
      
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_RANGE_INC)");
                }
            }

            if (direction1 == "FMS_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("FMS_EN", "(>H:AS1000_PFD_FMS_Upper_PUSH)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("FMS_EN");
                }
            }

            // FMS2 drives the Upper FMS events, and FMS drives the Lower ones.
            if (direction1 == "FMS2")
            {
                if (direction2 == "Right")
                {
                 
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_FMS_Upper_INC)");
                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_FMS_Upper_DEC)");

                }
            }

            if (direction1 == "FMS")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_FMS_Lower_INC)");
                }
                if (direction2 == "Left")
                {
                  
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_PFD_FMS_Lower_DEC)");

                }
            }

            if (direction1 == "AP")
            {
                if (direction2 == "On")
                {
                    // When AUTOPILOT DISENGAGED is false, this toggles AP_MASTER. If the master is
                    // then on and the flight director is off, it turns the director on; if the
                    // master is off, it triggers Generic_Autopilot_Manual_Off. When AUTOPILOT
                    // DISENGAGED is true, nothing runs.
                    OnButtonDown("AP", "(A:AUTOPILOT DISENGAGED, Bool) ! if{ (>K:AP_MASTER) (A:AUTOPILOT MASTER, Bool) if{ (A:AUTOPILOT FLIGHT DIRECTOR ACTIVE, Bool) ! if{ 1 (>K:TOGGLE_FLIGHT_DIRECTOR) } } (A:AUTOPILOT MASTER, bool) ! if{ (H:Generic_Autopilot_Manual_Off) } }", "wasim");

                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }

            // In this table each autopilot mode button passes its named action with the id "AP",
            // the same id as the AP master button. The MFD table gives each mode button its own
            // control name as id.
            if (direction1 == "AP_HDG")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP", "hdg_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }

            if (direction1 == "AP_NAV")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP", "nav1_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }

            if (direction1 == "VS")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP", "vs_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }

            if (direction1 == "FLC")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP", "flc_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }

            if (direction1 == "FD")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP", "director_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }

            if (direction1 == "AP_ALT")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP", "alt_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }


            // If approach hold is on while glideslope hold is off, AP_APR_HOLD is sent twice. In
            // every other case it is sent once.
            if (direction1 == "APR")
            {
                if (direction2 == "On")
                    OnButtonDown("APR", "(A:AUTOPILOT APPROACH HOLD,Bool) (A:AUTOPILOT GLIDESLOPE HOLD, Bool) ! and if{ (>K:AP_APR_HOLD) } (>K:AP_APR_HOLD)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("APR");
            }

            // Flips the VNAV button L-var between 0 and 1 rather than sending a key event.
            if (direction1 == "VNV")
            {
                if (direction2 == "On")
                    OnButtonDown("VNV", "(L:XMLVAR_VNAVButtonValue, Bool) ! (>L:XMLVAR_VNAVButtonValue)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("VNV");
            }

            if (direction1 == "BC")
            {
                if (direction2 == "On")
                    OnButtonDown("BC", "(>K:AP_BC_HOLD)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("BC");
            }

            // Acts on whichever of vertical hold, flight level change and pitch hold are true.
            // Each true mode gets its own increment, so more than one can fire on a single press.
            // In vertical hold, the VS target is raised and AP_DN is fired as well.
            if (direction1 == "NOSE_UP")
            {
                if (direction2 == "On")
                    OnButtonDown("NOSE_UP", "(A:AUTOPILOT VERTICAL HOLD, Bool) if{ (>K:AP_VS_VAR_INC) (>H:AP_DN) } (A:AUTOPILOT FLIGHT LEVEL CHANGE, Bool) if{ (>K:AP_SPD_VAR_INC) } (A:AUTOPILOT PITCH HOLD, Bool) if{ (>K:AP_PITCH_REF_INC_UP) }", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("NOSE_UP");
            }

            // Mirrors NOSE_UP with decrements, firing AP_UP in vertical hold.
            if (direction1 == "NOSE_DN")
            {
                if (direction2 == "On")
                    OnButtonDown("NOSE_DN", "(A:AUTOPILOT VERTICAL HOLD, Bool) if{ (>K:AP_VS_VAR_DEC) (>H:AP_UP) } (A:AUTOPILOT FLIGHT LEVEL CHANGE, Bool) if{ (>K:AP_SPD_VAR_DEC) } (A:AUTOPILOT PITCH HOLD, Bool) if{ (>K:AP_PITCH_REF_INC_DN) }", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("NOSE_DN");
            }

            if (direction1 == "DIRECTTO")
            {
                if (direction2 == "On")
                    OnButtonDown("DIRECTTO", "(>H:AS1000_PFD_DIRECTTO)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("DIRECTTO");
            }

            if (direction1 == "FPL")
            {
                if (direction2 == "On")
                    OnButtonDown("FPL", "(>H:AS1000_PFD_FPL_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("FPL");
            }

            if (direction1 == "CLR")
            {
                if (direction2 == "On")
                    OnButtonDown("CLR", "(>H:AS1000_PFD_CLR)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("CLR");
            }

            if (direction1 == "MENU")
            {
                if (direction2 == "On")
                    OnButtonDown("MENU", "(>H:AS1000_PFD_MENU_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("MENU");
            }

            if (direction1 == "PROC")
            {
                if (direction2 == "On")
                    OnButtonDown("PROC", "(>H:AS1000_PFD_PROC_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("PROC");
            }

            if (direction1 == "ENT")
            {
                if (direction2 == "On")
                    OnButtonDown("ENT", "(>H:AS1000_PFD_ENT_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("ENT");
            }

            // KEY1 to KEY12 map in order to PFD softkeys 1 to 12.
            if (direction1 == "KEY1")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY1", "(>H:AS1000_PFD_SOFTKEYS_1)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY1");
            }

            if (direction1 == "KEY2")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY2", "(>H:AS1000_PFD_SOFTKEYS_2)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY2");
            }

            if (direction1 == "KEY3")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY3", "(>H:AS1000_PFD_SOFTKEYS_3)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY3");
            }

            if (direction1 == "KEY4")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY4", "(>H:AS1000_PFD_SOFTKEYS_4)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY4");
            }

            if (direction1 == "KEY5")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY5", "(>H:AS1000_PFD_SOFTKEYS_5)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY5");
            }

            if (direction1 == "KEY6")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY6", "(>H:AS1000_PFD_SOFTKEYS_6)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY6");
            }

            if (direction1 == "KEY7")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY7", "(>H:AS1000_PFD_SOFTKEYS_7)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY7");
            }

            if (direction1 == "KEY8")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY8", "(>H:AS1000_PFD_SOFTKEYS_8)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY8");
            }

            if (direction1 == "KEY9")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY9", "(>H:AS1000_PFD_SOFTKEYS_9)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY9");
            }

            if (direction1 == "KEY10")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY10", "(>H:AS1000_PFD_SOFTKEYS_10)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY10");
            }

            if (direction1 == "KEY11")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY11", "(>H:AS1000_PFD_SOFTKEYS_11)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY11");
            }

            if (direction1 == "KEY12")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY12", "(>H:AS1000_PFD_SOFTKEYS_12)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY12");
            }

        }


        /// <summary>
        /// Follows the same contract as HandlePFD but sends the MFD versions of the display events.
        /// HDG, ALT, volume and the autopilot strings are the same as in the PFD table. Differences
        /// include: the control name is also written to the debug log, HDG_EN acts only on "On"
        /// through OnButtonDown, the CRS and BARO knobs have no 10 ms wait, and each autopilot mode
        /// button uses its own control name as id.
        /// </summary>
        public async void HandleMFD(string direction1, string direction2)
        {

            // This line is logged for every event, not only during calibration.
            Debug.WriteLine("[G1000 MFD Calibration] Control detected: " + direction1);
            CommandBridge.G1000CalibrationValueSend2(direction1);
            CommandBridge.SendG1000MFDCalibrationValue(direction1);

            if (direction1 == "NAV_VOL_EN")
            {
            }

            // This shares Encoder_Counter with the PFD table, so a role swap in the middle of a
            // turn carries the count over.
            if (direction1 == "NAV_VOL")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_VOL_1_INC)");

                    }
                    if (direction2 == "Left")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_VOL_1_DEC)");

                    }
                    Encoder_Counter = 0;
                }
            }

            if (direction1 == "NAV")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("NAV", "(>H:AS1000_MFD_NAV_Switch)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("NAV");
                }
            }

            if (direction1 == "NAV_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("NAV_EN", "(>H:AS1000_MFD_NAV_Push)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("NAV_EN");
                }
            }

            if (direction1 == "NAV2")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_NAV_Small_INC)");

                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_NAV_Small_DEC)");

                }
            }

            if (direction1 == "NAV1")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_NAV_Large_INC)");

                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_NAV_Large_DEC)");

                }
            }

            // Runs through OnButtonDown on press only. The PFD table runs the same code directly
            // on both press and release.
            if (direction1 == "HDG_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("HDG_EN", "(A:HEADING INDICATOR, degrees) (>K:HEADING_BUG_SET)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("HDG_EN");
                }
            }

            if (direction1 == "HDG")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>K:HEADING_BUG_INC)");

                    }
                    if (direction2 == "Left")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>K:HEADING_BUG_DEC)");

                    }
                    Encoder_Counter = 0;
                }
            }

            if (direction1 == "ALT2")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 100 + (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");
                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 100 - (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");

                }
            }

            if (direction1 == "ALT")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 1000 + (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");

                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:AUTOPILOT ALTITUDE LOCK VAR, feet) 1000 - (>K:AP_ALT_VAR_SET_ENGLISH) (>H:AP_KNOB_Up)");

                }
            }

            if (direction1 == "COM_VOL_EN")
            {
            }

            if (direction1 == "COM_VOL")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("(>K:COM1_VOLUME_INC)");

                    }
                    if (direction2 == "Left")
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("(>K:COM1_VOLUME_DEC)");

                    }
                    Encoder_Counter = 0;
                }
            }

            if (direction1 == "COM")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("COM", "(>H:AS1000_MFD_COM_Switch)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("COM");
                }
            }

            if (direction1 == "COM_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("COM_EN", "(>H:AS1000_MFD_COM_Push)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("COM_EN");
                }
            }

            if (direction1 == "COM2")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_COM_Small_INC)");

                }
                if (direction2 == "Left")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_COM_Small_DEC)");

                }
            }
            if (direction1 == "COM1")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_COM_Large_INC)");

                }
                if (direction2 == "Left")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_COM_Large_DEC)");

                }
            }

            if (direction1 == "CRS_BARO_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("CRS_BARO_EN", "(>H:AS1000_MFD_CRS_PUSH)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("CRS_BARO_EN");
                }
            }

            // Here the Right and Left checks run back to back, with no pause between them.
            if (direction1 == "CRS_BARO2")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_CRS_INC)");
                }

                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_CRS_DEC)");
                }

            }

            if (direction1 == "CRS_BARO")
            {
                if (direction2 == "Right")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_BARO_INC)");
                }

                if (direction2 == "Left")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_BARO_DEC)");
                }
            }

            if (direction1 == "PAN_SW")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("PAN_SW", "(>H:AS1000_MFD_JOYSTICK_PUSH)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("PAN_SW");
                }
            }

            // Pan bursts work as in the PFD table: 10 MFD joystick steps, 10 ms apart, for any
            // state value.
            if (direction1 == "PAN_DIR_C")
            {
                await RepeatExecuteAsync("(>H:AS1000_MFD_JOYSTICK_RIGHT)", 10, 10);
            }

            if (direction1 == "PAN_DIR_A")
            {
                await RepeatExecuteAsync("(>H:AS1000_MFD_JOYSTICK_LEFT)", 10, 10);
            }
            if (direction1 == "PAN_DIR_D")
            {
                await RepeatExecuteAsync("(>H:AS1000_MFD_JOYSTICK_UP)", 10, 10);
            }
            if (direction1 == "PAN_DIR_B")
            {
                await RepeatExecuteAsync("(>H:AS1000_MFD_JOYSTICK_DOWN)", 10, 10);
            }

            // As in the PFD table, Right sends RANGE_DEC and Left sends RANGE_INC.
            if (direction1 == "PAN_ENC")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_RANGE_DEC)");
                }

                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_RANGE_INC)");
                }
            }

            if (direction1 == "FMS_EN")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("FMS_EN", "(>H:AS1000_MFD_FMS_Upper_PUSH)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("FMS_EN");
                }
            }

            if (direction1 == "FMS2")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_FMS_Upper_INC)");
                }
                if (direction2 == "Left")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_FMS_Upper_DEC)");

                }
            }

            if (direction1 == "FMS")
            {
                if (direction2 == "Right")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_FMS_Lower_INC)");
                }
                if (direction2 == "Left")
                {

                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MFD_FMS_Lower_DEC)");

                }
            }

            if (direction1 == "AP")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP", "(A:AUTOPILOT DISENGAGED, Bool) ! if{ (>K:AP_MASTER) (A:AUTOPILOT MASTER, Bool) if{ (A:AUTOPILOT FLIGHT DIRECTOR ACTIVE, Bool) ! if{ 1 (>K:TOGGLE_FLIGHT_DIRECTOR) } } (A:AUTOPILOT MASTER, bool) ! if{ (H:Generic_Autopilot_Manual_Off) } }", "wasim");

                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP");
                }
            }

            // Uses its own id "AP_HDG"; the PFD table uses "AP" for every mode button.
            if (direction1 == "AP_HDG")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP_HDG", "hdg_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP_HDG");
                }
            }

            if (direction1 == "AP_NAV")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP_NAV", "nav1_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP_NAV");
                }
            }

            if (direction1 == "APR")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("APR", "(A:AUTOPILOT APPROACH HOLD,Bool) (A:AUTOPILOT GLIDESLOPE HOLD, Bool) ! and if{ (>K:AP_APR_HOLD) } (>K:AP_APR_HOLD)", "wasim");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("APR");
                }
            }

            if (direction1 == "VS")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("VS", "vs_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("VS");
                }
            }

            if (direction1 == "FLC")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("FLC", "flc_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("FLC");
                }
            }

            if (direction1 == "FD")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("FD", "director_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("FD");
                }
            }

            if (direction1 == "AP_ALT")
            {
                if (direction2 == "On")
                {
                    OnButtonDown("AP_ALT", "alt_toggle", "simconnect");
                }
                else if (direction2 == "Off")
                {
                    OnButtonUp("AP_ALT");
                }
            }

            if (direction1 == "VNV")
            {
                if (direction2 == "On")
                    OnButtonDown("VNV", "(L:XMLVAR_VNAVButtonValue, Bool) ! (>L:XMLVAR_VNAVButtonValue)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("VNV");
            }

            if (direction1 == "BC")
            {
                if (direction2 == "On")
                    OnButtonDown("BC", "(>K:AP_BC_HOLD)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("BC");
            }

            if (direction1 == "NOSE_UP")
            {
                if (direction2 == "On")
                    OnButtonDown("NOSE_UP", "(A:AUTOPILOT VERTICAL HOLD, Bool) if{ (>K:AP_VS_VAR_INC) (>H:AP_DN) } (A:AUTOPILOT FLIGHT LEVEL CHANGE, Bool) if{ (>K:AP_SPD_VAR_INC) } (A:AUTOPILOT PITCH HOLD, Bool) if{ (>K:AP_PITCH_REF_INC_UP) }", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("NOSE_UP");
            }

            if (direction1 == "NOSE_DN")
            {
                if (direction2 == "On")
                    OnButtonDown("NOSE_DN", "(A:AUTOPILOT VERTICAL HOLD, Bool) if{ (>K:AP_VS_VAR_DEC) (>H:AP_UP) } (A:AUTOPILOT FLIGHT LEVEL CHANGE, Bool) if{ (>K:AP_SPD_VAR_DEC) } (A:AUTOPILOT PITCH HOLD, Bool) if{ (>K:AP_PITCH_REF_INC_DN) }", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("NOSE_DN");
            }

            if (direction1 == "DIRECTTO")
            {
                if (direction2 == "On")
                    OnButtonDown("DIRECTTO", "(>H:AS1000_MFD_DIRECTTO)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("DIRECTTO");
            }

            if (direction1 == "FPL")
            {
                if (direction2 == "On")
                    OnButtonDown("FPL", "(>H:AS1000_MFD_FPL_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("FPL");
            }

            if (direction1 == "CLR")
            {
                if (direction2 == "On")
                    OnButtonDown("CLR", "(>H:AS1000_MFD_CLR)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("CLR");
            }

            if (direction1 == "MENU")
            {
                if (direction2 == "On")
                    OnButtonDown("MENU", "(>H:AS1000_MFD_MENU_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("MENU");
            }

            if (direction1 == "PROC")
            {
                if (direction2 == "On")
                    OnButtonDown("PROC", "(>H:AS1000_MFD_PROC_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("PROC");
            }

            if (direction1 == "ENT")
            {
                if (direction2 == "On")
                    OnButtonDown("ENT", "(>H:AS1000_MFD_ENT_Push)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("ENT");
            }

            // KEY1 to KEY12 map in order to MFD softkeys 1 to 12.
            if (direction1 == "KEY1")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY1", "(>H:AS1000_MFD_SOFTKEYS_1)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY1");
            }

            if (direction1 == "KEY2")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY2", "(>H:AS1000_MFD_SOFTKEYS_2)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY2");
            }

            if (direction1 == "KEY3")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY3", "(>H:AS1000_MFD_SOFTKEYS_3)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY3");
            }

            if (direction1 == "KEY4")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY4", "(>H:AS1000_MFD_SOFTKEYS_4)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY4");
            }

            if (direction1 == "KEY5")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY5", "(>H:AS1000_MFD_SOFTKEYS_5)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY5");
            }

            if (direction1 == "KEY6")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY6", "(>H:AS1000_MFD_SOFTKEYS_6)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY6");
            }

            if (direction1 == "KEY7")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY7", "(>H:AS1000_MFD_SOFTKEYS_7)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY7");
            }

            if (direction1 == "KEY8")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY8", "(>H:AS1000_MFD_SOFTKEYS_8)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY8");
            }

            if (direction1 == "KEY9")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY9", "(>H:AS1000_MFD_SOFTKEYS_9)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY9");
            }

            if (direction1 == "KEY10")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY10", "(>H:AS1000_MFD_SOFTKEYS_10)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY10");
            }

            if (direction1 == "KEY11")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY11", "(>H:AS1000_MFD_SOFTKEYS_11)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY11");
            }

            if (direction1 == "KEY12")
            {
                if (direction2 == "On")
                    OnButtonDown("KEY12", "(>H:AS1000_MFD_SOFTKEYS_12)", "wasim");
                else if (direction2 == "Off")
                    OnButtonUp("KEY12");
            }

        }

        /// <summary>
        /// Public entry point that accepts the same knob names as the display tables. The only
        /// state it changes is Encoder_Counter, which it shares with HandlePFD and HandleMFD. Each
        /// NAV_VOL, HDG or COM_VOL event advances the counter, and the second such event resets it
        /// to 0.
        /// </summary>
        public void HandleSixPacks(string direction1, string direction2)
        {
            if (direction1 == "NAV_VOL")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {

                    }
                    if (direction2 == "Left")
                    {
                     
                    }
                    Encoder_Counter = 0;
                }
            }

            if (direction1 == "HDG")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {

                    }
                    if (direction2 == "Left")
                    {

                    }
                    Encoder_Counter = 0;
                }
            }

            if (direction1 == "COM_VOL")
            {
                Encoder_Counter++;

                if (Encoder_Counter == 2)
                {
                    if (direction2 == "Right")
                    {

                    }
                    if (direction2 == "Left")
                    {

                    }
                    Encoder_Counter = 0;
                }
            }

            if (direction1 == "NAV2")
            {
                if (direction2 == "Right")
                {
                  

                }
                if (direction2 == "Left")
                {
                

                }
            }
            if (direction1 == "NAV1")
            {
                if (direction2 == "Right")
                {
              

                }
                if (direction2 == "Left")
                {

                    
                }
            }
            if (direction1 == "FMS2")
            {
                if (direction2 == "Right")
                {


                }
                if (direction2 == "Left")
                {


                }
            }
            if (direction1 == "FMS")
            {
                if (direction2 == "Right")
                {


                }
                if (direction2 == "Left")
                {
                    

                }
            }

            if (direction1 == "CRS_BARO2")
            {
                if (direction2 == "Right")
                {


                }
                if (direction2 == "Left")
                {


                }
            }
            if (direction1 == "CRS_BARO")
            {
                if (direction2 == "Right")
                {


                }
                if (direction2 == "Left")
                {


                }
            }
            if (direction1 == "ALT2")
            {
                if (direction2 == "Right")
                {


                }
                if (direction2 == "Left")
                {


                }
            }
            if (direction1 == "ALT")
            {
                if (direction2 == "Right")
                {


                }
                if (direction2 == "Left")
                {


                }
            }

        }



        //Reading CSV.file        
        private string projectRootPath;
        /// <summary>
        /// Scratch fields shared by ReceiveCommand and GetCsvValue. Each call recomputes the paths
        /// before using them, so the values reflect only the most recent call.
        /// </summary>
        private string baseFolderPath;
        private string filePath;
        private string csvContent;
        /// <summary>
        /// After GetCsvValue returns, these keep the last file contents it read.
        /// </summary>
        private string[] csvLines;
        private string[] headers;
        private string[] values;

        /// <summary>
        /// Looks up one numeric value by column name in Data\XFD.csv, whose first line holds
        /// comma-separated names and whose second line holds the matching values. It returns 0 when
        /// the file had to be created, when the file has fewer than two lines, when the two lines
        /// have different counts, when the key is absent, and on any exception. A stored 0 and a
        /// failure therefore look the same to the caller. For example, a file with lines "XFD" and
        /// "1" returns 1 for key "XFD" and 0 for "xfd", because the lookup is case-sensitive.
        /// </summary>
        public float GetCsvValue(string requestedKey)
        {
            // This is the same folder, three levels up, that ReceiveCommand writes to, so both
            // work on one file.
            projectRootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\"));
            baseFolderPath = Path.Combine(projectRootPath, "Data");
            filePath = Path.Combine(baseFolderPath, "XFD.csv");

            try
            {
                if (!Directory.Exists(baseFolderPath))
                {
                    Directory.CreateDirectory(baseFolderPath);
                }

                // Kontrollin, kas fail eksisteerib. Kui ei eksisteeri,siis luuakse uus
                if (!File.Exists(filePath))
                {
                    // Create CSV content
                    csvContent = "XFD\n" + $"{XFDRole}";

                    // Save CSV content to a file
                    File.WriteAllText(filePath, csvContent);

                    // A new file is seeded with the current XFDRole, yet this call returns 0
                    // rather than that value. The next call reads the stored value back.
                    return 0f;
                }

                // Reading data.csv file
                csvLines = File.ReadAllLines(filePath);

                // Any lines after the second are ignored.
                if (csvLines.Length > 1)
                {
                    headers = csvLines[0].Split(',');
                    values = csvLines[1].Split(',');

                    // Võib esineda viga kui CSV faili ei ole õiget formaati või headers ja values ei ole sama pikkusega
                    if (headers.Length != values.Length)
                    {
                        // For example, header "XFD" with values "1,2" gives counts of 1 and 2, so
                        // the result is 0.
                        return 0f;
                    }
                    else
                    {
                        // float.Parse follows the current culture. A value that does not parse, or
                        // a repeated header name that makes ToDictionary throw, ends in the catch
                        // below and returns 0. Header names are not trimmed, so a space around a
                        // name changes its key.
                        var dataDictionary = headers.Select((header, index) => new { header, value = float.Parse(values[index]) })
                                                    .ToDictionary(entry => entry.header, entry => entry.value);

                        if (dataDictionary.ContainsKey(requestedKey))
                        {
                            return dataDictionary[requestedKey];
                        }
                        else
                        {
                            return 0f;
                        }
                    }
                }
                else
                {
                    return 0f;
                }
            }
            catch (Exception)
            {
                // Exceptions from creating the folder, writing, reading or parsing all end here
                // and return 0.
                return 0f;
            }
        }

        /// <summary>
        /// Forwards a control name to both calibration channels, but only while _calibrationActive
        /// is true. It writes the same debug line that HandleMFD writes for every event.
        /// </summary>
        private void SendCalibrationValue(string controlId)
        {
            if (_calibrationActive)
            {
                System.Diagnostics.Debug.WriteLine("[G1000 MFD Calibration] Control detected: " + controlId);
                CommandBridge.G1000CalibrationValueSend2(controlId);
                CommandBridge.SendG1000MFDCalibrationValue(controlId);
            }
        }


    }

}
