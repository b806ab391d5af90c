/*
 * Turns JSON readings from a throttle device's serial port into throttle and mixture axis commands
 * for the simulator. On connect the base port is reopened, "Acquire" goes to the device and
 * through CommandBridge, and the calibration and acquire handlers are subscribed again. A
 * "THR-STD" status is sent on connect and on disconnect. ProcessMessage hands the "Y" reading to
 * Handle_X_Axis (throttle) and "X" to Handle_Y_Axis (mixture). Each axis maps its raw reading from
 * the saved min and max, or from a fixed fallback, onto -16383..16383 with MapRange and sends it
 * through CommandBridge.MSFSCommandSend.
 */
using RenneRia.DeviceHandler;
using RenneRia.Properties;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace RenneRia
{
    public class THR_VER : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private string[] Button_State = new string[3];
        private float[] XValue = new float[2];
        private float[] YValue = new float[2];
        private float thrValue;
        private float mixValue;
        private bool isCalibrating = false;
        private float gameTime;
        private int thrMinValue;
        private int thrMaxValue;
        private int mixMinValue;
        private int mixMaxValue;
        private float[] Min1 = new float[3];
        private float[] Max1 = new float[3];

        public THR_VER(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            // Runs the matching handler once at construction, so the port and status start from
            // the device's current state instead of waiting for an event.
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
            CommandBridge.AcquireControllerStateSend("Acquire");
            // Removing before adding keeps one subscription per handler however often the device
            // reconnects.
            CommandBridge.ThrottleCalibration -= Calibration;
            CommandBridge.ThrottleCalibration += Calibration;
            CommandBridge.AcquireControllerState -= AcquireState;
            CommandBridge.AcquireControllerState += AcquireState;
            CommandBridge.DeviceConnectionStatusSend("THR-STD", true);
        }

        private void OnDeviceDisconnected()
        {
            
            CommandBridge.DeviceConnectionStatusSend("THR-STD", false);
            ClosePort();
        }

        public void AcquireState(string data)
        {
            if (data == "Acquire")
            {
                SendCommandToPort("Acquire");
            }
        }

        /// <summary>
        /// Any string other than the two checked below leaves isCalibrating unchanged.
        /// </summary>
        private void Calibration(string state)
        {
            if (state == "ThrottleCalibrationHasStarted")
            {
                isCalibrating = true;
                Debug.WriteLine("Calibration started");
            }
            else if (state == "ThrottleCalibrationHasEnded")
            {
                isCalibrating = false;
            }
        }

        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(message);
                Button_State[1] = json["Y"]?.ToString();
                Handle_X_Axis(Button_State[1]);
                Button_State[2] = json["X"]?.ToString();
                Handle_Y_Axis(Button_State[2]);


            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                Debug.WriteLine($"Failed to parse JSON: {ex.Message}");
            }
        }

        private void Handle_X_Axis(string direction)
        {

            // GetCsvValue opens and reads the CSV file on each call, so this happens twice per
            // axis on every message; it returns 0 when the file has just been created or the key
            // is absent.
            Min1[0] = mapValue(GetCsvValue("TSliderMappedB"), 0, 100, 0, 4095);
            Max1[0] = mapValue(GetCsvValue("TSliderMappedA"), 0, 100, 0, 4095);

            XValue[0] = (float)Convert.ToDouble(direction);
            XValue[1] = mapValue(XValue[0], Min1[0], Max1[0], 1, 0);
            thrValue = mapValue(XValue[0], 0, 4095, 0, 100);

            // While calibration is on, the untransformed reading, truncated to int, is sent
            // alongside the normal axis command.
            if (isCalibrating)
            {
                CommandBridge.THRCalibrationValueSend("throttle", (int)XValue[0]);
            }

            // ThrottleMin and ThrottleMax are the raw lever readings at idle and full power, as
            // ThrottleInFlightCalibrationOverlay saves them. Uncalibrated, raw 4095 is idle and 0 full.
            if (Settings.Default.ThrottleMin != Settings.Default.ThrottleMax)
            {
                // MapRange does not clamp, so readings beyond the saved bounds give values past
                // ±16383.
                thrMinValue = Settings.Default.ThrottleMin;
                thrMaxValue = Settings.Default.ThrottleMax;
            }
            else
            {
                // Equal bounds would make MapRange divide by zero, so they count as uncalibrated.
                // With this fallback, raw 4095 maps to -16383, raw 0 to 16383, and 2047.5 to 0.
                thrMinValue = 4095;
                thrMaxValue = 0;
            }

            // Through int: a negative double cast straight to uint is 0 on some platforms.
            CommandBridge.MSFSCommandSend("throttle", (uint)(int)MapRange(XValue[0], thrMinValue, thrMaxValue, -16383, 16383));

        }

        private void Handle_Y_Axis(string direction)
        {
            Min1[1] = mapValue(GetCsvValue("MSliderMappedB"), 0, 100, 0, 4095);
            Max1[1] = mapValue(GetCsvValue("MSliderMappedA"), 0, 100, 0, 4095);

            YValue[0] = (float)Convert.ToDouble(direction);
            YValue[1] = mapValue(YValue[0], Min1[1], Max1[1], 1, 0);
            mixValue = mapValue(YValue[0], 0, 4095, 0, 100);

            if (isCalibrating)
            {
                CommandBridge.THRCalibrationValueSend("mixture", (int)YValue[0]);
            }

            // MixtureMin and MixtureMax are the raw lever readings at full lean and full rich.
            if (Settings.Default.MixtureMin != Settings.Default.MixtureMax)
            {
                mixMinValue = Settings.Default.MixtureMin;
                mixMaxValue = Settings.Default.MixtureMax;
            }
            else
            {
                // Fallback maps raw 4096 to -16383 and 0 to 16383, so raw 2048 lands at 0.
                mixMinValue = 4096;
                mixMaxValue = 0;
            }

            // Goes through int before uint, like the throttle, so a negative position keeps its
            // two's-complement bit pattern.
            CommandBridge.MSFSCommandSend("mix", (uint)(int)MapRange(YValue[0], mixMinValue, mixMaxValue, -16383, 16383));
        }

        public float GetCsvValue(string requestedKey)
        {
            // The Data folder sits three directory levels above the executable's base directory.
            string projectRootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\"));

            string baseFolderPath = Path.Combine(projectRootPath, "Data");

            string filePath = Path.Combine(baseFolderPath, "throttle.csv");

            try
            {
                // Ensure the folder exists
                if (!Directory.Exists(baseFolderPath))
                {
                    Directory.CreateDirectory(baseFolderPath);
                }

                // Check if file exists, create it if not
                if (!File.Exists(filePath))
                {
                    // A newly written file makes this call return 0 instead of the default value
                    // just written; later calls read the file.
                    string csvContent = "MSliderMappedA,MSliderMappedB,TSliderMappedA,TSliderMappedB\n0,4095,0,4095";
                    File.WriteAllText(filePath, csvContent);
                    return 0;
                }

                // Read the file and find the value for the requested key
                var csvLines = File.ReadAllLines(filePath);

                // Needs a header line and at least one data line; only the second line is read and
                // any further rows are ignored.
                if (csvLines.Length > 1)
                {
                    // Split headers and values assuming one line of data
                    var headers = csvLines[0].Split(',');
                    var values = csvLines[1].Split(',');

                    // Column counts must match. A non-numeric value (parsed with the current
                    // culture) or a repeated header throws, and the catch returns 0.
                    if (headers.Length == values.Length)
                    {
                        // Find the index of the requested key in the headers
                        var keyValuePairs = headers
                            .Select((header, index) => new { header, value = float.Parse(values[index]) })
                            .ToDictionary(entry => entry.header, entry => entry.value);

                        if (keyValuePairs.ContainsKey(requestedKey))
                        {
                            return keyValuePairs[requestedKey];
                        }
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Any I/O or parse failure yields 0, the same result as a missing key.
                return 0;
            }
        }

        private static double MapRange(double input, double inputMin, double inputMax, double outputMin, double outputMax)
        {
            // Linear interpolation without clamping; when inputMin equals inputMax the double
            // division gives infinity or NaN.
            return outputMin + (input - inputMin) * (outputMax - outputMin) / (inputMax - inputMin);
        }
    }
}
