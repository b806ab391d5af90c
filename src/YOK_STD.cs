/*
 * Turns JSON messages from a yoke's serial port into roll and pitch axis commands and button
 * actions for the simulator. "X" drives roll and "Y" pitch. Each raw reading may be mirrored, is
 * mapped piecewise around a saved centre onto -16383..16383 and shaped by ApplyAxisCurve; pitch
 * also gets a trim offset. The result is then clamped and sent through
 * CommandBridge.MSFSCommandSend. Every other JSON property goes to Handle, which triggers
 * autopilot-off, panel-skip and trim commands. Calibration state arrives through
 * CommandBridge.YokeCalibration, and while it is on, raw readings are also sent back.
 */
using RenneRia.DeviceHandler;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Structs;

namespace RenneRia
{
    public class YOK_STD : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private string[] Button_State = new string[4];
        private string Button_Name;
        private bool isCalibrating = false;

        private double rollMinGameValue;
        private double rollMaxGameValue;
        private double pitchMinGameValue;
        private double pitchMaxGameValue;

        /// <summary>
        /// Scales the trim value to MSFS units.
        /// Tune this number if trim feels too weak/strong.
        /// </summary>
        private const double PITCH_TRIM_SCALE = 2000.0;

        public YOK_STD(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            if (!string.IsNullOrEmpty(device.COMPort))
                OnDeviceConnected(device.COMPort);
            else
                OnDeviceDisconnected();
        }

        private void OnDeviceConnected(string comPort)
        {
            ReinitializePort(comPort);
            SendCommandToPort("Acquire");
            // Removing before adding keeps one subscription when the device reconnects.
            CommandBridge.YokeCalibration -= Calibration;
            CommandBridge.YokeCalibration += Calibration;
        }

        private void OnDeviceDisconnected() => ClosePort();

        private void Calibration(string state)
        {
            if (state == "YokeCalibrationHasStarted")
                isCalibrating = true;
            else if (state == "YokeCalibrationHasEnded")
                isCalibrating = false;
        }

        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(message);

                if (json.ContainsKey("X"))
                    Handle_X_Axis(json["X"].ToString());

                if (json.ContainsKey("Y"))
                    Handle_Y_Axis(json["Y"].ToString());

