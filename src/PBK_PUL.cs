/*
 * Links a parking brake switch on a serial port with the simulator, the overlay and the checklist.
 * Switch positions arrive either as live button messages or as replies to GET_PARKING_BRAKE, and
 * ProcessMessage passes both to HandleDirection. HandleDirection broadcasts the state and writes
 * it to the sim, through MSFSCommandSend for 2020 or WASim calculator code for 2024. The flightSim
 * field, set from CommandBridge.FlightSim, chooses that path and starts as 2024. Bridge requests
 * come in through ParkingBrakeState and AcquireState, and WASim game time triggers a re-acquire
 * once per session.
 */
namespace RenneRia
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RenneRia.DeviceHandler;
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Timers;

    public class PBK_PUL : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private string Button_State;
        private float DatarefValue;
        private float gameTime;

        private string flightSim = "2024";

        /// <summary>
        /// Set on connect or by a READY status reply, and cleared on disconnect. ProcessMessage
        /// reports READY only while this is false.
        /// </summary>
        private bool _isDeviceConnected = false;
        /// <summary>
        /// Cleared on disconnect and by GET_STATE. ParkingBrakeState replays it when it is not
        /// empty.
        /// </summary>
        private string _lastSentState = string.Empty;
        private string _lastConnectionStatus = string.Empty;
        /// <summary>
        /// Set after the game-time acquire and cleared whenever game time drops below 10, so the
        /// acquire repeats once per session.
        /// </summary>
        private bool hasAcquired = false;

        public PBK_PUL(Device device, MainWindow mainWindow) : base(device.COMPort)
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
        /// Subscriptions are removed and re-added on every connect, so each reconnect leaves a
        /// single set of handlers.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            Debug.WriteLine($"[PBK_PUL] Device connected on {comPort}");
            _isDeviceConnected = true;
            // Connection status and ready go out before the port is reinitialized and before the
            // delayed commands are sent.
            CommandBridge.DeviceConnectionStatusSend("PBK-STD", true);
            CommandBridge.DeviceReadySend();

            // Reinitialize serial port when device connects
            ReinitializePort(comPort);
            CommandBridge.FlightSim -= flightSimCheck;
            CommandBridge.FlightSim += flightSimCheck;
            CommandBridge.AcquireControllerState -= AcquireState;
            CommandBridge.AcquireControllerState += AcquireState;
            if (WASim.Instance != null) { WASim.Instance.OnGameTimeChanged -= AcquireOnRestart; WASim.Instance.OnGameTimeChanged += AcquireOnRestart; }

            CommandBridge.ParkingBrakeOff -= ParkingBrakeState;
            CommandBridge.ParkingBrakeOff += ParkingBrakeState;

            // Give device time to initialize after USB connection
            System.Timers.Timer acquireTimer = new System.Timers.Timer(500);
            acquireTimer.AutoReset = false;
            acquireTimer.Elapsed += (s, e) =>
            {
                SendCommandToPort("Acquire");
                SendCommandToPort("GET_PARKING_BRAKE");
                SendCommandToPort("STATUS");
                Debug.WriteLine($"[PBK_PUL] Delayed commands sent: Acquire, GET_PARKING_BRAKE, STATUS");
            };
            acquireTimer.Start();
        }
        private void OnDeviceDisconnected()
        {
            Debug.WriteLine($"[PBK_PUL] Device disconnected");
            _isDeviceConnected = false;
            _lastSentState = string.Empty; // Reset cache on disconnect
            CommandBridge.DeviceConnectionStatusSend("PBK-STD", false);
            // Close the serial port when the device disconnects
            ClosePort();
        }

        /// <summary>
        /// Only ON, OFF and GET_STATE are acted on, and other strings do nothing. ON and OFF go
        /// through HandleDirection, so a bridge request also updates the checklist and writes the
        /// sim, but nothing is sent to the device.
        /// </summary>
        private void ParkingBrakeState(string status)
        {
            Debug.WriteLine($"[PBK_PUL] ParkingBrakeState called with status: {status}");
            if (status == "ON")
            {
                HandleDirection("On");
            }
            else if (status == "OFF")
            {
                HandleDirection("Off");
            }
            else if (status == "GET_STATE")
            {
                // Capture cached state BEFORE resetting
                string lastState = _lastSentState;
                _lastSentState = string.Empty; // Force re-broadcast
                
                // With a cached state, the overlay gets it again at once. Otherwise the device is
                // queried, and its Parking Brake reply reaches HandleDirection through
                // ProcessMessage.
                if (!string.IsNullOrEmpty(lastState))
                {
                    Debug.WriteLine($"[PBK_PUL] GET_STATE: re-broadcasting cached state: {lastState}");
                    HandleDirection(lastState);
                }
                else
                {
                    Debug.WriteLine($"[PBK_PUL] GET_STATE: no cached state, querying hardware");
                    SendCommandToPort("GET_PARKING_BRAKE");
                }
            }
        }

        /// <summary>
        /// Example: readings 5, 12, 13, 3 and 11 send Acquire at 12 and again at 11. The readings 5
        /// and 3 clear the flag, and at 13 it is already set.
        /// </summary>
        private void AcquireOnRestart(int data)
        {
            //reset hasAcquired flag if simulator is not running
            if (data < 10)
            {
                hasAcquired = false;
            }

            //acquire only once per simulation session
            if (!hasAcquired && data >= 10)
            {
                SendCommandToPort("Acquire");
                CommandBridge.AcquireControllerStateSend("Acquire");
                hasAcquired = true;
            }
        }

        public void AcquireState(string data)
        {
            if (data == "Acquire")
            {
                SendCommandToPort("Acquire");
                Debug.WriteLine($"PBK_PUL Acquire State: " + data);
            }
        }
        
        /// <summary>
        /// Only 2020 and 2024 change flightSim; any other value keeps the previous one.
        /// HandleDirection uses this field to pick the sim write path.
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
            Debug.WriteLine($"[PBK_PUL] Flight sim set to: {flightSim}");
        }

        /// <summary>
        /// The three key checks are independent, so one message can both update the brake and
        /// report status. Other exceptions are also caught and logged here instead of being thrown
        /// to the caller.
        /// </summary>
        protected override void ProcessMessage(string message)
        {
            Debug.WriteLine($"[PBK_PUL] Raw message received: {message}");
            if (string.IsNullOrWhiteSpace(message))
                return; // nothing to do

            try
            {
                var data = JObject.Parse(message);
                
                // Handle initial state response (from GET_PARKING_BRAKE)
                if (data.ContainsKey("Parking Brake"))
                {
                    Button_State = data["Parking Brake"].ToString();
                    Debug.WriteLine($"[PBK_PUL] Parking Brake state from device: {Button_State}");
                    HandleDirection(Button_State);
                }
                
                // Handle STATUS response
                if (data.ContainsKey("STATUS"))
                {
                    string status = data["STATUS"].ToString();
                    Debug.WriteLine($"[PBK_PUL] Device status: {status}");
                    // READY has an effect only when the connected flag is false, such as a reply
                    // arriving after a disconnect. It sends the same notifications as
                    // OnDeviceConnected.
                    if (status == "READY" && !_isDeviceConnected)
                    {
                        _isDeviceConnected = true;
                        CommandBridge.DeviceConnectionStatusSend("PBK-STD", true);
                        CommandBridge.DeviceReadySend();
                    }
                }
                
                // Handle live button events (from sendButtonState)
                if (data.ContainsKey("ButtonState") && data.ContainsKey("ButtonName"))
                {
                    string buttonState = data["ButtonState"].ToString();
                    string buttonName = data["ButtonName"].ToString();
                    Debug.WriteLine($"[PBK_PUL] Button: {buttonName} = {buttonState}");
                    
                    // Button messages with any other name are logged and ignored.
                    if (buttonName == "PARKING_BRAKE")
                    {
                        HandleDirection(buttonState);
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                Debug.WriteLine($"Failed to parse JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error processing message: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps On, ON or 1 to On and every other value, null included, to Off, then notifies the
        /// overlay and the checklist and sets the sim brake. When flightSim is neither 2020 nor
        /// 2024, no sim write is made. The WASim call uses null-conditional access, so a missing
        /// instance or client skips the write without an error.
        /// </summary>
        private void HandleDirection(string direction)
        {
            Debug.WriteLine($"[PBK_PUL] HandleDirection called with: {direction}");
            
            // Normalize the direction value to handle different input formats
            string normalizedState = (direction == "On" || direction == "ON" || direction == "1") ? "On" : "Off";
            
            // Always broadcast to overlay regardless of cached state
            // (In case overlay just opened and missed previous broadcast)
            CommandBridge.ParkingBrakeStateChangedSend(normalizedState);
            Debug.WriteLine($"[PBK_PUL] 🔥 Parking brake state changed to: {normalizedState} - Event sent to overlay");
            
            // Handle checklist and aircraft control based on normalized state
            if (normalizedState == "Off")
            {
                // Parking brake released
                CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Parking Brake");

                if (flightSim == "2020")
                {
                    CommandBridge.MSFSCommandSend("parking_brake", 0);
                }
                else if (flightSim == "2024")
                {
                    WASim.Instance?.WASimClient?.executeCalculatorCode("0 (>B:LANDING_GEAR_PARKINGBRAKE_Set)");
                }
            }
            else if (normalizedState == "On")
            {
                // Parking brake engaged
                CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Parking Brake");

                if (flightSim == "2020")
                {
                    CommandBridge.MSFSCommandSend("parking_brake", 1);
                }
                else if (flightSim == "2024")
                {
                    WASim.Instance?.WASimClient?.executeCalculatorCode("1 (>B:LANDING_GEAR_PARKINGBRAKE_Set)");
                }
            }
        }
        
    }
}
