/*
 * Reads knob and button messages from an instrument panel on a serial port and turns them into
 * WASim key events and CommandBridge notifications. ProcessMessage parses ButtonName and
 * ButtonState and passes them to Handle. Handle keeps a knob value and three rotation angles
 * across calls. These fields start at 0, and connect and disconnect do not reset them.
 */
namespace RenneRia
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RenneRia.DeviceHandler;
    using System.Diagnostics;
    using System.Numerics;

    public class MIP_172D : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;

        // Rotation state tracking (0-270 degrees, in 90-degree steps)
        private int _altimeterRotation = 0;
        /// <summary>
        /// Each rotation field holds 0, 90, 180 or 270, because every update adds or subtracts
        /// RotationStep and then takes the result modulo 360.
        /// </summary>
        private int _attitudeRotation = 0;
        private int _airSpeedRotation = 0;
        private const int RotationStep = 90; // Degrees per button press

        private string[] Button_Name = new string[2];
        private string[] Button_State = new string[2];

        private float IngameTime = 0;
        /// <summary>
        /// Moves in steps of 0.01 and is clamped to -1..1 in Handle.
        /// </summary>
        private float Knob = 0;

        public MIP_172D(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            // Subscribe to device events
            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            // If already connected, open connection immediately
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
        /// On connect, Acquire is sent before the status and ready notifications go out. No sim
        /// event subscriptions are made here.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            // Reinitialize serial port when device connects
            ReinitializePort(comPort);
            SendCommandToPort("Acquire");
            CommandBridge.DeviceConnectionStatusSend("MIP-STD", true);
            CommandBridge.DeviceReadySend();
        }

        private void OnDeviceDisconnected()
        {
            CommandBridge.DeviceConnectionStatusSend("MIP-STD", false);
            // Close the serial port when the device disconnects
            ClosePort();
        }

        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return; // nothing to do

            try
            {
                // JSON parse errors are logged with Debug.WriteLine and the message is dropped.
                // Missing keys give null, which matches no branch in Handle.
                var data = JObject.Parse(message);
                Button_Name[1] = data["ButtonName"]?.ToString();
                Button_State[1] = data["ButtonState"]?.ToString();
                Handle(Button_Name[1], Button_State[1]);
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                Debug.WriteLine($"Failed to parse JSON: {ex.Message}");
            }
        }
        /// <summary>
        /// Each if compares direction1 with a different name, so one message runs at most one
        /// block. Knob and rotation values are sent to the bridge after they change.
        /// </summary>
        public void Handle(string direction1, string direction2)
        {
            if (direction1 == "ASEN")
            {
                if (direction2 == "Right")
                {
                    // Right raises Knob while sending the decrease event, and Left does the
                    // opposite. The value sent is Knob times 100, truncated to an int.
                    Knob += 0.01f;
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:TRUE_AIRSPEED_CAL_DEC)");
                    CommandBridge.MIPKnobValueSend("AIRSPEED", (int)(Knob * 100f));
                }
                if (direction2 == "Left")
                {
                    Knob -= 0.01f;
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:TRUE_AIRSPEED_CAL_INC)");
                    CommandBridge.MIPKnobValueSend("AIRSPEED", (int)(Knob * 100f));
                }

                // The clamp runs after the send, so it bounds the value carried into the next
                // press.
                if (Knob > 1f) { Knob = 1f; }
                if (Knob < -1f) { Knob = -1f; }
            }
            if (direction1 == "ATTEN")
            {
                if (direction2 == "Right")
                {   // Down
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:ATTITUDE_BARS_POSITION_DOWN)");
                    _attitudeRotation = (_attitudeRotation + RotationStep) % 360;
                    CommandBridge.MIPAttitudeAdjustSend("DOWN", (_attitudeRotation));
                    CommandBridge.MIPInstrumentRotationSend("ATTITUDE", _attitudeRotation);
                }
                if (direction2 == "Left")
                {   // Up
                    WASim.Instance.WASimClient.executeCalculatorCode("(>K:ATTITUDE_BARS_POSITION_UP)");
                    // Adding 360 before the modulo keeps the result non-negative: from 0, a Left
                    // press gives (0 - 90 + 360) % 360 = 270.
                    _attitudeRotation = (_attitudeRotation - RotationStep + 360) % 360;
                    CommandBridge.MIPAttitudeAdjustSend("UP", (_attitudeRotation));
                    CommandBridge.MIPInstrumentRotationSend("ATTITUDE", _attitudeRotation);
                }
            }
            if (direction1 == "ALTEN")
            {
                if (direction2 == "Right")
                {   // Dec
                    WASim.Instance.WASimClient.executeCalculatorCode("2 (>K:KOHLSMAN_DEC)");
                    _altimeterRotation = (_altimeterRotation + RotationStep) % 360;
                    CommandBridge.MIPAltimeterAdjustSend("DEC", (_altimeterRotation));
                    CommandBridge.MIPInstrumentRotationSend("ALTIMETER", _altimeterRotation);
                }
                if (direction2 == "Left")
                {   // Inc
                    WASim.Instance.WASimClient.executeCalculatorCode("2 (>K:KOHLSMAN_INC)");
                    _altimeterRotation = (_altimeterRotation - RotationStep + 360) % 360;
                    CommandBridge.MIPAltimeterAdjustSend("INC", (_altimeterRotation));
                    CommandBridge.MIPInstrumentRotationSend("ALTIMETER", _altimeterRotation);
                }
            }
            // ALTR ignores direction2, so every message with this name advances the airspeed
            // rotation by 90 degrees, whatever its state, and sends no sim event.
            if (direction1 == "ALTR")
            {
                _airSpeedRotation = (_airSpeedRotation + RotationStep) % 360;
                CommandBridge.MIPInstrumentRotationSend("AIRSPEED", _airSpeedRotation);
            }
        }
    }
}
