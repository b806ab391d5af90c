/*
 * Turns JSON readings from a serial rudder-pedal device into simulator axis commands: X drives the
 * right brake, Z the left brake and Y the yaw axis. ProcessMessage parses each message and uses mb
 * to keep the last non-blank value per axis. Each axis handler then scales that value with the
 * calibration numbers in Settings.Default, passes it through ApplySavedCurve, clamps it and hands
 * it to CommandBridge. While the flag set by the RudderCalibration event is on, raw readings are
 * also forwarded for calibration. Altitude updates from WASim switch yaw to the airborne range
 * once the value is at or above 360.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using RenneRia.ClassSettings;
using RenneRia.DeviceHandler;
using RenneRia.Properties;

namespace RenneRia
{
    public class RUD_STD : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private double yawMinGameValue;
        private double yawMaxGameValue;
        /// <summary>
        /// Slots 1 to 3 are filled by mb for X, Y and Z, and each keeps its previous string when a
        /// message omits that key.
        /// </summary>
        private readonly string[] Button_State = new string[4];
        private readonly float[] XValue = new float[2];
        private readonly float[] YValue = new float[2];
        private readonly float[] ZValue = new float[2];

        /// <summary>
        /// Stays 0 until the first altitude event, so yaw uses the ground ranges until then.
        /// </summary>
        private int altitudeValue;
        private bool isCalibrating = false;

        /// <summary>
        /// Scratch state for GetCsvValue, overwritten on every call.
        /// </summary>
        private string projectRootPath;
        private string baseFolderPath;
        private string filePath;
        private string csvContent;
        private string[] csvLines;
        private string[] headers;
        private string[] values;

        /// <summary>
        /// Subscribes to the device's connect and disconnect events, then runs the matching handler
        /// at once so the port state fits whether or not a port is already known.
        /// </summary>
        public RUD_STD(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            // If port is already set, initialize connection immediately
            if (!string.IsNullOrEmpty(device.COMPort))
                OnDeviceConnected(device.COMPort);
            else
                OnDeviceDisconnected();
        }

        /// <summary>
        /// Removing each handler before adding it keeps a single subscription when the device
        /// connects more than once.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            ReinitializePort(comPort);
            SendCommandToPort("Acquire");

            CommandBridge.RudderCalibration -= Calibration;
            CommandBridge.RudderCalibration += Calibration;
            WASim.Instance.OnAltitudeChanged -= AltitudeChangeValue;
            WASim.Instance.OnAltitudeChanged += AltitudeChangeValue;
        }

        private void OnDeviceDisconnected() => ClosePort();

        private void AltitudeChangeValue(int value) => altitudeValue = value;

        /// <summary>
        /// Only the two exact state strings change the flag; any other string leaves calibration as
        /// it was.
        /// </summary>
        private void Calibration(string state)
        {
            if (state == "RudderCalibrationHasStarted")
            {
                isCalibrating = true;
            }
            else if (state == "RudderCalibrationHasEnded")
            {
                isCalibrating = false;
            }
        }

        protected override void ProcessMessage(string message)
        {

            try
            {
                JObject data = JObject.Parse(message);
                mb(1, data, "X");
                Handle_X_Axis(Button_State[1]);

                mb(2, data, "Y");
                Handle_Y_Axis(Button_State[2]);

                mb(3, data, "Z");
                Handle_Z_Axis(Button_State[3]);
            }
            catch (JsonReaderException ex)
            {
                Debug.WriteLine("Failed to parse JSON: " + ex.Message);
            }

        }
        

        private void Handle_X_Axis(string direction)
        {
            // Blank only before the first X reading has been stored.
            if (string.IsNullOrWhiteSpace(direction)) return;
            XValue[0] = (float)Convert.ToDouble(direction);
            // The raw reading is forwarded before the settings check, so calibration still
            // receives it when no range is saved yet.
            if (isCalibrating) CommandBridge.RudderCalibrationValueSend("Right", (int)XValue[0]);

            var settings = Settings.Default;

            // Ignore if mapping info is unavailable
            if ((settings.RightMax == 0 && settings.RightMin == 0) || settings.RightMax == settings.RightMin)
                return;

           
             // Scales RightMin..RightMax onto 0..16383; with RightMin 500, RightMax 3500 and a
             // reading of 2000, 1500 * 16383 / 3000 = 8191.5 truncates to 8191. Readings past the
             // saved range overshoot and are cut back by the clamp after the curve.
             int mapped = (int)MapRange(XValue[0], settings.RightMin, settings.RightMax, 0, 16383);
             mapped = ApplySavedCurve("right", mapped, unipolar: true);
             mapped = Math.Clamp(mapped, 0, 16383);
             // With SwapBreakValue 1 the output is mirrored, so 8191 becomes 8192.
             if (settings.SwapBreakValue == 1) mapped = 16383 - mapped;
             SendClampedCommand("right_brake", mapped);

        }

        /// <summary>
        /// Yaw calibration comes from the raw edges first, then from the percentage settings, and
        /// nothing is sent when neither is saved.
        /// </summary>
        private void Handle_Y_Axis(string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return;
                YValue[0] = (float)Convert.ToDouble(direction);
                if (isCalibrating) CommandBridge.RudderCalibrationValueSend("Yaw", (int)YValue[0]);

                var settings = Settings.Default;

                int center, leftEdge, rightEdge;

                if (settings.YawLeftRaw != 0 || settings.YawRightRaw != 0)
                {
                    center = settings.YawCenter;
                    leftEdge = settings.YawLeftRaw;
                    rightEdge = settings.YawRightRaw;
                }
                else if (settings.YawMin != 0 || settings.YawMax != 0)
                {
                    // The percentage form is inverted onto 0..4095: YawCenter 50 gives (100 - 50)
                    // / 100 * 4095 = 2047.5, truncated to 2047, while YawMin 0 gives 4095 and
                    // YawMax 100 gives 0.
                    center = (int)((100f - settings.YawCenter) / 100f * 4095f);
                    leftEdge = (int)((100f - settings.YawMin) / 100f * 4095f);
                    rightEdge = (int)((100f - settings.YawMax) / 100f * 4095f);
                }
                else
                {
                    return;
                }

                // SwapYawValue mirrors the reading around 4096, so 1000 becomes 3096.
                double yawValue = settings.SwapYawValue == 1 ? 4096 - YValue[0] : YValue[0];

                // The airborne range is a percentage of 16383; multiplier 50 gives +8191.5 for the
                // left side and -8191.5 for the right.
                if (altitudeValue >= 360 && settings.AirborneRudderMultiplier != 0)
                {
                    double multiplier = (double)settings.AirborneRudderMultiplier / 100.0;

                    yawMinGameValue = multiplier * 16383;
                    yawMaxGameValue = -1 * (multiplier * 16383);
                }
                else if (settings.GLMaxLeftRudder != 0 && settings.GLMaxRightRudder != 0)
                {
                    // Ground limits are percentages too, since 163.83 is 16383 / 100, so 100 gives
                    // the full 16383; both must be non-zero to be used.
                    yawMinGameValue = settings.GLMaxLeftRudder * 163.83;
                    yawMaxGameValue = -1 * (settings.GLMaxRightRudder * 163.83);
                }
                else
                {
                    yawMinGameValue = 16383;
                    yawMaxGameValue = -16383;
                }

                // Maps from center toward whichever edge the reading is nearer. With center 2047,
                // leftEdge 4095, rightEdge 0 and a reading of 3071, the left distance 1024 beats
                // 3071, so the result is 1024 * 16383 / 2048 = 8191.5, truncated to 8191.
                double mappedValue = (Math.Abs(yawValue - leftEdge) < Math.Abs(yawValue - rightEdge))
                    ? MapRange(yawValue, center, leftEdge, 0, yawMinGameValue)
                    : MapRange(yawValue, center, rightEdge, 0, yawMaxGameValue);
                int yawFinal = ApplySavedCurve("yaw", (int)mappedValue, unipolar: false);
                double trim = settings.RudderTrim;
                // Trim scales the curved value as a percentage, while 0, negative and 100 leave it
                // unchanged; RudderTrim 80 turns 8191 into round(6552.8) = 6553.
                if (trim > 0 && trim != 100)
                    yawFinal = (int)Math.Round(yawFinal * (trim / 100.0));
                yawFinal = Math.Clamp(yawFinal, -16383, 16383);
                SendClampedCommand("yaw", yawFinal);
        }

        private void Handle_Z_Axis(string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return;
            ZValue[0] = (float)Convert.ToDouble(direction);
            // Same steps as the X axis, using the left-side settings, with the raw reading sent to
            // calibration as "Left".
            if (isCalibrating) CommandBridge.RudderCalibrationValueSend("Left", (int)ZValue[0]);

            var settings = Settings.Default;

            // Ignore if mapping info is unavailable
            if ((settings.LeftMax == 0 && settings.LeftMin == 0) || settings.LeftMax == settings.LeftMin)
                return;

            
             int mapped = (int)MapRange(ZValue[0], settings.LeftMin, settings.LeftMax, 0, 16383);
             mapped = ApplySavedCurve("left", mapped, unipolar: true);
             mapped = Math.Clamp(mapped, 0, 16383);
             if (settings.SwapBreakValue == 1) mapped = 16383 - mapped;
             SendClampedCommand("left_brake", mapped);

        }

        /// <summary>
        /// The clamp spans both the yaw range and the 0..16383 brake range. The uint cast keeps the
        /// bit pattern, so -16383 reaches MSFSCommandSend as 4294950913.
        /// </summary>
        private void SendClampedCommand(string cmd, int value)
        {
             int clamped = Math.Clamp(value, -16383, 16383);
             CommandBridge.MSFSCommandSend(cmd, (uint)clamped);
        }
        /// <summary>
        /// Picks the saved center deadzone, edge deadzone and curvature for the axis, with unipolar
        /// true for the brakes and false for yaw. An unknown axis name, or all three values at
        /// zero, returns the input untouched.
        /// </summary>
        private static int ApplySavedCurve(string axis, int rawValue, bool unipolar)
        {
            var s = Settings.Default;
            double cd, ed, cv;
            switch (axis)
            {
                case "yaw": cd = s.RudYawCenterDeadzone; ed = s.RudYawEdgeDeadzone; cv = s.RudYawCurvature; break;
                case "left": cd = s.RudLeftCenterDeadzone; ed = s.RudLeftEdgeDeadzone; cv = s.RudLeftCurvature; break;
                case "right": cd = s.RudRightCenterDeadzone; ed = s.RudRightEdgeDeadzone; cv = s.RudRightCurvature; break;
                default: return rawValue;
            }
            if (cd == 0 && ed == 0 && cv == 0) return rawValue; // no curve — use raw
            return RudderAxisCurveSettings.ApplyCurveToRaw(rawValue, cd, ed, cv, unipolar);
        }


        /// <summary>
        /// Resolves rudder.csv in a Data folder three levels above the executable directory,
        /// creating the folder and a default file when missing; the call that creates the file
        /// returns 0 without reading it. Otherwise line one gives the keys and line two the values.
        /// It returns 0 for fewer than two lines, differing counts, an absent key, or any caught
        /// error such as a non-numeric value or a duplicated header.
        /// </summary>
        public float GetCsvValue(string requestedKey)
        {
            // Get the project root directory, going up from the executable location
            projectRootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\"));
            baseFolderPath = Path.Combine(projectRootPath, "Data");
            filePath = Path.Combine(baseFolderPath, "rudder.csv");

            try
            {

                if (!Directory.Exists(baseFolderPath))
                    Directory.CreateDirectory(baseFolderPath);

                if (!File.Exists(filePath))
                {
                    csvContent = "RSliderMappedA,RSliderMappedB,LSliderMappedA,LSliderMappedB,YAWSliderMappedA,YAWSliderMappedB\n0,4095,0,4095,0,4095";
                    File.WriteAllText(filePath, csvContent);
                    return 0;
                }

                csvLines = File.ReadAllLines(filePath);

                if (csvLines.Length > 1)
                {
                    headers = csvLines[0].Split(',');
                    values = csvLines[1].Split(',');

                    if (headers.Length != values.Length) return 0;

                    var data = headers.Select((h, i) => new { h, v = float.Parse(values[i]) }).ToDictionary(entry => entry.h, entry => entry.v);

                    return data.ContainsKey(requestedKey) ? data[requestedKey] : 0;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CSV read error: " + ex.Message);
            }

            return 0;
        }

       


        /// <summary>
        /// Linear and unclamped; the brake handlers return before calling it when min equals max.
        /// </summary>
        private static double MapRange(double input, double inputMin, double inputMax, double outputMin, double outputMax) =>
                    outputMin + ((input - inputMin) * (outputMax - outputMin) / (inputMax - inputMin));

        /// <summary>
        /// Keeps the previous slot value when the key is missing or its text is blank.
        /// </summary>
        private void mb(int index, JObject data, string key)
        {
            Button_State[index] = string.IsNullOrWhiteSpace(data[key]?.ToString())
                ? Button_State[index]
                : data[key]!.ToString();
        }


    }

}
