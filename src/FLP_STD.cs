/*
 * Drives a serial flap lever that has a position display. Lever positions reported by the device
 * become flap commands sent through CommandBridge, and the simulator's flap ratio comes back as a
 * calibrated number written to the device. mapCustomValue turns a ratio from 0 to 1 into that
 * number by interpolating between four points, two of which are offset by stored calibration
 * values. A calibration mode, switched by CommandBridge messages, diverts lever reports to the
 * calibration channel, and new calibration values take effect at once. Connecting subscribes to
 * the bridge events; disconnecting or Cleanup removes them and closes the port.
 */
using RenneRia.DeviceHandler;
using WASimCommander.CLI;
using WASimCommander.CLI.Client;
using WASimCommander.CLI.Structs;
using WASimCommander.CLI.Enums;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using RenneRia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Media.Media3D;

namespace RenneRia
{
    public class FLP_STD : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private string Button_Name;
        private float RoundValue;
        private float flaps;
        private float gameTime;
        private float centerMultiplier;
        private float adjustedRoundValue;
        private float TenValue2;
        private float TwentyValue2;
        private float ten = (1f / 3f);
        private float twenty = (2f / 3f);

        // Calibration mode flag
        private bool _calibrationActive = false;

        public FLP_STD(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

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
            SendToPort(new { command = "Acquire" });

            // Subscribe to flap updates from centralized bus
            CommandBridge.FlapState += FlapsBatchUpdate;

            CommandBridge.AcquireControllerState += AcquireState;
            CommandBridge.FLPCalibrationValue += OnCalibrationValueReceived;
            CommandBridge.FLPCalibration += OnCalibrationModeChanged;
            CommandBridge.FlightSim += OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatusSend("FLP-STD", true);
            CommandBridge.DeviceReadySend();
            System.Diagnostics.Debug.WriteLine("[FLP_STD] Device connected and ready");
        }


        private void OnDeviceDisconnected()
        {
            CommandBridge.FlapState -= FlapsBatchUpdate;

            CommandBridge.AcquireControllerState -= AcquireState;
            CommandBridge.FLPCalibrationValue -= OnCalibrationValueReceived;
            CommandBridge.FLPCalibration -= OnCalibrationModeChanged;
            CommandBridge.FlightSim -= OnFlightSimChanged;
            CommandBridge.DeviceConnectionStatusSend("FLP-STD", false);
            ClosePort();
            System.Diagnostics.Debug.WriteLine("[FLP_STD] Device disconnected");
        }

        /// <summary>
        /// Handle calibration mode active/inactive messages
        /// "CalibrationHasStarted" -> enable calibration mode (send active state to device)
        /// "CalibrationHasEnded" -> disable calibration mode (send inactive state to device)
        /// </summary>
        private void OnCalibrationModeChanged(string command)
        {
            System.Diagnostics.Debug.WriteLine($"[FLP_STD] Calibration mode changed: {command}");

            if (command == "CalibrationHasStarted")
            {
                // While this flag is set, Handle forwards lever reports to the calibration channel
                // instead of moving the flaps.
                _calibrationActive = true;
                // Send calibration status to device (bool true = active)
                SendToPort(new { status = true });
            }
            else if (command == "CalibrationHasEnded")
            {
                _calibrationActive = false;
                // Send calibration status to device (bool false = inactive)
                SendToPort(new { status = false });
            }
        }

        /// <summary>
        /// Handle calibration values received
        /// Format: {"10deg": value} or {"20deg": value}
        /// These are sensor readings at the 10° and 20° flap positions
        /// </summary>
        private void OnCalibrationValueReceived(string command, int value)
        {
            System.Diagnostics.Debug.WriteLine($"[FLP_STD] Calibration received - {command}: {value}");

            // Store calibration values
            if (command == "10deg")
            {
                // Settings keep the raw offset and TenValue2 adds it to the base 864, so an offset
                // of 12 gives 876 as the display value at one third flaps.
                Properties.Settings.Default.Flap10Position = value;
                TenValue2 = 864 + value;
            }
            else if (command == "20deg")
            {
                Properties.Settings.Default.Flap20Position = value;
                // Same scheme for two thirds flaps with base 797; an offset of -5 gives 792.
                TwentyValue2 = 797 + value;
            }

            // Save settings
            Properties.Settings.Default.Save();

            // Immediately re-send current position with new calibration
            if (flaps != 0)
            {
                RoundValue = mapCustomValue(flaps);
                SendToPort(new { data = RoundValue });
            }
        }

        private void OnFlightSimChanged(string simVersion)
        {
            System.Diagnostics.Debug.WriteLine($"[FLP_STD] Flight sim changed: {simVersion}");
        }

        public void AcquireState(string data)
        {
            if (data == "Acquire")
            {
                // The request goes out twice, once through SendCommandToPort and once as a JSON
                // command object; other data values are ignored.
                SendCommandToPort("Acquire");
                SendToPort(new { command = "Acquire" });
                System.Diagnostics.Debug.WriteLine("[FLP_STD] Acquire state sent");
            }
        }

