/*
 * Connects a serial fuel tank selector with a shutoff valve to the simulator. ProcessMessage reads
 * Selected and Valve fields from each JSON line and passes them to HandleDirection and
 * HandleValve. Those two methods mark checklist items through CommandBridge and send tank or valve
 * commands whose form depends on the flightSim field. Each tank report is also passed through the
 * UI dispatcher to a visible FuelTankSelectOverlay window. Connecting opens the port, sends
 * Acquire and subscribes to the sim-version and acquire events.
 */
using System;
using System.Threading.Tasks;
using RenneRia.DeviceHandler;
using Microsoft.FlightSimulator.SimConnect;
using System.Diagnostics;
using WASimCommander.CLI;
using WASimCommander.CLI.Client;
using WASimCommander.CLI.Structs;
using WASimCommander.CLI.Enums;
using System.Windows;
using System.IO.Ports;
using Newtonsoft.Json.Linq;
using RenneRia;
using RenneRia.DataHandler;

namespace RenneRia
{
    public class FTS_STD : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;

        private float DatarefValue;
        private float ValveValue;
        private float gameTime;

        private string[] Button_State = new string[3];
        /// <summary>
        /// Starts as 2024 and changes only through flightSimCheck; it picks between the 2020 and
        /// 2024 command forms.
        /// </summary>
        private string flightSim = "2024";


        public FTS_STD(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            // Attached before the first connect call so later plug and unplug events rerun the
            // setup.
            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            if (!string.IsNullOrEmpty(device.COMPort))
            {
                OnDeviceConnected(device.COMPort);
            }
            else
            {
                OnDeviceDisconnected();
            }
        }

        private void OnDeviceConnected(string comPort)
        {
            ReinitializePort(comPort);
            SendCommandToPort("Acquire");
            // Removing before adding keeps one subscription per event across repeated connects.
            CommandBridge.FlightSim -= flightSimCheck;
            CommandBridge.FlightSim += flightSimCheck;

            CommandBridge.AcquireControllerState -= AcquireState;
            CommandBridge.AcquireControllerState += AcquireState;
            CommandBridge.DeviceConnectionStatusSend("FTS-STD", true);
            CommandBridge.DeviceReadySend();
        }

        private void OnDeviceDisconnected()
        {
            CommandBridge.DeviceConnectionStatusSend("FTS-STD", false);
            ClosePort();
        }

        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                var data = JObject.Parse(message);

                // One line may carry both fields; the tank selection is applied before the valve.
                if (data.ContainsKey("Selected"))
                {
                    Button_State[1] = data["Selected"]?.ToString();
                    HandleDirection(Button_State[1]);
                }

                if (data.ContainsKey("Valve"))
                {
                    Button_State[2] = data["Valve"]?.ToString();
                    HandleValve(Button_State[2]);
                }
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to parse JSON: " + ex.Message);
            }
        }
        /// <summary>
        /// Other data values are ignored; Acquire is sent both as a plain command and as a JSON
        /// command object.
        /// </summary>
        public void AcquireState(string data)
        {
            if (data == "Acquire")
            {
                SendCommandToPort("Acquire");
                SendToPort(new { command = "Acquire" });
            }
        }


        private void flightSimCheck(string fsdata)
        {
            // Unknown values keep the previous choice.
            if (fsdata == "2020")
            {
                flightSim = "2020";
            }
            else if (fsdata == "2024")
            {
                flightSim = "2024";
            }
        }


        /// <summary>
        /// Notify the FuelTankSelectOverlay of tank selection for real-time preview
        /// </summary>
        private void NotifyOverlay(string tankSelection)
        {
            try
            {
                // Serial data arrives off the UI thread, and the window list may only be read on it.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Find the FuelTankSelectOverlay instance
                    foreach (Window window in Application.Current.Windows)
                    {
                        // Only the first visible overlay found gets the selection; hidden ones are
                        // skipped.
                        if (window is FuelTankSelectOverlay overlay && window.IsVisible)
                        {
                            overlay.OnTankSelected(tankSelection);
                            break;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error notifying overlay: {ex.Message}");
            }
        }

        private async void HandleDirection(string direction)
        {
            // Notify the overlay with the tank selection for real-time preview
            NotifyOverlay(direction);

            if (direction == "Left")
            {
                // Only Both marks the Fuel Selector checklist item as set; Left and Right clear
                // it.
                CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Fuel Selector");

                if (flightSim == "2020")
                {
                    CommandBridge.MSFSCommandSend("fuel_left", 0);
                }
                else if (flightSim == "2024")
                {
                    // In 2024 mode the FUEL_SELECTOR_1_SET input event takes 0 for left, 1 for
                    // both and 2 for right.
                    WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:FUEL_SELECTOR_1_SET)");
                }

            }
            else if (direction == "Both")
            {
                CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Fuel Selector");

                if (flightSim == "2020")
                {
                    CommandBridge.MSFSCommandSend("fuel_all", 0);
                }
                else if (flightSim == "2024")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:FUEL_SELECTOR_1_SET)");
                }

            }
            else if (direction == "Right")
            {
                CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Fuel Selector");

                if (flightSim == "2020")
                {
                    CommandBridge.MSFSCommandSend("fuel_right", 0);
                }
                else if (flightSim == "2024")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("2 (>B:FUEL_SELECTOR_1_SET)");
                }

            }

            if (ValveValue == 1)
            {
                await Task.Delay(30);

            }
        }


        private void HandleValve(string direction)
        {
            // Values other than On and Off are ignored.
            if (direction == "On")
            {
                CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Fuel Shutoff");

                if (flightSim == "2020")
                {
                    // The RPN reads the engine 1 fuel valve and toggles it only when it differs
                    // from the wanted state, so it acts as a set: On with the valve at 0 toggles
                    // it, and On with it already at 1 does nothing.
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:GENERAL ENG FUEL VALVE:1, Bool) 0 == if{ (>K:TOGGLE_FUEL_VALVE_ENG1) }");
                }
                else if (flightSim == "2024")
                {
                    // For 2024 the valve maps to the fuel_pump_on and fuel_pump_off bridge
                    // commands with an argument of 1.
                    CommandBridge.MSFSCommandSend("fuel_pump_on", 1);
                }

            }
            if (direction == "Off")
            {
                CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Fuel Shutoff");

                if (flightSim == "2020")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("(A:GENERAL ENG FUEL VALVE:1, Bool) 1 == if{ (>K:TOGGLE_FUEL_VALVE_ENG1) }");
                }
                else if (flightSim == "2024")
                {
                    CommandBridge.MSFSCommandSend("fuel_pump_off", 1);
                }

            }
        }
    }
}
