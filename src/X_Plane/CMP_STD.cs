/*
 * Links a serial compass device, the simulator and the UI. Simulator compass events, UI rotate
 * buttons and heading reports from the hardware each overwrite the same shared heading. That
 * heading goes to the device as a MOVE position on a 0–512 scale and, outside calibration, is
 * forwarded through CommandBridge in degrees. Connecting opens the port and subscribes the
 * handlers; disconnecting removes them and closes the port. While calibration is active, button
 * presses from either the UI or the hardware become calibration messages instead of rotations, and
 * heading forwarding is held back.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenneRia.DeviceHandler;

namespace RenneRia.X_Plane
{
    class CMP_STD : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Heading in degrees, as last set by the simulator, a UI rotation or a hardware report.
        /// </summary>
        float Compass_Value;
        /// <summary>
        /// The same heading mapped onto the device's 0–512 motor scale; SetTrueNorth sends it again
        /// at the end to restore the pointer.
        /// </summary>
        float Compass_Value2;
        float Avionics;
        /// <summary>
        /// Avionics level rescaled from 0–1 to 0–100 for the AVIONICS message.
        /// </summary>
        float dimvalue2;
        float CrashValue;
        float Game;
        int intValue;

        // Calibration mode flag
        private bool _calibrationActive = false;

        // Angle step used for each rotation (1° or 10°)
        private int _currentAngleStep = 1;

        // Current heading
        private float _currentHeading = 0;
        float Temp_Heading;

        /// <summary>
        /// The base class receives the device's COM port. The connect and disconnect handlers are
        /// attached before the port check, so later changes are tracked too, and a port that is
        /// already set starts the connected path at once.
        /// </summary>
        public CMP_STD(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            if (!String.IsNullOrEmpty(device.COMPort))
            {
                OnDeviceConnected(device.COMPort);
            }
            else
            {
                // With no port the disconnect path runs: it removes handlers that were not
                // attached, which does nothing for events, and reports the device as disconnected.
                OnDeviceDisconnected();
            }
        }

        private void OnDeviceConnected(string comPort)
        {
            // The port is reopened before anything is written, because AvionicsBatchUpdate sends
            // straight away; value 1 becomes AVIONICS 100.
            ReinitializePort(comPort);
            AvionicsBatchUpdate(1);

            // Subscribe to simulator events
            WASim.Instance.OnCompassChanged += CompassBatchUpdate;

            // Subscribe to UI button events
            CommandBridge.CMPMoveButtons += ReceiveCommand;
            // Both calibration channels feed the same handler, so either one can switch
            // calibration mode on or off.
            CommandBridge.CMPAngleStep += OnAngleStepChanged;
            CommandBridge.G1000Calibration2 += OnCalibrationModeChanged;
            CommandBridge.G1000MFDCalibration += OnCalibrationModeChanged;
            // Reports the device as connected under the name CMP-STD, then signals readiness.
            CommandBridge.DeviceConnectionStatusSend("CMP-STD", true);
            CommandBridge.DeviceReadySend();

            System.Diagnostics.Debug.WriteLine("[CMP_STD] Device connected and ready");


        }

        /// <summary>
        /// Reverses OnDeviceConnected: handlers are removed before ClosePort, so simulator and UI
        /// events stop causing writes to the port.
        /// </summary>
        private void OnDeviceDisconnected()
        {
            // Unsubscribe from simulator events
            WASim.Instance.OnCompassChanged -= CompassBatchUpdate;

            // Unsubscribe from UI button events
            CommandBridge.CMPMoveButtons -= ReceiveCommand;
            CommandBridge.CMPAngleStep -= OnAngleStepChanged;
            CommandBridge.G1000Calibration2 -= OnCalibrationModeChanged;
            CommandBridge.G1000MFDCalibration -= OnCalibrationModeChanged;
            CommandBridge.DeviceConnectionStatusSend("CMP-STD", false);
            ClosePort();

            System.Diagnostics.Debug.WriteLine("[CMP_STD] Device disconnected");
        }

        /// <summary>
        /// Only the exact strings CalibrationHasStarted and CalibrationHasEnded change state; any
        /// other command is ignored. Each change is sent to the device as CalibrationMode and
        /// announced through CommandBridge.
        /// </summary>
        private void OnCalibrationModeChanged(string command)
        {
            if (command == "CalibrationHasStarted")
            {
                _calibrationActive = true;
                System.Diagnostics.Debug.WriteLine("[CMP_STD] Calibration mode ACTIVE");
                SendToPort(new { CalibrationMode = true });
                CommandBridge.CompassCalibrationModeSend(true);
            }
            else if (command == "CalibrationHasEnded")
            {
                _calibrationActive = false;
                System.Diagnostics.Debug.WriteLine("[CMP_STD] Calibration mode ENDED");
                SendToPort(new { CalibrationMode = false });
                CommandBridge.CompassCalibrationModeSend(false);
            }
        }

        private void OnAngleStepChanged(int step)
        {
            // The step is stored without checks and used by every later RotateCompass call; the
            // device is also told through AngleStep.
            _currentAngleStep = step;
            System.Diagnostics.Debug.WriteLine($"[CMP_STD] Angle step changed to: {step}°");
            SendToPort(new { AngleStep = step });
        }

        /// <summary>
        /// Sends the avionics dimming value to the device
        /// </summary>
        /// <param name="value">Avionics value</param>
        private void AvionicsBatchUpdate(int value)
        {
            Avionics = value;
            // Linear map from 0–1 onto 0–100, so 1 gives 100 and 0 gives 0.
            dimvalue2 = mapValue(Avionics, 0f, 1.0f, 0.0f, 100f);
            SendToPort(new { AVIONICS = dimvalue2 });
        }

        /// <summary>
        /// Updates compass value from simulator
        /// </summary>
        /// <param name="value">Simulated value</param>
        private async void CompassBatchUpdate(int value)
        {
            Compass_Value = value;
            // The degree range tops out at 359, so 359 maps to 512 and 180 maps to about 256.7.
            Compass_Value2 = mapValue(Compass_Value, 0, 359, 0, 512);

            // Sync current heading
            _currentHeading = Compass_Value;

            // Setting _currentHeading above makes the next UI rotation start from the simulator's
            // heading. The device gets MOVE even during calibration; only the CommandBridge
            // forwarding below is held back.
            SendToPort(new { MOVE = Compass_Value2 });
            if (!_calibrationActive)
            {
                CommandBridge.CompassValueSend((int)Compass_Value);
                CommandBridge.CompassHeadingSend(Compass_Value);
            }
            System.Diagnostics.Debug.WriteLine($"[CMP_STD] Compass value from sim: {Compass_Value}° -> {Compass_Value2}");
        }

        /// <summary>
        /// Rotate compass by one step (without calibration text)
        /// </summary>
        private void RotateCompass(int direction)
        {
            // Clockwise (right) = positive rotation
            // Counter-clockwise (left) = negative rotation
            float newHeading;

            // Direction 0 means right; any other value is treated as left.
            if (direction == 0) // RIGHT
            {
                newHeading = _currentHeading + _currentAngleStep;
                // One wrap correction keeps the result in 0–359 as long as heading and step are
                // each below 360: 355 + 10 = 365 becomes 5.
                if (newHeading >= 360) newHeading -= 360;
                System.Diagnostics.Debug.WriteLine($"[CMP_STD] Rotating RIGHT: {_currentHeading}° + {_currentAngleStep}° = {newHeading}°");
            }
            else // LEFT
            {
                newHeading = _currentHeading - _currentAngleStep;
                // Matching wrap for left turns: 3 − 10 = −7 becomes 353.
                if (newHeading < 0) newHeading += 360;
                System.Diagnostics.Debug.WriteLine($"[CMP_STD] Rotating LEFT: {_currentHeading}° - {_currentAngleStep}° = {newHeading}°");
            }

            _currentHeading = newHeading;
            Compass_Value = _currentHeading;
            Compass_Value2 = mapValue(Compass_Value, 0, 359, 0, 512);

            // Send to hardware
            SendToPort(new { MOVE = Compass_Value2 });
            // The direction goes out as a second, separate message after the MOVE position.
            SendToPort(new { DIRECTION = direction == 0 ? "Right" : "Left" });
            if (!_calibrationActive)
            {
                // Send heading update to simulator and MFD
                CommandBridge.CompassValueSend((int)Compass_Value);
                CommandBridge.CompassHeadingSend(Compass_Value);
                // The log entry, like the heading forwarding, is skipped during calibration.
                CommandBridge.LogEntrySend("COMPASS_MOVE", direction == 0 ? "RIGHT" : "LEFT");
            }
            System.Diagnostics.Debug.WriteLine($"[CMP_STD] Compass updated to: {Compass_Value}° -> {Compass_Value2}");
        }

        /// <summary>
        /// Handles one line from the hardware, and blank lines are dropped before parsing. The
        /// sections below are independent ifs, so one JSON object that carries several of the keys
        /// is handled by each matching section in turn.
        /// </summary>
        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                System.Diagnostics.Debug.WriteLine("[CMP_STD] Received from hardware: " + message);

                // Parse JSON
                JObject receivedData = JObject.Parse(message);

                // ========== CALIBRATION BUTTON PRESSES ==========
                if (_calibrationActive && receivedData.ContainsKey("ButtonPressed"))
                {
                    // Button presses count only while calibration is active and are ignored
                    // otherwise. The MFD channels get a CMP_ prefix, while the compass channel
                    // gets the raw button text.
                    string button = receivedData["ButtonPressed"].ToString();
                    System.Diagnostics.Debug.WriteLine("[CMP_STD] Calibration button press from hardware: " + button);

                    // Send button press to the MFD
                    CommandBridge.G1000CalibrationValueSend2("CMP_" + button);
                    CommandBridge.SendG1000MFDCalibrationValue("CMP_" + button);

                    // Also send it as a compass calibration button
                    CommandBridge.CompassCalibrationButtonSend(button);
                }

                // ========== HEADING UPDATE FROM HARDWARE ==========
                if (receivedData.ContainsKey("heading") || receivedData.ContainsKey("angle"))
                {
                    // When both keys are present, heading is used and angle is ignored.
                    float headingValue = receivedData.ContainsKey("heading")
                        ? receivedData["heading"].Value<float>()
                        : receivedData["angle"].Value<float>();

                    // An angle is the motor position, on the same 0-512 scale as MOVE
                    if (!receivedData.ContainsKey("heading"))
                    {
                        // Convert from 0-512 scale to 0-360
                        headingValue = mapValue(headingValue, 0, 512, 0, 359);
                    }

                    // An angle of 256 becomes 256 × 359 / 512 = 179.5°. A heading value is stored
                    // as given, with no range check.
                    _currentHeading = headingValue;
                    Compass_Value = _currentHeading;
                    // The motor position is recomputed but not sent back to the device here; this
                    // keeps Compass_Value2 current for SetTrueNorth's final MOVE.
                    Compass_Value2 = mapValue(Compass_Value, 0, 359, 0, 512);

                    // Update MFD and simulator
                    if (!_calibrationActive)
                    {
                        // Send heading update to simulator and MFD
                        CommandBridge.CompassValueSend((int)Compass_Value);
                        CommandBridge.CompassHeadingSend(Compass_Value);
                    }
                    System.Diagnostics.Debug.WriteLine($"[CMP_STD] Hardware sent heading: {_currentHeading}°");
                }

                // ========== STATUS MESSAGES ==========
                if (receivedData.ContainsKey("STATUS"))
                {
                    string status = receivedData["STATUS"].ToString();
                    System.Diagnostics.Debug.WriteLine("[CMP_STD] Device status: " + status);

                    // Only READY triggers an action, which reports the device as connected again;
                    // other statuses are only logged.
                    if (status == "READY")
                    {
                        CommandBridge.DeviceConnectionStatusSend("CMP-STD", true);
                    }
                }
            }
            catch (JsonReaderException jEx)
            {
                // Malformed JSON is logged and the line is dropped, so later messages are still
                // processed.
                System.Diagnostics.Debug.WriteLine("[CMP_STD] JSON Parse Error: " + jEx.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a heading or angle that cannot be read as a float, is
                // logged and swallowed the same way.
                System.Diagnostics.Debug.WriteLine("[CMP_STD] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Receives commands from MFD UI - CALIBRATION OR ROTATION
        /// </summary>
        public async void ReceiveCommand(int command)
        {
            // Commands: 0 is right, 1 is left, and any other value requests true north.
            System.Diagnostics.Debug.WriteLine($"[CMP_STD] Received command from UI: {command}");

            // Calibration mode - send "LEFT" or "RIGHT" text to MFD
            if (_calibrationActive)
            {
                string direction = (command == 1) ? "LEFT" : (command == 0) ? "RIGHT" : "CALIBRATE";
                System.Diagnostics.Debug.WriteLine("[CMP_STD] Calibration mode - button: " + direction);

                // Send button press to the MFD
                CommandBridge.G1000CalibrationValueSend2("CMP_" + direction);
                CommandBridge.SendG1000MFDCalibrationValue("CMP_" + direction);

                // Also send it as a compass calibration button
                CommandBridge.CompassCalibrationButtonSend(direction);
                // Returning here means no rotation or true-north run happens while calibrating;
                // the press only becomes a calibration message.
                return;
            }

            // Normal mode - rotate compass
            if (command == 1) // LEFT
            {
                RotateCompass(1);
            }
            else if (command == 0) // RIGHT
            {
                RotateCompass(0);
            }
            else // True North calibration (command = 2)
            {
                // Any command other than 0 or 1 starts true-north calibration with a delay factor
                // of 10.
                await SetTrueNorth(10);
            }
        }

        /// <summary>
        /// True north calibration - moves the compass to zero and runs the device's calibration sequence
        /// </summary>
        /// <param name="delayInSeconds">Delay duration in seconds</param>
        public async Task SetTrueNorth(int delayInSeconds)
        {
            // The sequence runs on a thread-pool thread, so the blocking message boxes and the
            // delays do not hold up the caller's thread.
            await Task.Run(async () =>
            {
                // Each message box blocks this thread until it is dismissed, so the device
                // commands after it wait for the user.
                MessageBox.Show("Calibrating Compass", "Compass Calibration", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                SendToPort(new { MOVE = 0 });
                // The delays scale with delayInSeconds: with 10 the waits are 5 s, 10 s and 5 s,
                // which is 20 s in total plus however long the boxes stay open.
                await Task.Delay(delayInSeconds * 500);
                SendToPort(new { NAV = "Start" });
                await Task.Delay(delayInSeconds * 1000);
                SendToPort(new { MOVE = 0 });
                await Task.Delay(delayInSeconds * 500);
                MessageBox.Show("Calibrating Done", "Done Calibration", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                // Moves the pointer back to the last known heading once the user closes the done
                // box.
                SendToPort(new { MOVE = Compass_Value2 });
            });
        }

        /// <summary>
        /// The value is only written to the debug output, on a thread-pool thread.
        /// </summary>
        public async Task Display(float value)
        {
            await Task.Run(async () =>
            {
                System.Diagnostics.Debug.WriteLine("Value: " + value.ToString());
            });
        }

        /// <summary>
        /// Runs the same device sequence as SetTrueNorth, but with no message boxes, no final
        /// restore, and full-second waits: a factor of 10 gives 30 s in total.
        /// </summary>
        public async Task SetTrueNorth2(int delayInSeconds)
        {
            await Task.Run(async () =>
            {
                System.Diagnostics.Debug.WriteLine("Start");
                SendToPort(new { MOVE = 0 });
                await Task.Delay(delayInSeconds * 1000); // Using incoming delayInSeconds param
                SendToPort(new { NAV = "Start" });
                await Task.Delay(delayInSeconds * 1000); // Using incoming delayInSeconds param
                SendToPort(new { MOVE = 0 });
                await Task.Delay(delayInSeconds * 1000); // Using incoming delayInSeconds param
                System.Diagnostics.Debug.WriteLine("Done");
            });
        }

        /// <summary>
        /// Linear rescale from one range to another, with no clamping, so values outside the source
        /// range land outside the target range. If fromLow equals fromHigh the float division by
        /// zero gives infinity or NaN instead of throwing.
        /// </summary>
        private float mapValue(float value, float fromLow, float fromHigh, float toLow, float toHigh)
        {
            return (value - fromLow) * (toHigh - toLow) / (fromHigh - fromLow) + toLow;
        }
    }
}
