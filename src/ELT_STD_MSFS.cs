/*
 * Connects a serial ELT panel to the simulator. The device's Status reports become ELT commands in
 * the simulator, and the simulator's ELT and crash state come back as command arrays written to
 * the port. Connecting opens the port, sends Acquire and subscribes to WASim, MSFSManager and
 * CommandBridge events. Disconnecting and Cleanup remove those subscriptions and close the port.
 * The planeCrashed and flightSim fields, set by these events, decide whether HandleELT talks to
 * the simulator and which command form it uses.
 */
using System;
using RenneRia.DeviceHandler;
using System.Diagnostics;
using WASimCommander.CLI;
using WASimCommander.CLI.Client;
using WASimCommander.CLI.Structs;
using WASimCommander.CLI.Enums;
using System.Windows;
using Newtonsoft.Json.Linq;
using RenneRia;
using System.IO.Ports;
using System.Windows.Threading;
using System.Text.Json;
using RenneRia.DataHandler;


namespace RenneRia
{
    public class ELT_STD_MSFS : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private bool planeCrashed = false; // Set when plane crashes
        private bool isArmed = false;  // ELT is ready to trigger but not yet active
        private string[] Button_Name = new string[3];
        /// <summary>
        /// Only index 1 is used here; it keeps the last Status text so HandleTempEvent can replay
        /// it.
        /// </summary>
        private string[] Button_State = new string[3];
        /// <summary>
        /// Chooses between the 2020 key events and the 2024 B: input events in HandleELT; starts as
        /// 2024 and changes only through flightSimCheck.
        /// </summary>
        private string flightSim = "2024";



        public ELT_STD_MSFS(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            // Subscribing before the first connect call below lets later plug and unplug events
            // rerun the same setup.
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
        /// <summary>
        /// Handles the event when the connected device is initialized and ready for interaction.
        /// Sending a request over the serial port to access device-specific configuration or runtime data
        /// Event handler registration so the handler can receive, process, and validate simulation data.
        /// </summary>
        /// <param name="comPort"></param>
        private void OnDeviceConnected(string comPort)
        {
            ReinitializePort(comPort);
            CommandBridge.DeviceConnectionStatusSend("ELT-STD", true);
            SendToPort(new { command = "Acquire" });
            // Subscribe to ELT and plane crash updates from centralized bus
            WASim.Instance.OnELTChanged += CheckELT;
            WASim.Instance.OnCrashChanged += CheckPlaneCrash;

            // Subscribe to OnTempEvent in MSFSManager
            MSFSManager.Instance.OnTempEventTriggered += HandleTempEvent;
            // RetriggerEvents runs after the handlers are attached, so any ELT or crash event it
            // raises reaches CheckELT and CheckPlaneCrash.
            WASim.Instance.RetriggerEvents();

            // Removing before adding keeps a single subscription when the device reconnects
            // several times.
            CommandBridge.FlightSim -= flightSimCheck;
            CommandBridge.FlightSim += flightSimCheck;
            CommandBridge.ELTLightSwitch -= ELTLightStatus;
            CommandBridge.ELTLightSwitch += ELTLightStatus;

        }

        private void OnDeviceDisconnected()
        {
            WASim.Instance.OnELTChanged -= CheckELT;
            WASim.Instance.OnCrashChanged -= CheckPlaneCrash;
            // Unsubscribe from OnTempEvent in MSFSManager
            MSFSManager.Instance.OnTempEventTriggered -= HandleTempEvent;

            CommandBridge.DeviceConnectionStatusSend("ELT-STD", false);
            ClosePort();
        }
        private void flightSimCheck(string fsdata)
        {
            // Any value other than 2020 or 2024 leaves the current choice unchanged.
            if (fsdata == "2020")
            {
                flightSim = "2020";
            }
            else if (fsdata == "2024")
            {
                flightSim = "2024";
            }
            System.Diagnostics.Debug.WriteLine("Flight Sim : " + flightSim);
        }
        private void ELTLightStatus(int State)
        {
            if (State == 0)
            {
                // Sends the same four numbers CheckELT sends when the ELT is not active; state 1
                // sends nothing.
                SendToPort(new { command = new[] { 1, 2, 500, 500 } });
            }
            else if (State == 1)
            {
            }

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

                if (data.ContainsKey("Status"))
                {
                    // HandleELT treats any Status other than On as the off position.
                    Button_State[1] = data["Status"].ToString();
                    HandleELT(Button_State[1]);
                }
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                Console.WriteLine("Failed to parse JSON: " + ex.Message);
            }
        }

        private void HandleTempEvent()
        {
            // Trigger your existing HandleELT() method
            Debug.WriteLine("Re-executing HandleELT due to Temp event.");
            // Before any Status message has arrived the slot is null, which HandleELT handles as
            // the off position.
            HandleELT(Button_State[1]);



        }


        private void CheckPlaneCrash(int message)
        {
            // ELTOverlay follows the simulator's crash state through the bridge.
            CommandBridge.CrashStateChecker(message);
            // Any nonzero crash value counts as a crash; planeCrashed then makes HandleELT ignore
            // switch input until a zero arrives.
            if (message != 0)
            {
                SendToPort(new { command = new[] { 1, 1, 150, 0 } });
                planeCrashed = true;
            }
            else
            {
                planeCrashed = false;
            }

        }


        private void CheckELT(int obj)
        {
            CommandBridge.ELTStateChecker(obj);
            // Only 1 counts as active; every other value, including 0, sends the pattern below.
            if (obj == 1)
            {
                //It has been ACTIVATED!

                SendToPort(new { command = new[] { 1, 1, 150, 0 } });


            }
            else
            {
                SendToPort(new { command = new[] { 1, 2, 500, 500 } });

            }
        }

        private async void HandleELT(string status)
        {
            // While crashed, switch changes still update Button_State but no command reaches the
            // simulator.
            if (planeCrashed) return; // Ignore everything if the plane is gone

            double outTestDouble = 0;

            if (status == "On")
            {

                // For 2020 the switch sends the ELT_ON or ELT_OFF key event; for 2024 it sets the
                // SAFETY_ELT_1 input event to on or to arm.
                if (flightSim == "2020")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("0 (>K:ELT_ON)");
                }
                else if (flightSim == "2024")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:SAFETY_ELT_1_ON)");

                }
                isArmed = false;

            }

            else //Else is set to Off
            {
                if (flightSim == "2020")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("0 (>K:ELT_OFF)");
                }
                else if (flightSim == "2024")
                {
                    WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:SAFETY_ELT_1_ARM)");

                }

                isArmed = true;
            }
        }

        public void Cleanup()
        {
            // Stop OnOff from enabling ELT Light on start up
            WASim.Instance.OnELTChanged -= CheckELT;
            WASim.Instance.OnCrashChanged -= CheckPlaneCrash;

            MSFSManager.Instance.OnTempEventTriggered -= HandleTempEvent;
            // Written before ClosePort so the final command can still reach the device.
            SendToPort(new { command = new[] { 0, 1, 150, 0 } });
            // Unhooking the device events means a later reconnect no longer revives this handler.
            _device.DeviceConnected -= OnDeviceConnected;
            _device.DeviceDisconnected -= OnDeviceDisconnected;
            ClosePort();
        }
    }
}
