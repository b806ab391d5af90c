/*
 * Bridges a serial switch-and-dimmer panel to the simulator. ProcessMessage parses each JSON
 * message, sends the X, Y, Z and W dimmer readings to their axis handlers, and passes the
 * ButtonName and ButtonState pair to Handle. The axis handlers scale the raw 0..4095 reading,
 * report it through CommandBridge and write it to the simulator as WASim calculator code; X, Y and
 * Z also echo the percentage back to the port. Handle reports each button, issues simulator
 * commands and updates on/off flags that feed aggregated counts for lights, avionics buses and
 * master switches. Most simulator commands are chosen by flightSim, which is null until the
 * FlightSim event delivers "2020" or "2024".
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Linq;
using static RenneRia.DeviceHandler.DeviceManager;
using RenneRia.ClassSettings;
using RenneRia.DeviceHandler;

#pragma warning disable CS8600, CS8602, IDE0074

namespace RenneRia
{
    public class SWP_172 : BaseSerialHandler
    {

        Device _device;
        DeviceManager DeviceManager;
        MainWindow _mainWindow;
        Device devices;

        float dimvalue;
        string Comport;

        string flightSim;

        float gameTime;

        float? LED_BUTTON = null;


        private string[] Button_Name = new string[2];
        /// <summary>
        /// Slots 1 to 4 hold the X, Y, Z and W strings and slot 5 the button state; every message
        /// replaces them, with null for absent keys.
        /// </summary>
        private string[] Button_State = new string[6];
        private bool[] boolArray = new bool[5];
        /// <summary>
        /// Last state per button, from LED_Button in slot 0 to B7 in slot 13; for MB, AG, AV1 and
        /// AV2 it holds the inverse of the reported state.
        /// </summary>
        private string[] Button_Value = new string[14];
        /// <summary>
        /// Slot 0 holds the raw reading, slot 1 the 0..1 value and slot 2 the 0..100 value; the Z
        /// array differs in that its slot 1 is also on 0..100.
        /// </summary>
        private float[] XValue = new float[3];
        private float[] YValue = new float[3];
        private float[] WValue = new float[3];
        private float[] ZValue = new float[3];
        

        private bool _calibrationActive = false;

        // Panel light state tracking (true = On)
        private bool _beaconOn   = false;
        private bool _landingOn  = false;
        private bool _taxiOn     = false;
        private bool _navOn      = false;
        private bool _strobeOn   = false;
        private bool _fuelPumpOn = false;
        private bool _pitotHeatOn = false;
        private bool _power12vOn = false;

        // Avionics bus state tracking (true = On)
        private bool _avnBus1 = false;
        private bool _avnBus2 = false;

        // Master switch state tracking (true = On)
        private bool _batOn = false;
        private bool _altOn = false;



        /// <summary>
        /// Subscribes to the device's connect and disconnect events, then runs the matching handler
        /// at once so the port state fits whether or not a port is already known.
        /// </summary>
        public SWP_172(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;
            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            // If port is already set, initialize connection immediately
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
        /// Removing each handler before adding it keeps one subscription per event across repeated
        /// connects.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            ReinitializePort(comPort);
            SendCommandToPort("Acquire");
            CommandBridge.AcquireControllerState -= AcquireState;
            CommandBridge.AcquireControllerState += AcquireState;
            CommandBridge.FlightSim -= flightSimCheck;
            CommandBridge.FlightSim += flightSimCheck;
            CommandBridge.SWPCalibration -= OnSWPCalibration;
            CommandBridge.SWPCalibration += OnSWPCalibration;
            Debug.WriteLine("Flight sim is " + flightSim);
        }

        private void OnDeviceDisconnected()
        {
            ClosePort();
        }

        // ✅ Toggle calibration mode based on ON/OFF commands
        private void OnSWPCalibration(string command)
        {
            // Any other command string leaves the mode unchanged.
            if (command == "SWPCalibrationHasStarted") { _calibrationActive = true;  Debug.WriteLine("SWP_172: calibration mode ON"); }
            else if (command == "SWPCalibrationHasEnded") { _calibrationActive = false; Debug.WriteLine("SWP_172: calibration mode OFF"); }
        }

        // Send lights-off count = (0 if light is On, else 1) + ...
        // Count=0 → all lights on
        // Count=8 → all lights off
        private void UpdateAllLightsChecklist()
        {
            // The eight flags include fuel pump, pitot heat and 12V power beside the five lights.
            // Each B0..B7 branch in Handle recomputes the count after setting its own flag, so it
            // reflects all eight.
            int count = (_beaconOn   ? 0 : 1) +
                        (_landingOn  ? 0 : 1) +
                        (_taxiOn     ? 0 : 1) +
                        (_navOn      ? 0 : 1) +
                        (_strobeOn   ? 0 : 1) +
                        (_fuelPumpOn ? 0 : 1) +
                        (_pitotHeatOn ? 0 : 1) +
                        (_power12vOn ? 0 : 1);
            CommandBridge.SendLightsOffCount(count);
        }

        // Send avionics-bus-off count = (0 if bus is On, else 1) + ...
        // Count=0 → both buses on
        // Count=2 → both buses off
        private void UpdateAvionicsBus()
        {
            // AV1_Button and AV2_Button each call this after setting their flag.
            int count = (_avnBus1 ? 0 : 1) + (_avnBus2 ? 0 : 1);
            CommandBridge.SendAvionicsBusOffCount(count);
        }


        protected override void ProcessMessage(string message)
        {
            try
            {
                JObject data = JObject.Parse(message);
                Button_Name[1] = data["ButtonName"]?.ToString();
                Button_State[5] = data["ButtonState"]?.ToString();
                Button_State[1] = data["X"]?.ToString();
                Button_State[2] = data["Y"]?.ToString();
                Button_State[3] = data["Z"]?.ToString();
                Button_State[4] = data["W"]?.ToString();

                // Sent for all four axis names on every message, whether or not _calibrationActive
                // is set.
                CommandBridge.SWPCalibrationValueSend("X");
                CommandBridge.SWPCalibrationValueSend("Y");
                CommandBridge.SWPCalibrationValueSend("Z");
                CommandBridge.SWPCalibrationValueSend("W");

                if (data["X"] != null)
                {
                    Handle_X_Axis(Button_State[1]);
                }

                if (data["Y"] != null)
                {
                    Handle_Y_Axis(Button_State[2]);
                }

                if (data["Z"] != null)
                {
                    Handle_Z_Axis(Button_State[3]);
                }
                if (data["W"] != null)
                {
                    Handle_W_Axis(Button_State[4]);
                }
                // Runs for every message and sends the button state report. When ButtonName is
                // absent, no branch in Handle matches and only that report is sent.
                Handle(Button_Name[1], Button_State[5]);
                
            }
            catch (JsonReaderException ex)
            {
                Debug.WriteLine("Failed to parse JSON: " + ex.Message);
            }
        }



            /// <summary>
            /// Only "2020" and "2024" change the stored value; any other string keeps the previous
            /// one, which starts as null.
            /// </summary>
            private void flightSimCheck(string fsdata)
        {
            if (fsdata == "2020")
            {
                flightSim = "2020";
            }
            else if (fsdata == "2024")
            {
                flightSim = "2024";
            }
            Debug.WriteLine("SWP Flight Sim : " + flightSim);
        }

        /// <summary>
        /// Rescales the last 0..1 X value onto -1..100 and also keeps it in dimvalue; before any X
        /// reading XValue[1] is 0.
        /// </summary>
        public float SendDimlight()
        {

            dimvalue = mapValue(XValue[1], 0, 1, -1, 100);
            return dimvalue;
         

 

        }

        /// <summary>
        /// Resends the Acquire request only for the exact "Acquire" string, though the log line is
        /// written for any input.
        /// </summary>
        public void AcquireState(string data)
        {
            if (data == "Acquire")
            {
                SendCommandToPort("Acquire");

            }
            Debug.WriteLine("Acquire SWP_172");
        }

        // SimVar master switch states — combine battery + alternator (2020)
        private void UpdateMasterSwitch()
        {
            // Gives 0..2; MB_Button and AG_Button call this after setting _altOn or _batOn.
            int onCount = (_batOn ? 1 : 0) + (_altOn ? 1 : 0);
            CommandBridge.SendMasterSwitchOnCount(onCount);
        }

        private void Handle_X_Axis(string direction)
        {
                XValue[0] = (float)Convert.ToDouble(direction);
                XValue[1] = mapValue(XValue[0], 0, 4095, 0, 1);
                // Slot 2 is computed from the reading truncated to int, and slot 1 from the float
                // value.
                XValue[2] = mapValue((int)XValue[0], 0, 4095, 0, 100);

                // CommandBridge receives the 0..1 value, while the simulator and the port receive
                // the 0..100 value.
                CommandBridge.SWPAxisValueSend("X", XValue[1]);

                // For 2024 the percentage goes to one B: event. For 2020 it is stored with s0,
                // written to the L: variable and loaded again with l0 for the K: events.
                if (flightSim == "2024")
                    WASim.Instance.WASimClient.executeCalculatorCode(
                $"{XValue[2]} (>B:LIGHTING_PEDESTRAL_1_Set)"
                 );
                 
                else if (flightSim == "2020")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode(
                   $"{XValue[2]} s0 (>L:LIGHTING_PEDESTRAL_1) \r\n" +
                   "l0 1 (>K:2:PEDESTRAL_LIGHTS_POWER_SETTING_SET) \r\n" +
                   "l2 ! 1 l0 (>K:2:PEDESTRAL_LIGHTS_SET) ");
                }


            // The port echo runs whatever flightSim holds.
            SendToPort(new[] { XValue[2] });

        }

        private void Handle_Y_Axis(string direction)
        {
            YValue[0] = (float)Convert.ToDouble(direction);
                YValue[1] = mapValue(YValue[0], 0, 4095, 0, 1);
                YValue[2] = mapValue((int)YValue[0], 0, 4095, 0, 100);

                CommandBridge.SWPAxisValueSend("Y", YValue[1]);

                // Same layout as X, except that for 2020 a single potentiometer K: event receives
                // the stored percentage.
                if (flightSim == "2024")
                    WASim.Instance.WASimClient.executeCalculatorCode(
                    $"{YValue[2]} (>B:LIGHTING_POTENTIOMETER_5_Set)"
                    );


                else if (flightSim == "2020")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode(
                   $"{YValue[2]} s0 (>L:LIGHTING_POTENTIOMETER_4) \r\n" +
                   "l0 4 (>K:2:LIGHT_POTENTIOMETER_SET)");
            }

            SendToPort(new[] { YValue[2] });
        }


        private void Handle_Z_Axis(string direction)
        {
            ZValue[0] = (float)Convert.ToDouble(direction);
            ZValue[1] = mapValue(ZValue[0], 0, 4095, 0, 100);
            ZValue[2] = mapValue((int)ZValue[0], 0, 4095, 0, 100);

            // Slot 1 here is on 0..100, so dividing by 100 gives CommandBridge the same 0..1 scale
            // the other axes send.
            CommandBridge.SWPAxisValueSend("Z", ZValue[1] / 100f);
                // For 2024 the percentage is written both through the B: event and straight to the
                // L: variable.
                if (flightSim == "2024")
            {
                WASim.Instance.WASimClient.executeCalculatorCode(
                $"{ZValue[2]} (>B:LIGHTING_PANEL_2_Set)");

                WASim.Instance.WASimClient.executeCalculatorCode(
                $"{ZValue[2]} (>L:LIGHTING_PANEL_2)");
            }

            else if (flightSim == "2020")
                WASim.Instance.WASimClient.executeCalculatorCode(
                $"{ZValue[2]} s0 (>L:LIGHTING_PANEL_1) \r\n" +
                "l0 1 (>K:2:PANEL_LIGHTS_POWER_SETTING_SET) \r\n" +
                "1 l0 (>K:2:PANEL_LIGHTS_SET)");




            SendToPort(new[] { ZValue[2] });
        }


        private void Handle_W_Axis(string direction)
        {
            WValue[0] = (float)Convert.ToDouble(direction);
            WValue[1] = mapValue(WValue[0], 0, 4095, 0, 1);  
            // Here slot 2 comes from the float reading, not from the truncated one that X, Y and Z
            // use.
            WValue[2] = mapValue(WValue[0], 0, 4095, 0, 100);

            CommandBridge.SWPAxisValueSend("W", WValue[1]);

            // For 2020, register 0 carries the percentage to both the L: variable and the
            // potentiometer event.
            if (flightSim == "2024")
            WASim.Instance.WASimClient.executeCalculatorCode(
              $"{WValue[2]} (>B:LIGHTING_PANEL_1_Set)"
              );
            else if (flightSim == "2020")
                WASim.Instance.WASimClient.executeCalculatorCode(
             $"{WValue[2]} s0 (>L:LIGHTING_POTENTIOMETER_3) \r\n" +
             "l0 3 (>K:2:LIGHT_POTENTIOMETER_SET)");
            
        }

        /// <summary>
        /// Reports the pair through SWPButtonStateSend first, then runs the branch whose name
        /// matches direction1. The names are distinct, so at most one branch runs.
        /// </summary>
        public void Handle(string direction1, string direction2)
        {

            CommandBridge.SWPButtonStateSend(direction1, direction2);

            // The checklist item and the Hobbs meter switch are sent for On and Off whatever
            // flightSim holds.
            if (direction1 == "LED_Button")
            {
                Button_Value[0] = direction2;

              
                  
                    if (direction2 == "On")
                    {
                    CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Standby Battery");
                    CommandBridge.HobbsMeterSwitchSend(1);
                        // For 2020 the toggle is guarded by the L: switch state, so On toggles
                        // only when it reads 1 and Off only when it reads 0.
                        if (flightSim == "2020")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "(L:XMLVAR_BatterySTBY_SwitchState) 1 == if{ 2 (>K:TOGGLE_MASTER_BATTERY) }"
                        );
                     Debug.WriteLine("Battery 2 On");
                    }
                    else if (flightSim == "2024")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "0 (>B:ELECTRICAL_BATTERY_STBY_2_Set)"
                        );

                        }
                    }


                    if (direction2 == "Off")
                    {
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Standby Battery");
                    CommandBridge.HobbsMeterSwitchSend(0);
                        if (flightSim == "2020")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "(L:XMLVAR_BatterySTBY_SwitchState) 0 == if{ 2 (>K:TOGGLE_MASTER_BATTERY) }"
                         );
                    }
                    else if (flightSim == "2024")
                        {

                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "1 (>B:ELECTRICAL_BATTERY_STBY_2_Set)"
                        );
                        }
                    }

                
            }

            // Echoes 1 for On and 0 for Off to the port before the simulator command.
            if (direction1 == "SB_Button")
            {
                Button_Value[1] = direction2;


                

                    if (direction2 == "On")
                    {
                    SendToPort(new[] { 1 });
        
                        if (flightSim == "2020")
                        {
                          
                            // On raises both the test and held L: variables, while Off clears only
                            // the held one.
                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "1 (>L:XMLVAR_STBYBattery_Test) 1 (>L:XMLVAR_STBYBattery_IsHeld)"
                         );
                    }
                    else if (flightSim == "2024")
                        {

                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "2 (>B:ELECTRICAL_BATTERY_STBY_2_Set)"   
                        );
                        }
                    }


                    if (direction2 == "Off")
                    {
                    SendToPort(new[] { 0 });
                    if (flightSim == "2020")
                        {
   
                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "0 (>L:XMLVAR_STBYBattery_IsHeld)"
                        
                        );
                    }
                    else if (flightSim == "2024")
                        {

                            WASim.Instance.WASimClient.executeCalculatorCode(
                            "1 (>B:ELECTRICAL_BATTERY_STBY_2_Set)"
                        );
                        }


                    }
                
            }

            // The reported state is inverted: "Off" switches the alternator on, sets _altOn and
            // records "On", and "On" does the reverse. UpdateMasterSwitch runs for any state, and
            // an unrecognised one clears _altOn.
            if (direction1 == "MB_Button")
            {
                _altOn = direction2 == "Off";
                if (direction2 == "Off")
                {
                    Button_Value[2] = "On";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                         "0 (>K:ALTERNATOR_ON)"
                     );
                    else if (flightSim == "2024")
                        CommandBridge.MSFSCommandSend("alt_set_on", 0);
                }

                if (direction2 == "On")
                {
                    Button_Value[2] = "Off";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                         "0 (>K:ALTERNATOR_OFF)"
                     );
                    else if (flightSim == "2024")
                        CommandBridge.MSFSCommandSend("alt_set_off", 0);
                }
                UpdateMasterSwitch();
            }


            // Same inverted mapping for the battery. For 2020 the toggle is guarded by the battery
            // A: variable, so it fires only when the battery is not already in the wanted state.
            if (direction1 == "AG_Button")
            {
                _batOn = direction2 == "Off";
                if (direction2 == "Off")
                {
                    Button_Value[3] = "On";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                         "(A:ELECTRICAL MASTER BATTERY:1, Bool) 0 == if{ 1 (>K:TOGGLE_MASTER_BATTERY) }"
                     );
                    else if (flightSim == "2024")
                        CommandBridge.MSFSCommandSend("bat_set_on", 0);
                }

                if (direction2 == "On")
                {
                    Button_Value[3] = "Off";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                         "(A:ELECTRICAL MASTER BATTERY:1, Bool) 1 == if{ 1 (>K:TOGGLE_MASTER_BATTERY) }"
                     );
                    else if (flightSim == "2024")
                        CommandBridge.MSFSCommandSend("bat_set_off", 0);
                }
                UpdateMasterSwitch();
            }

            

            // Also inverted: "Off" switches avionics bus 1 on, and each state sets one checklist
            // item of the ON/OFF pair and unsets the other. In the 2024 case bus commands go
            // through WASim rather than CommandBridge.
            if (direction1 == "AV1_Button")
            {
                _avnBus1 = direction2 == "Off";
                if (direction2 == "Off")
                {
                    CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Avionics BUS 1 ON");
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Avionics BUS 1 OFF");
                    Button_Value[4] = "On";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                           "0 (>K:AVIONICS_MASTER_1_ON)"
                       );
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                         "0 (>B:ELECTRICAL_LINE_BUS_1_TO_AVIONICS_BUS_1_ON)"
                       );


                }

                if (direction2 == "On")
                {
                CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Avionics BUS 1 OFF");
                CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Avionics BUS 1 ON");
                Button_Value[4] = "Off";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                          "0 (>K:AVIONICS_MASTER_1_OFF)"

                       );
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                          "0 (>B:ELECTRICAL_LINE_BUS_1_TO_AVIONICS_BUS_1_OFF)"

                      );
                }
                UpdateAvionicsBus();
            }




            // Same inverted handling as AV1_Button, applied to avionics bus 2 and Button_Value[5].
            if (direction1 == "AV2_Button")
            {
                _avnBus2 = direction2 == "Off";
                if (direction2 == "Off")
                {
                    CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Avionics BUS 2 ON");
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Avionics BUS 2 OFF");

                    Button_Value[5] = "On";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                          "0 (>K:AVIONICS_MASTER_2_ON)"
                      );
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                        "0 (>B:ELECTRICAL_LINE_BUS_2_TO_AVIONICS_BUS_2_ON)"
                      );
                }
              

                if (direction2 == "On")
                {
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Avionics BUS 2 ON");
                    CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Avionics BUS 2 OFF");

                    Button_Value[5] = "Off";
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                          "0 (>K:AVIONICS_MASTER_2_OFF)"
                      );
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                           "0 (>B:ELECTRICAL_LINE_BUS_2_TO_AVIONICS_BUS_2_OFF)"
                      );
                }
                UpdateAvionicsBus();
            }


            // Any state other than "On" sends beacon_off and clears the flag; these light commands
            // go out whatever flightSim holds.
            if (direction1 == "B0") //Beacon
            {
                Button_Value[6] = direction2;
                _beaconOn = direction2 == "On";
                if (direction2 == "On")
                       CommandBridge.MSFSCommandSend("beacon_on", 0);
                else
                       CommandBridge.MSFSCommandSend("beacon_off", 0);
                UpdateAllLightsChecklist();
                
            }

            // Landing, taxi, nav and strobe follow the beacon's pattern, each with its own command
            // pair, flag and Button_Value slot.
            if (direction1 == "B1") //Landing
            {
                Button_Value[7] = direction2;
                _landingOn = direction2 == "On";
                if (direction2 == "On")
                    CommandBridge.MSFSCommandSend("land_on", 0);
                else
                    CommandBridge.MSFSCommandSend("land_off", 0);
                UpdateAllLightsChecklist();
            }

            if (direction1 == "B2") //Taxi
            {
                Button_Value[8] = direction2;
                _taxiOn = direction2 == "On";
                if (direction2 == "On")
                    CommandBridge.MSFSCommandSend("taxi_on", 0);
                else
                    CommandBridge.MSFSCommandSend("taxi_off", 0);
                UpdateAllLightsChecklist();
            }

            if (direction1 == "B3") //Nav
            {
                Button_Value[9] = direction2;
                _navOn = direction2 == "On";
                if (direction2 == "On")
                    CommandBridge.MSFSCommandSend("nav_on", 0);
                else
                    CommandBridge.MSFSCommandSend("nav_off", 0);
                UpdateAllLightsChecklist();
            }

            if (direction1 == "B4") //Strobe
            {
                Button_Value[10] = direction2;
                _strobeOn = direction2 == "On";
                if (direction2 == "On")
                    CommandBridge.MSFSCommandSend("strobe_on", 0);
                else
                    CommandBridge.MSFSCommandSend("strobe_off", 0);
                UpdateAllLightsChecklist();
            }

            // Only exact "On" and "Off" send commands, but the flag and the count update for any
            // state. For 2020 the wanted value is held in register 0, and the set event fires only
            // when it differs from the current fuel pump switch, so a matching report sends
            // nothing.
            if (direction1 == "B5") //Fuel_pump
            {
                Button_Value[11] = direction2;
                _fuelPumpOn = direction2 == "On";
                if (direction2 == "On")
                {
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                   "1 s0 (A:GENERAL ENG FUEL PUMP SWITCH EX1:1, Enum) != if{ \r\n" +
                        "   l0 (>K:ELECT_FUEL_PUMP1_SET) }"
                    );
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                        "0 (>B:FUEL_PUMP_1_ON)");

                }

                if (direction2 == "Off")
                {
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                   "0 s0 (A:GENERAL ENG FUEL PUMP SWITCH EX1:1, Enum) != if{ \r\n" +
                        "   l0 (>K:ELECT_FUEL_PUMP1_SET) }"
                      );
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode(
                        "0 (>B:FUEL_PUMP_1_OFF)");
                    
                }
                UpdateAllLightsChecklist();
            }

            // Sent whatever flightSim holds; each toggle is guarded by the current pitot heat
            // state, so it fires only when the switch differs from the report.
            if (direction1 == "B6") //Tank Pitot heat
            {
                Button_Value[12] = direction2;
                _pitotHeatOn = direction2 == "On";
                if (direction2 == "On")
                {
                    CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Pitot Heat Check");
                    WASim.Instance.WASimClient.executeCalculatorCode(
                         "(A:PITOT HEAT, Bool) 0 == if{ (>K:PITOT_HEAT_TOGGLE) }");
                }
                if (direction2 == "Off")
                {
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Pitot Heat Check");
                    WASim.Instance.WASimClient.executeCalculatorCode(
                         "(A:PITOT HEAT, Bool) 1 == if{ (>K:PITOT_HEAT_TOGGLE) }");
                }
                UpdateAllLightsChecklist();
            }

            // Both B: events are sent whatever flightSim holds, and only for exact "On" or "Off".
            if (direction1 == "B7") //Tank 12v power
            {
                Button_Value[13] = direction2;
                _power12vOn = direction2 == "On";
                if (direction2 == "On")
                    WASim.Instance.WASimClient.executeCalculatorCode(
                       "0 (>B:ELECTRICAL_ELECTRICAL_SWITCH_POWER12V_ON)");

                if (direction2 == "Off")
                    WASim.Instance.WASimClient.executeCalculatorCode(
                    "0 (>B:ELECTRICAL_ELECTRICAL_SWITCH_POWER12V_OFF)");
                UpdateAllLightsChecklist();
            }

        }

        /// <summary>
        /// Linear and unclamped; input 2048 mapped from 0..4095 onto 0..100 gives 2048 * 100 / 4095
        /// ≈ 50.01, and equal inputMin and inputMax divide by zero.
        /// </summary>
        private static double MapRange(double input, double inputMin, double inputMax, double outputMin, double outputMax)
        {
            return outputMin + ((input - inputMin) * (outputMax - outputMin) / (inputMax - inputMin));
        }


    }
}
