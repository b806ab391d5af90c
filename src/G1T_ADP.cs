/*
 * Connects a serial audio panel to the simulator through WASim, in both directions. When the
 * device connects, the class subscribes to simulator change events and CommandBridge
 * notifications. Each simulator value is cached in an int field, and any real change sends the
 * panel one JSON frame holding all indicator values. Device messages are JSON objects carrying
 * ButtonName and ButtonState. Handle turns them into calculator code run in the simulator, but
 * while calibration is active it only forwards PILOT_SW and COPILOT_SW presses to the UI.
 */
using System.Collections.Generic;
using System.Diagnostics;
using RenneRia.DeviceHandler;
using WASimCommander.CLI.Client;

namespace RenneRia
{
    public class G1T_ADP : BaseSerialHandler
    {
        /// <summary>
        /// Supplies the COM port name and raises the connect and disconnect events that drive the
        /// subscriptions below.
        /// </summary>
        private readonly Device _device;
        private readonly MainWindow _mainWindow;

        private DeviceManager DeviceManager;

        /// <summary>
        /// Button_Name is only overwritten when a message carries a ButtonName key. A message
        /// without that key keeps the previous name, so Handle runs again with it.
        /// </summary>
        private string Button_Name;
        private string Button_State;

        /// <summary>
        /// Set and cleared only by OnAudioPanelCalibration. It decides whether Handle forwards
        /// presses to the UI or sends them to the simulator.
        /// </summary>
        private bool _calibrationActive = false;

        private float
            dimvalue2, ADFSelection, DMeEnabled, MarkerEnabled, SelectionNav1, SelectionNav2, SelectionCom1,
            SelectionCom2, ComSelectionMan, Avionics;

        string flightSim = "2024";

        // Last known values coming from WASim / sim
        private int _com1MicValue,
            _com1Value,
            _com2MicValue,
            _com2Value,
            _com3MicValue,
            _com3Value,
            _swapmComValue,
            _comTelValue,
            _comPAValue,
            _auxValue,
            isaCoValue,
            _manSQValue,
            _playValue,
            _speakerValue,
            _mkrMuteValue,
            _hiSensValue,
            _dmeValue,
            _nav1Value,
            _nav2Value,
            _imValue,
            _isaValue,
            _adfValue;

        string jsonString = null;

        /// <summary>
        /// The base handler is given the port up front. The constructor then runs the connect or
        /// disconnect path at once, because the device may already be present before any event
        /// fires.
        /// </summary>
        public G1T_ADP(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;
            // Subscribing before the immediate call below means later reconnects and disconnects
            // are handled too.
            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            if (!string.IsNullOrEmpty(device.COMPort))
            {
                // Already there if we get here (typical in this project)
                OnDeviceConnected(device.COMPort);
            }
            else
            {
                // With no port, the UI is still sent a false connection status and the base port
                // is closed.
                OnDeviceDisconnected();
            }
        }