        private void FlapsBatchUpdate(float flap)
        {
            flaps = flap;
            // The calibrated points are rebuilt from Settings on every update, so a value saved by
            // OnCalibrationValueReceived applies here too.
            TenValue2 = 864 + Properties.Settings.Default.Flap10Position;
            TwentyValue2 = 797 + Properties.Settings.Default.Flap20Position;
            RoundValue = mapCustomValue(flaps);
            SendToPort(new { data = RoundValue });
        }

        public float mapCustomValue(float flaps)
        {
            // Built on each call so the two calibrated points reflect the current TenValue2 and
            // TwentyValue2; with zero offsets the points are 0→925, 1/3→864, 2/3→797 and 1→715.
            var mapping = new Dictionary<float, float>
           {
                { 1.0f, (450+265) }, // flaps = 1
                { 0.33333f, TenValue2 },// 1/3 max
                { 0.66666f, TwentyValue2 },// 2/3 max
                { 0.0f, (450+475) } // flaps = 0
            };

            // The lookup uses exact float equality, so a ratio like 0.3333333 from the simulator
            // misses the 0.33333 key and is interpolated instead, landing within a hair of
            // TenValue2.
            if (mapping.ContainsKey(flaps))
                return mapping[flaps];

            // Outside the range the defaults take over: above 1 the upper key becomes 0, so 1.2
            // extrapolates to 715 + (-0.2 × 210) = 673; below 0 the lower key becomes 1, so -0.1
            // gives 715 + 1.1 × 210 = 946.
            float lowerKey = mapping.Keys.Where(k => k <= flaps).DefaultIfEmpty(1f).Max();
            float higherKey = mapping.Keys.Where(k => k >= flaps).DefaultIfEmpty(0f).Min();

            float x1 = mapping[lowerKey];
            float x2 = mapping[higherKey];

            if (lowerKey == higherKey)
                return x1;

            // With zero offsets, 0.5 lies between 0.33333 (864) and 0.66666 (797), t is about 0.5,
            // and the result is about 830.5.
            float t = (flaps - lowerKey) / (higherKey - lowerKey);
            float result = x1 + t * (x2 - x1);
            return result;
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
                System.Diagnostics.Debug.WriteLine($"[FLP_STD] Received: {data}");

                // Extract position from JSON response
                if (data.ContainsKey("Position"))
                {
                    // Button_Name is a field, so a message without Position reruns Handle with the
                    // last position received.
                    Button_Name = data["Position"]?.ToString();
                }

                // Only process if a valid position was received
                if (string.IsNullOrEmpty(Button_Name))
                {
                    return;
                }

                System.Diagnostics.Debug.WriteLine($"[FLP_STD] Button_Name: {Button_Name}");
                Handle(Button_Name);
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[FLP_STD] Failed to parse JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Any other exception from Handle or the bridge calls is logged here as well.
                System.Diagnostics.Debug.WriteLine($"[FLP_STD] Error processing message: {ex.Message}");
            }
        }


        public void Handle(string direction1)
        {
            // If in calibration mode, send the button value to calibration command
            if (_calibrationActive)
            {
                System.Diagnostics.Debug.WriteLine($"[FLP_STD] Calibration button press: {direction1}");
            // The calibration channel receives the raw position name with a value of 0, and no
            // flap command is sent.
            CommandBridge.FLPCalibrationValueSend(direction1, 0);
            return;
            }

            // Handle normal flap control - send to CommandBridge for WASM dispatch
            if (direction1 == "Retract")
            {
                // Each named position sends a fixed value on the flp command; names other than
                // these four are ignored.
                CommandBridge.MSFSCommandSend("flp", 0);
                System.Diagnostics.Debug.WriteLine("[FLP_STD] Flap command: Retract");
            }
            else if (direction1 == "Ten")
            {
                CommandBridge.MSFSCommandSend("flp", 4095);
                System.Diagnostics.Debug.WriteLine("[FLP_STD] Flap command: 10°");
            }
            else if (direction1 == "Twenty")
            {
                CommandBridge.MSFSCommandSend("flp", 12287);
                System.Diagnostics.Debug.WriteLine("[FLP_STD] Flap command: 20°");
            }
            else if (direction1 == "Full")
            {
                CommandBridge.MSFSCommandSend("flp", 16383);
                System.Diagnostics.Debug.WriteLine("[FLP_STD] Flap command: Full");
            }

        }

        private static double MapRange(double input, double inputMin, double inputMax, double outputMin, double outputMax)
        {
            return outputMin + (input - inputMin) * (outputMax - outputMin) / (inputMax - inputMin);
        }



        public void Cleanup()
        {
            CommandBridge.FlapState -= FlapsBatchUpdate;

            CommandBridge.AcquireControllerState -= AcquireState;
            CommandBridge.FLPCalibrationValue -= OnCalibrationValueReceived;
            CommandBridge.FLPCalibration -= OnCalibrationModeChanged;
            CommandBridge.FlightSim -= OnFlightSimChanged;
            // Sent before ClosePort so the device still receives the shutdown request.
            SendToPort(new { command = "Shutdown" });

            // Unhooking the device events stops later reconnects from reviving this handler.
            _device.DeviceConnected -= OnDeviceConnected;
            _device.DeviceDisconnected -= OnDeviceDisconnected;
            ClosePort();
        }
    }
}