                // ButtonName is paired with the ButtonState field. ButtonState itself is not
                // skipped, so it also reaches Handle under its own name, which no branch there
                // matches.
                foreach (var prop in json.Properties())
                {
                    if (prop.Name == "X" || prop.Name == "Y") continue;

                    if (prop.Name == "ButtonName")
                    {
                        Button_Name = prop.Value.ToString();
                        Button_State[3] = json["ButtonState"]?.ToString();
                        Handle(Button_Name, Button_State[3]);
                    }
                    else
                    {
                        Handle(prop.Name, prop.Value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches every exception from parsing and the axis handlers, so a non-numeric
                // axis value drops the rest of that message.
                Debug.WriteLine($"JSON error: {ex.Message}");
            }
        }

        private void Handle_X_Axis(string direction)
        {
            double rawX = Convert.ToDouble(direction);
            var settings = Properties.Settings.Default;

            // Task.Run sends the raw value without the serial handling waiting for it.
            if (isCalibrating)
                Task.Run(() => CommandBridge.YokeCalibrationValueSend("rollValue", (int)rawX));

            // All three bounds at 0 means roll was never calibrated, so no roll command is sent.
            if (settings.CenterRoll == 0 && settings.RollLeftRaw == 0 && settings.RollRightRaw == 0)
                return;

            // SwapInputRoll applies only before in-flight calibration; 4096 - raw mirrors the
            // reading, so 1000 becomes 3096.
            double oriented = settings.IsInFlightCalibrated
                ? rawX
                : (settings.SwapInputRoll == 1 ? 4096.0 - rawX : rawX);

            // At or right of centre maps to 0..16383 using RollRightRaw, and left maps to
            // 0..-16383 using RollLeftRaw. Example: centre 2048, right 4000, raw 3024 gives
            // 976/1952 × 16383 = 8191.5, truncated to 8191.
            double gameValue = oriented >= settings.CenterRoll
                ? MapRange(oriented, settings.CenterRoll, settings.RollRightRaw, 0, 16383)
                : MapRange(oriented, settings.CenterRoll, settings.RollLeftRaw, 0, -16383);

            int finalValue = ApplyAxisCurve("roll", (int)gameValue);
            SendClampedCommand("roll", finalValue);


        }

        private void Handle_Y_Axis(string direction)
        {
            double rawY = Convert.ToDouble(direction);
            var settings = Properties.Settings.Default;

            if (isCalibrating)
                Task.Run(() => CommandBridge.YokeCalibrationValueSend("pitchValue", (int)rawY));

            if (settings.CenterPitch == 0 && settings.PitchForwardRaw == 0 && settings.PitchBackRaw == 0)
                return;

            double oriented = settings.IsInFlightCalibrated
                ? rawY
                : (settings.SwapInputPitch == 1 ? 4096.0 - rawY : rawY);

            double gameValue = oriented >= settings.CenterPitch
                ? MapRange(oriented, settings.CenterPitch, settings.PitchForwardRaw, 0, 16383)
                : MapRange(oriented, settings.CenterPitch, settings.PitchBackRaw, 0, -16383);

            // The curve is applied before trim, so trim shifts the shaped value.
            int finalValue = ApplyAxisCurve("pitch", (int)gameValue);

            // Apply per-axis trim (set from the trim wheel).
            double trim = settings.PitchCenterTrim;
            if (trim != 0.0)
            {
                // Example: trim 0.5 × 2000 rounds to 1000, so 8000 becomes 9000; the sum is
                // clamped to ±16383.
                int trimOffset = (int)Math.Round(trim * PITCH_TRIM_SCALE);
                finalValue = Math.Clamp(finalValue + trimOffset, -16383, 16383);
            }

            SendClampedCommand("pitch", finalValue);
        }

        // Apply deadzone + curvature shaping (no-op if all settings are zero)
        private static int ApplyAxisCurve(string axis, int value)
        {
            var s = Properties.Settings.Default;
            double center = axis == "roll" ? s.RollCenterDeadzone : s.PitchCenterDeadzone;
            double edge = axis == "roll" ? s.RollEdgeDeadzone : s.PitchEdgeDeadzone;
            double curv = axis == "roll" ? s.RollCurvature : s.PitchCurvature;

            // When all three per-axis settings are zero, the value is returned without calling the
            // curve helper.
            if (center == 0 && edge == 0 && curv == 0) return value;

            return
                ClassSettings.YokeAxisCurveSettings.ApplyCurveToRaw(value, center, edge, curv);
        }

        private void SendClampedCommand(string cmd, int value)
        {
            int clamped = Math.Clamp(value, -16383, 16383);
            // In an unchecked context a negative int cast to uint keeps its two's-complement bit
            // pattern, so -1 becomes 4294967295.
            CommandBridge.MSFSCommandSend(cmd, (uint)clamped);
        }

        // ---------------- Buttons ----------------
        public async void Handle(string direction1, string direction2)
        {
            Debug.WriteLine($"Button {direction1}, {direction2}");

            if (direction1 == "AutoPilot")
            {
                // Runs for any state value sent with the AutoPilot button.
                WASim.Instance.WASimClient.executeCalculatorCode("(>K:AUTOPILOT_OFF)");
            }

            if (direction1 == "PushtoTalk")
            {
                // Only the "On" state sends the skip.
                if (direction2 == "On")
                    CommandBridge.SkipPanelCheckBoxSend("Skip");
            }

            // TrimUP1 sends "Down" and TrimDOWN1 sends "Up", whatever the state value.
            if(direction1 == "TrimUP1")
            {
                CommandBridge.YOKTrimControlSend("Down");
            }
            else if(direction1 == "TrimDOWN1")
            {
                CommandBridge.YOKTrimControlSend("Up");
            }
        }

        /// <summary>
        /// The same unclamped linear map as in THR_VER; when i0 equals i1 the division is by zero.
        /// </summary>
        private static double MapRange(double v, double i0, double i1, double o0, double o1) =>
            o0 + (v - i0) * (o1 - o0) / (i1 - i0);
    }
}