        private void OnDeviceConnected(string comPort)
        {
            // The port is reopened first, so the status messages and the "Acquire" string below
            // can reach the device.
            ReinitializePort(comPort);

            // Removing before adding keeps a repeated connect from attaching the same handler
            // twice. The same pattern is used for the second group of WASim events.
            CommandBridge.AudioPanelLightSwitch -= AudioPanelSwitch;
            CommandBridge.AudioPanelLightSwitch += AudioPanelSwitch;
            CommandBridge.AudioPanelCalibration -= OnAudioPanelCalibration;
            CommandBridge.AudioPanelCalibration += OnAudioPanelCalibration;
            CommandBridge.DeviceConnectionStatusSend("G1T-ADP", true);            
            CommandBridge.DeviceReadySend();

            // "Acquire" goes out before any JSON frame, so the device receives it first.
            SendCommandToPort("Acquire");

            // Audio panel related events (MSFS)
            WASim.Instance.OnCom1MicChanged += OnCom1MicChanged;
            WASim.Instance.OnCom1Changed += OnCom1Changed;
            WASim.Instance.OnCom2MicChanged += OnCom2MicChanged;
            WASim.Instance.OnCom2Changed += OnCom2Changed;
            WASim.Instance.OnSpeakerChanged += OnSpeakerChanged;
            WASim.Instance.OnMkrMuteChanged += OnMkrMuteChanged;
            WASim.Instance.OnHiSensChanged += OnHiSensChanged;
            WASim.Instance.OnDMEChanged += OnDMEChanged;
            WASim.Instance.OnNav1Changed += OnNav1Changed;
            WASim.Instance.OnNav2Changed += OnNav2Changed;
            WASim.Instance.OnIMChanged += OnIMChanged;
            WASim.Instance.OnISAChanged += OnISAChanged;
            WASim.Instance.OnADFChanged += OnADFChanged;

            WASim.Instance.OnCom3MicValueChanged -= OnCom3MicChanged;
            WASim.Instance.OnCom3MicValueChanged += OnCom3MicChanged;
            WASim.Instance.OnCom3ValueChanged -= OnCom3Changed;
            WASim.Instance.OnCom3ValueChanged += OnCom3Changed;
            WASim.Instance.OnSwapComModeChanged -= OnSwapmComChanged;
            WASim.Instance.OnSwapComModeChanged += OnSwapmComChanged;
            WASim.Instance.OnTelComModeChanged -= OnComTelChanged;
            WASim.Instance.OnTelComModeChanged += OnComTelChanged;
            WASim.Instance.OnPAComModeChanged -= OnComPAChanged;
            WASim.Instance.OnPAComModeChanged += OnComPAChanged;
            WASim.Instance.OnAuxChanged -= OnAuxChanged;
            WASim.Instance.OnAuxChanged += OnAuxChanged;
            WASim.Instance.OnIsaCoChanged -= OnIsaCoChanged;
            WASim.Instance.OnIsaCoChanged += OnIsaCoChanged;
            WASim.Instance.OnManSqChanged -= OnManSQChanged;
            WASim.Instance.OnManSqChanged += OnManSQChanged;
            WASim.Instance.OnPlayChanged -= OnPlayChanged;
            WASim.Instance.OnPlayChanged += OnPlayChanged;

            // Force the module to republish its current variables
            WASim.Instance.RetriggerEvents();
            // UpdateValue sends only on a real change. If the republished values equal the cached
            // ones (for example all 0 on a first connect), nothing would be sent. This call
            // guarantees the panel one full frame.
            ProcessWASMData();
        }

        /// <summary>
        /// Reports the device as disconnected, detaches the first group of simulator handlers, and
        /// closes the port.
        /// </summary>
        private void OnDeviceDisconnected()
        {
            CommandBridge.DeviceConnectionStatusSend("G1T-ADP", false);

            // Unsubscribe from WASim events
            WASim.Instance.OnCom1MicChanged -= OnCom1MicChanged;
            WASim.Instance.OnCom1Changed -= OnCom1Changed;
            WASim.Instance.OnCom2MicChanged -= OnCom2MicChanged;
            WASim.Instance.OnCom2Changed -= OnCom2Changed;
            WASim.Instance.OnSpeakerChanged -= OnSpeakerChanged;
            WASim.Instance.OnMkrMuteChanged -= OnMkrMuteChanged;
            WASim.Instance.OnHiSensChanged -= OnHiSensChanged;
            WASim.Instance.OnDMEChanged -= OnDMEChanged;
            WASim.Instance.OnNav1Changed -= OnNav1Changed;
            WASim.Instance.OnNav2Changed -= OnNav2Changed;
            WASim.Instance.OnIMChanged -= OnIMChanged;
            WASim.Instance.OnISAChanged -= OnISAChanged;
            WASim.Instance.OnADFChanged -= OnADFChanged;

            ClosePort();
        }

        /// <summary>
        /// Any string other than the two recognised ones leaves the calibration flag unchanged.
        /// </summary>
        private void OnAudioPanelCalibration(string command)
        {
            if (command == "CalibrationHasStarted")
            {
                _calibrationActive = true;
                Debug.WriteLine($"G1T_ADP: calibration mode ON");
            }
            else if (command == "CalibrationHasEnded")
            {
                _calibrationActive = false;
                Debug.WriteLine($"G1T_ADP: calibration mode OFF");
            }
        }

