using System;
using System.IO.Ports;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RenneRia.Properties;
using System.Timers;
using System.Diagnostics;

namespace RenneRia.DeviceHandler.Class
{
    public class TRW_IND : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private Timer _resetTimer;
        private string activeFlightSim;
        private int trimPositionValue;
        private int SensitivitySliderValue;
        private double TrimCenterValue;

        // Store the current state variables
        private string _currentDirection = null;
        private string _currentSensitivity = null;
        private float[] XValue = new float[2]; // 2 Array [New Value][Last Value]
        private double trimWheelValue = 0;
        private float sensitivityValue = 0.005f; // Default sensitivity value
        private float apModeCheck = 0;
        private float trwValue = 0;

        private int currentSensitivityLevel = 20; // Start at sensitivity level 20

        public TRW_IND(Device device, MainWindow mainWindow)
            : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            sensitivityValue = (float)MapSensitivityToElevator(currentSensitivityLevel);

            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            CommandBridge.FlightSim += ReceiveCommand;

            // Check if the device is already connected
            if (!string.IsNullOrEmpty(device.COMPort))
            {
                OnDeviceConnected(device.COMPort);
            }
            else
            {
                OnDeviceDisconnected();
            }

            // The timer is created after the connect handling above has already run.
            // ProcessMessage must not arrive before this line, or _resetTimer will still be null.
            _resetTimer = new Timer(500); // 500 ms for the reset
            _resetTimer.Elapsed += ResetState;
            _resetTimer.AutoReset = false; // Ensure it triggers only once after being stopped
        }

        public void ReceiveCommand(string sim)
        {
            activeFlightSim = sim;
        }

        private void OnDeviceConnected(string comPort)
        {
            ReinitializePort(comPort);
            SendCommandToPort("Acquire");
            // Removed before it is added, so repeated reconnects keep one subscription and each
            // servo command is sent once.
            CommandBridge.MoveTrimServo -= moveTrimIndicator2;
            CommandBridge.MoveTrimServo += moveTrimIndicator2;
            // The indicator servo follows the simulator's elevator trim.
            WASim.Instance.OnTrimIndicatorChanged += moveTrimIndicator;
            CommandBridge.DeviceConnectionStatusSend("TRW-STD", true);
        }

        private void OnDeviceDisconnected()
        {
            WASim.Instance.OnTrimIndicatorChanged -= moveTrimIndicator;
            CommandBridge.DeviceConnectionStatusSend("TRW-STD", false);
            ClosePort();
        }

        private void moveTrimIndicator(int value)
        {
            // Maps the full simulator trim range (±16383) onto the same 600..1110 servo span that
            // the reset easing uses.
            int portValue = (int)MapRange(value, -16383, 16383, 600, 1110);
            trimWheelValue = Math.Round(MapRange(value, -16383, 16383, -1, 1), 2);
            SendToPort(new { TargetValue = portValue });
        }

        private void moveTrimIndicator2(int value)
        {
            Debug.WriteLine("Servo motor" + value.ToString());
            // Forwards a servo target that is already in port units, with no mapping or clamping.
            SendToPort(new { TargetValue = value });
        }

        protected override void ProcessMessage(string message)
        {
            try
            {
                JObject json = JObject.Parse(message);

                // Handle Direction
                if (json.ContainsKey("Direction"))
                {
                    _currentDirection = json["Direction"].ToString();
                    HandleDirection(_currentDirection);
                }
                // Handle Sensitivity
                else if (json.ContainsKey("Sensitivity"))
                {
                    _currentSensitivity = json["Sensitivity"].ToString();
                    HandleSensitivity(_currentSensitivity);
                }
                else if (json.ContainsKey("Action") && json["Action"].ToString() == "Reset")
                {
                    // Not awaited: the easing loop runs in the background while new messages keep
                    // changing trimWheelValue. A message that arrives mid-reset competes with the
                    // loop for that value.
                    HandleReset();
                }

                // Restart the reset timer to delay the reset
                _resetTimer.Stop();  // Stop the timer if it's already running
                _resetTimer.Start(); // Restart it, delaying the reset action
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
            }
        }

        private async void HandleDirection(string direction)
        {
            // Send updates to the UI components before making changes
            CommandBridge.UpDownIndicatorSend(direction);

            // Check swapping setting and properly determine effective direction
            bool isSwapped = Settings.Default.TRWSwapTrim == 1;
            string effectiveDirection = direction;

             // Any value other than "Up", including "Down" or an unknown string, becomes "Up" when
             // swapping is on. Unknown directions therefore still move the trim while swapped.
             if (isSwapped) effectiveDirection = direction == "Up" ? "Down" : "Up";

            // Send the effective direction to the UI components
            CommandBridge.UpDownIndicatorSend(effectiveDirection);  

            // Update trimWheelValue based on the effective direction
            if (effectiveDirection == "Up")
            {
                trimWheelValue += sensitivityValue;  // Increment trim
            }
            else if (effectiveDirection == "Down")
            {
                trimWheelValue -= sensitivityValue;  // Decrement trim
            }

            // Convert trim wheel value to simulator-compatible range
            trimPositionValue = (int)MapRange(trimWheelValue, -1, 1, -16383, 16383);

            // Send the command to the simulator
            if (trimWheelValue == TrimCenterValue)
            {
                WASim.Instance.WASimClient.executeCalculatorCode($"{trimPositionValue} (>K:ELEVATOR_TRIM_SET)");
            }
            else
            {
                WASim.Instance.WASimClient.executeCalculatorCode($"{trimPositionValue} (>K:ELEVATOR_TRIM_SET)");
            }

            // Ensure trimWheelValue remains within the -1 to 1 range
            trimWheelValue = Math.Max(-1, Math.Min(1, trimWheelValue));

            // Forward the direction to other handlers
            CommandBridge.TrimDirectionSend(direction);
        }


        private void HandleSensitivity(string sensitivity)
        {
            // Ensure sensitivity level is incremented or decremented incrementally within valid bounds (5 to 50)
            if (sensitivity == "Low")
            {
                currentSensitivityLevel = Math.Max(5, currentSensitivityLevel - 1); // Decrement, but ensure it does not go below 5
            }
            else if (sensitivity == "High")
            {
                currentSensitivityLevel = Math.Min(50, currentSensitivityLevel + 1); // Increment, but ensure it does not exceed 50
            }

            // Update SensitivitySliderValue (0 to 100) based on the current sensitivity level
            SensitivitySliderValue = (int)MapRange(currentSensitivityLevel, 0, 50, 0, 100);

            // Update the UI sensitivity value in the Indicator window
            CommandBridge.TRWSensitivityValueSend(SensitivitySliderValue);

            // Calculate the current sensitivity value (actual sensitivity applied to trim)
            sensitivityValue = (float)MapSensitivityToElevator((int)MapRange(Settings.Default.TRWSensitivityValue, 0, 100, 50, 0));
        }

        private int MapTrimWheelToPortValue(double trimValue)
        {
            // Normalize the trim value from range [-1, 1] to [0, 1]
            double normalizedValue = (trimValue - -1) / (1 - -1); // Maps to [0, 1]
            // Converts the -1..1 trim value to servo units from 600 to 1110, with centre 0 at 855.
            double scaledValue = (normalizedValue * (1110 - 600)) + 600; // Maps to [600, 1110]
            return (int)(scaledValue + 0.5); // Round to nearest integer
        }

        private double MapSensitivityToElevator(int sensitivity)
        {
            double minElevator = 0.01; // At level 5
            double maxElevator = 0.0025; // At level 50

            // Linear over levels 5..50: level 5 gives a step of 0.01, level 50 gives 0.0025, and
            // the starting level of 20 gives 0.0075. Higher levels mean finer trim steps.
            return minElevator + (sensitivity - 5) / (50.0 - 5) * (maxElevator - minElevator); // Linear mapping
        }

        private static double MapRange(double input, double inputMin, double inputMax, double outputMin, double outputMax)
        {
            return outputMin + (input - inputMin) * (outputMax - outputMin) / (inputMax - inputMin);
        }

        private async Task HandleReset()
        {
            // The centre setting runs from -100 to 100 and maps onto -0.5 to +0.5, so the eased
            // centre never lies in the outer half of the trim range. Example: a setting of 40
            // gives 0.2.
            TrimCenterValue = Math.Round(MapRange(Settings.Default.TRWCenterValue, -100, 100, -.5, +.5), 2);

            // No shown code sets apModeCheck, so with its initial value of 0 this early return is
            // never taken.
            if(apModeCheck == 1)
                return;

            // Reset trim to TrimCenterValue smoothly
            await Task.Run(async () =>
            {
                // Runs until the trim is within 0.002 of TrimCenterValue. Every step moves toward
                // the centre and is capped at the remaining distance, so the loop cannot overshoot
                // and always ends.
                while (true)
                {
                    // Calculate difference between current and target values
                    double difference = TrimCenterValue - trimWheelValue;

                    // If close enough, set directly to TrimCenterValue and exit loop
                    if (Math.Abs(difference) <= 0.002)
                    {
                        trimWheelValue = TrimCenterValue;
                        trimPositionValue = (int)MapRange(trimWheelValue, -1, 1, -16383, 16383);
                        WASim.Instance.WASimClient.executeCalculatorCode($"{trimPositionValue} (>K:ELEVATOR_TRIM_SET)");

                        // Convert trim wheel value (double) to int 
                        int finalPort = MapTrimWheelToPortValue(trimWheelValue);
                        SendToPort(new { TargetValue = finalPort });
                        break;
                    }

                    // Calculate dynamic step size based on difference (non-linear approach)
                    double t = Math.Min(Math.Abs(difference) / 0.05, 1);  // Blend factor for slower speed
                    // Step size runs from 0.001 up to 0.020 and reaches 0.020 once the distance is
                    // 0.05 or more. Example: a distance of 0.025 gives t = 0.5, so the step is
                    // 0.001 + 0.0095 = 0.0105.
                    double step = 0.001 + (t * 0.019);  // Combine very small step with larger when difference is big
                    step = Math.Min(step, Math.Abs(difference));  // Ensure it doesn't overshoot
                    trimWheelValue += step * Math.Sign(difference);  // Apply step in the correct direction

                    // Ensure trimWheelValue stays within -1 to 1 range
                    trimWheelValue = Math.Max(-1, Math.Min(1, trimWheelValue));

                    // Update simulator and motor positioning
                    trimPositionValue = (int)MapRange(trimWheelValue, -1, 1, -16383, 16383);
                    WASim.Instance.WASimClient.executeCalculatorCode($"{trimPositionValue} (>K:ELEVATOR_TRIM_SET)");

                    // Convert trim wheel value (double) to int 
                    int portValue = MapTrimWheelToPortValue(trimWheelValue);
                    SendToPort(new { TargetValue = portValue});

                    // At 20 ms per tick, a move from one end of the trim range (1.0) to centre
                    // takes about 50 full steps, roughly one second, plus a slower tail near the
                    // target.
                    await Task.Delay(20);  // Delay to allow smoother transition
                }
            });
        }



        private void ResetState(object sender, ElapsedEventArgs e)
        {
            // Reset the values after a timeout or no new command
            _currentDirection = null;
            _currentSensitivity = null;
        }

        public void Cleanup()
        {
            _device.DeviceConnected -= OnDeviceConnected;
            _device.DeviceDisconnected -= OnDeviceDisconnected;
            ClosePort();
        }

        private void OnCalibrationModeChanged(string command)
        {
            Debug.WriteLine($"[TRW_IND] Calibration mode: {command}");
        }

        private void OnCalibrationValueReceived(string command, int value)
        {
            Debug.WriteLine($"[TRW_IND] Calibration received - {command}: {value}");
            
            if (command == "sensitivity")
            {
                Settings.Default.TRWSensitivityValue = value;
                // Applies the same inverted 0..100 → 50..0 mapping as HandleSensitivity, so the
                // new step takes effect straight away.
                sensitivityValue = (float)MapSensitivityToElevator((int)MapRange(value, 0, 100, 50, 0));
            }
            else if (command == "center")
            {
                Settings.Default.TRWCenterValue = value;
            }
            else if (command == "swap")
            {
                Settings.Default.TRWSwapTrim = value;
            }
            
            // Saves the settings even when the command name matches none of the cases above.
            Settings.Default.Save();
        }
    }
}