        /// <summary>
        /// A value of 0 writes 0 into slots 1 to 21 of the shared list and sends it, blanking every
        /// indicator. Any other value sends the "AudioPanelOn" string instead. The cached fields
        /// are not touched, so the next real change sends the true values again.
        /// </summary>
        private void AudioPanelSwitch(int switchValue)
        {
            
            if (switchValue == 0)
            {
                Dictionary<int, int> send_off_data = new Dictionary<int, int>
                {
                    { 1, 0 },
                    { 2, 0 },
                    { 3, 0 },
                    { 4, 0 },
                    { 5, 0 },
                    { 6, 0 },
                    { 7, 0 },
                    { 8, 0 },
                    { 9, 0 },
                    { 10, 0 },
                    { 11, 0 },
                    { 12, 0 },
                    { 13, 0 },
                    { 14, 0 },
                    { 15, 0 },
                    { 16, 0 },
                    { 17, 0 },
                    { 18, 0 },
                    { 19, 0 },
                    { 20, 0 },
                    { 21, 0 },
                };
                process_Init(send_off_data);
            }
            else
                SendCommandToPort("AudioPanelOn");
        }

        /// <summary>
        /// Through the ref, the handler updates the caller's own field. Example: if _nav1Value is 1
        /// and the event delivers 1, nothing is sent. If it delivers 0, the field becomes 0 and a
        /// full frame is sent.
        /// </summary>
        private void UpdateValue(ref int field, int newValue)
        {
            if (field != newValue)
            {
                field = newValue;
                ProcessWASMData();
            }
            // else: do nothing, avoids spam
        }

        /// <summary>
        /// Maps slot numbers 1 to 21 to the cached values. Slot 0 of the 22-entry list is never
        /// written here and stays 0. Because the keys are distinct, listing 11 before 10 does not
        /// change the result.
        /// </summary>
        private void ProcessWASMData()
        {
            Dictionary<int, int> buttonValues = new Dictionary<int, int>
            {
                { 1, _adfValue },
                { 2, _dmeValue },
                { 3, _mkrMuteValue },
                { 4, _nav1Value },
                { 5, _nav2Value },
                { 6, _com1Value },
                { 7, _com2Value },
                { 8, _com1MicValue },
                { 9, _com2MicValue },
                { 11, _com3MicValue },
                { 10, _com3Value },
                { 12, _comTelValue },
                { 13, _manSQValue },
                { 14, _auxValue },
                { 15, _isaValue },
                { 16, _playValue },
                { 17, _swapmComValue },
                { 18, _speakerValue },
                { 19, _hiSensValue },
                { 20, _comPAValue },
                { 21, _imValue },
            };

            process_Init(buttonValues);
        }

        /// <summary>
        /// Each key is used as an index into the singleton's 22-entry list, so valid keys are 0 to
        /// 21. The whole singleton is then serialized, giving an object whose Value array is sent
        /// as one line. Values written by either caller persist in the shared list until
        /// overwritten.
        /// </summary>
        private void process_Init(Dictionary<int, int> buttonValues)
        {
            JsonDataMSFS audioPanel = JsonDataMSFS.Instance;

            // Update values in the JSON data
            foreach (var kvp in buttonValues)
            {
                int buttonValue = kvp.Value;
                audioPanel.Value[kvp.Key] = buttonValue;
            }

            string jsonString_temp = Newtonsoft.Json.JsonConvert.SerializeObject(audioPanel);
            SendCommandToPort(jsonString_temp);
        }

        /// <summary>
        /// Called by the base handler for each received message. Blank input is ignored.
        /// </summary>
        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                // Only a JSON reader failure is caught below. It is logged and the message is
                // dropped.
                var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(message);

                if (jsonObject.ContainsKey("ButtonName"))
                {
                    // Get the value of "ButtonName" if found
                    Button_Name = jsonObject["ButtonName"]?.ToString();
                }

                // Stops when no name has ever been received, or when the name is empty.
                if (string.IsNullOrEmpty(Button_Name))
                    return;

                // ButtonState is null when the key is missing. Only VOL_SQ1 reads it.
                Button_State = jsonObject["ButtonState"]?.ToString();
                Handle(Button_Name, Button_State);
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                Debug.WriteLine($"Failed to parse JSON: {ex.Message}");
            }
        }

        /// <summary>
        /// direction1 is the button name and direction2 its state. The checks are separate ifs, not
        /// else-ifs, so a name matching two blocks runs both. PA_SW sends an H event and then a B
        /// event.
        /// </summary>
        public void Handle(string direction1, string direction2)
        {
            // === CALIBRATION MODE ACTIVE ===
           
            if (_calibrationActive)
            {
                
                // In calibration mode every other button, including the volume knob, is dropped.
                if (direction1 == "PILOT_SW" || direction1 == "COPILOT_SW")
                {
                    // Forward only PILOT_SW / COPILOT_SW to the UI
                    Debug.WriteLine($"[Audio Panel Calibration] Button pressed: {direction1}");
                    CommandBridge.AudioPanelCalibrationValueSend(direction1);
                }
            }
            // === NORMAL MODE (non-calibration) ===
            else
            {         
        
                if (direction1 == "DISPLAY_SW")
                {
                    // Triggers the B event and then flips the L variable by reading it, negating
                    // it with !, and writing it back.
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_DISPLAYBACKUP_MIDCOM_TOGGLE)");
                    WASim.Instance.WASimClient.executeCalculatorCode("(L:AS1000_MID_Display_Backup_Active) ! (>L:AS1000_MID_Display_Backup_Active)");
                }

                if (direction1 == "COM2_MIC_SW")
                {
                    // The transmitter index is 1 for COM2 and 0 for COM1 below.
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>K:PILOT_TRANSMITTER_SET)");
                }

                if (direction1 == "COM1_MIC_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("0 (>K:PILOT_TRANSMITTER_SET)");
                }

                if (direction1 == "ADF_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:RADIO_ADF_IDENT_TOGGLE)");
                }

                if (direction1 == "DME_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:RADIO_DME1_IDENT_TOGGLE)");
                }

                if (direction1 == "SPKR_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:TOGGLE_SPEAKER)");
                }

                if (direction1 == "PA_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>H:AS1000_MID_PA_Push)");
                }

                if (direction1 == "MKR_MUTE_SW")
                {
                    // Reads the current Bool, inverts it with !, and passes the result to the K
                    // event, so each press toggles the state. The same read, invert and set
                    // pattern is used for HI_SENSE_SW and both COM receive selects.
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:MARKER BEACON TEST MUTE,Bool) ! (>K:MARKER_BEACON_TEST_MUTE)");
                }

                if (direction1 == "HI_SENSE_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode(
                        "(A:MARKER BEACON SENSITIVITY HIGH,Bool) ! (>K:MARKER_BEACON_SENSITIVITY_HIGH)");
                }

                if (direction1 == "COM1_SW")
                {
                    // The :1 and :2 suffixes pick the COM radio index whose receive state is read.
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:COM RECEIVE EX1:1, Bool) ! (>K:COM1_RECEIVE_SELECT)");
                }

                if (direction1 == "COM2_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:COM RECEIVE EX1:2, Bool) ! (>K:COM2_RECEIVE_SELECT)");
                }

                if (direction1 == "COM3_SW")
                {
                    // B: input events take 1 as the trigger value.
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_COM_3_MIDCOM_TOGGLE)");
                }

                if (direction1 == "COM3_MIC_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_COM_3_MIC_MIDCOM_TOGGLE)");
                }

                if (direction1 == "COM12_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_COM_SWAP_MIDCOM_TOGGLE)");
                }

                if (direction1 == "TEL_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_COM_TEL_MIDCOM_TOGGLE)");
                }

                // Second PA_SW block. It runs after the H event above on the same press.
                if (direction1 == "PA_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_PA_MIDCOM_TOGGLE)");
                }

                if (direction1 == "AUX_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_AUX_MIDCOM_TOGGLE)");
                }

                if (direction1 == "NAV1_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:RADIO_VOR1_IDENT_TOGGLE)");
                }

                if (direction1 == "NAV2_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:RADIO_VOR2_IDENT_TOGGLE)");
                }

                if (direction1 == "MAN_SQ_SWL")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_MAN_SQ_MIDCOM_TOGGLE)");
                }

                if (direction1 == "PLAY_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_PLAY_MIDCOM_TOGGLE)");
                }

                // In normal mode PILOT_SW and COPILOT_SW toggle isolation. During calibration the
                // same presses are only forwarded to the UI.
                if (direction1 == "PILOT_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_ISOLATEPILOT_MIDCOM_TOGGLE)");
                }

                if (direction1 == "COPILOT_SW")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:AS1000_ISOLATECOPILOT_MIDCOM_TOGGLE)");
                }

                if (direction1 == "VOL_SQ1")
                {
                    Debug.WriteLine(direction2);
                    // Left reads the volume percent, subtracts 1 and clamps at 0 with max. For
                    // example 0 becomes -1, then 0. Right adds 1 and clamps at 100 with min, so
                    // 100 becomes 101, then 100. Any other state does nothing.
                    if (direction2 == "Left")
                    {
                        Debug.WriteLine("VOL_SQ1 Left");
                        WASim.Instance.WASimClient.executeCalculatorCode(
                            "(A:AUDIO PANEL VOLUME,Percent) -- 0 max (>K:AUDIO_PANEL_VOLUME_SET)");
                    }
                    else if (direction2 == "Right")
                    {
                        Debug.WriteLine("VOL_SQ1 Right");
                        WASim.Instance.WASimClient.executeCalculatorCode(
                            "(A:AUDIO PANEL VOLUME,Percent) ++ 100 min (>K:AUDIO_PANEL_VOLUME_SET) ");
                    }
                }
            }
        }

        // WASim/MSFS event handlers
        private void OnCom1MicChanged(int data) => UpdateValue(ref _com1MicValue, data);
        private void OnCom1Changed(int data) => UpdateValue(ref _com1Value, data);
        private void OnCom2MicChanged(int data) => UpdateValue(ref _com2MicValue, data);
        private void OnCom2Changed(int data) => UpdateValue(ref _com2Value, data);
        private void OnSpeakerChanged(int data) => UpdateValue(ref _speakerValue, data);
        private void OnMkrMuteChanged(int data) => UpdateValue(ref _mkrMuteValue, data);
        private void OnHiSensChanged(int data) => UpdateValue(ref _hiSensValue, data);
        private void OnDMEChanged(int data) => UpdateValue(ref _dmeValue, data);
        private void OnNav1Changed(int data) => UpdateValue(ref _nav1Value, data);
        private void OnNav2Changed(int data) => UpdateValue(ref _nav2Value, data);
        private void OnIMChanged(int data) => UpdateValue(ref _imValue, data);
        private void OnISAChanged(int data) => UpdateValue(ref _isaValue, data);
        private void OnADFChanged(int data) => UpdateValue(ref _adfValue, data);

        /// <summary>
        /// These handlers belong to the second subscription group. Each one stores its value
        /// through UpdateValue like the ones above.
        /// </summary>
        private void OnCom3MicChanged(int data) => UpdateValue(ref _com3MicValue, data);
        private void OnCom3Changed(int data) => UpdateValue(ref _com3Value, data);
        private void OnSwapmComChanged(int data) => UpdateValue(ref _swapmComValue, data);
        private void OnComTelChanged(int data) => UpdateValue(ref _comTelValue, data);
        private void OnComPAChanged(int data) => UpdateValue(ref _comPAValue, data);
        private void OnAuxChanged(int data) => UpdateValue(ref _auxValue, data);
        private void OnIsaCoChanged(int data) => UpdateValue(ref isaCoValue, data);
        private void OnManSQChanged(int data) => UpdateValue(ref _manSQValue, data);
        private void OnPlayChanged(int data) => UpdateValue(ref _playValue, data);
    }
}
