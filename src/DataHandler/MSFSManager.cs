/*
 * Connects the application to Microsoft Flight Simulator over SimConnect, both to read simulation
 * state and to send control events. One shared instance is created on first use. Its constructor
 * sets up a dispatcher timer and subscribes SendCommand to CommandBridge.MSFSCommand, so commands
 * raised elsewhere arrive here as a string plus a uint value. InitializeMSFS must run before
 * anything reaches the simulator: it opens the session, attaches the receive callbacks, subscribes
 * to system events, starts the timer and maps client event IDs to simulator event names. Each
 * timer tick pumps pending SimConnect messages, which raises the callbacks. The open callback
 * requests per-frame aircraft data into simvars, and SendCommand reads that data back when it
 * steps the autopilot altitude.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using System.Windows.Threading;

namespace RenneRia.DataHandler
{
    /// <summary>
    /// The constructor is private and Instance builds the object on first access, so a single
    /// manager serves the whole process. SimConnect callbacks reach this class through the
    /// ReceiveMessage calls made on each timer tick.
    /// </summary>
    internal class MSFSManager
    {
        /// <summary>
        /// Guards lazy creation in Instance, so concurrent first accesses still build only one
        /// manager.
        /// </summary>
        private static readonly object _lock = new();
        private static MSFSManager _instance;
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Client event IDs for the three system event subscriptions in InitializeMSFS. OnRecvEvent
        /// switches on their numeric values, so Temp=0 is the View event, Check=1 is Pause and
        /// Aircraft=2 is Frame. Reordering these members changes which case handles which event.
        /// </summary>
        private enum Definitions
        {
            Temp,
            Check,
            Aircraft
        }

        /// <summary>
        /// Client event IDs that SendCommand transmits and AddCommand binds to simulator event
        /// names with MapClientEventToSimEvent. SimConnect only knows the IDs mapped there. Values
        /// are assigned by position, so both methods must refer to these members rather than to raw
        /// numbers.
        /// </summary>
        private enum EVENT_ID
        {
            ELT_ON,
            ELT_OFF,

            ELEVATOR_TRIM_POSITION,

            NAV1_DEC_WHOLE,
            NAV1_INC_WHOLE,

            NAV1_DEC_HALF,
            NAV1_INC_HALF,

            NAV1_VOL_INC,
            NAV1_VOL_DEC,

            NAV1_SWAP,

            NAV1_HDG_DEC,
            NAV1_HDG_INC,

            AP_ON,
            AP_OFF,

            DIRECTOR_TOGGLE,
            HDG_TOGGLE,
            ALT_TOGGLE,
            NAV1_TOGGLE,
            VNV_TOGGLE,
            APR_TOGGLE,
            BC_TOGGLE,
            VS_TOGGLE,

            FLC_TOGGLE,
            NOSE_UP_TOGGLE,
            NOSE_DOWN_TOGGLE,
            ALT_INC,
            ALT_DEC,
            SET_ALT,

            SKEY1,
            SKEY2,
            SKEY3,
            SKEY4,
            SKEY5,
            SKEY6,
            SKEY7,
            SKEY8,
            SKEY9,
            SKEY10,
            SKEY11,
            SKEY12,

            ICS_SET,
            ROLL,
            PITCH,
            YAW,
            RIGHT_BRAKE,
            LEFT_BRAKE,
            MIX,
            THROTTLE,
            MAGNETO,
            MAGNETO_OFF,
            MAGNETO_RIGHT,
            MAGNETO_LEFT,
            MAGNETO_BOTH,
            PARKING_BRAKE,
            ALT_SET_ON,
            ALT_SET_OFF,
            BAT_SET_ON,
            BAT_SET_OFF,
            AVN1_SET,
            AVN1_ON,
            AVN1_OFF,
            AVN2_ON,
            AVN2_OFF,
            MASTER_SWITCH_ON,
            MASTER_SWITCH_OFF,
            FLP,
            FUEL_LEFT,
            FUEL_RIGHT,
            FUEL_ALL,
            FUEL_SET,
            FUEL_VALVE,
            SWCB_LIGHT,
            STBY_LIGHT,
            AVN_LIGHT,
            PDSTL_LIGHT,
            MASTER_BATTERY,
            BEACON_LIGHT_ON,
            BEACON_LIGHT_OFF,
            LAND_LIGHTS_ON,
            LAND_LIGHTS_OFF,
            TAXI_LIGHTS_ON,
            TAXI_LIGHTS_OFF,
            NAV_LIGHTS_ON,
            NAV_LIGHTS_OFF,
            STROBE_LIGHTS_ON,
            STROBE_LIGHTS_OFF,
            FUEL_PUMP_ON,
            FUEL_PUMP_OFF,
            FUEL_PUMP_SET
        }

        /// <summary>
        /// Its single member is passed as the group argument of TransmitClientEvent together with
        /// GROUPID_IS_PRIORITY. That flag makes SimConnect read the argument as a priority rather
        /// than as a notification group.
        /// </summary>
        private enum GROUP_ID
        {
            ID
        }

        /// <summary>
        /// Window message ID given to the SimConnect constructor together with the main window
        /// handle.
        /// </summary>
        private const uint WM_USER_SIMCONNECT = 0x0402;
        private const string MSFS_PROCESS_NAME = "FlightSimulator";
        private const string PLUGIN_NAME = "MSFS";
        /// <summary>
        /// Autopilot altitude target truncated to an int from the latest per-frame data. It stays 0
        /// until the first data block arrives, and set_alt_inc and set_alt_dec step from it.
        /// </summary>
        private int current_altitude_ap = 0;

        /// <summary>
        /// Receives the per-frame data block by memory layout, so field order must follow the order
        /// of the AddToDataDefinition calls in Simconnect_OnRecvOpen, and each field must match its
        /// FLOAT32 type. Pack = 1 keeps the floats back to back with no padding. The first four
        /// fields line up with flap percent, engine combustion, autopilot altitude lock and ELT
        /// state.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SimVars
        {
            public float FlapValue;
            public float Engine;
            public float AltitudeAP;
            public float ELTValue;
            public float CrashFlag;
            public float Pause;
        }

        /// <summary>
        /// PerFrameData (value 0) serves as both the data definition ID and the request ID for the
        /// aircraft data request.
        /// </summary>
        private enum RequestType
        {
            PerFrameData
        }

        /// <summary>
        /// DispatcherTimer ticks run on the dispatcher thread and cannot come faster than the
        /// dispatcher processes them. This 1 ms interval therefore means polling as often as the UI
        /// loop allows.
        /// </summary>
        private const int SIMCONNECT_TIMER_INTERVAL_MS = 1;
        private DispatcherTimer simConnectDispatcherTimer;
        public SimConnect simconnect;
        /// <summary>
        /// Latest per-frame block from the simulator. All fields are zero until the first data
        /// arrives, and only Simconnect_OnRecvSimobjectData writes it.
        /// </summary>
        private SimVars simvars;

        /// <summary>
        /// Raised from OnRecvEvent with true or false each time a Pause system event carries 1 or
        /// 0, including when the state has not changed.
        /// </summary>
        public event Action<bool> OnSimulationPausedChanged;
        /// <summary>
        /// Raised for each View system event with no payload; the view value itself only goes to
        /// the debug output.
        /// </summary>
        public event Action OnTempEventTriggered;
        /// <summary>
        /// Set to true once InitializeMSFS finishes its setup and back to false when the simulator
        /// quits. Exceptions reported on a tick do not change it.
        /// </summary>
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Carries readable status and error text: session opened, connected, disconnected, and the
        /// messages of exceptions caught during setup or message pumping.
        /// </summary>
        public event Action<string> OnStatusUpdate;

        /// <summary>
        /// The lock makes the null check and the assignment one step, so two threads cannot each
        /// build an instance and subscribe SendCommand twice.
        /// </summary>
        public static MSFSManager Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance ??= new MSFSManager();
                }
            }
        }

        /// <summary>
        /// Pause state last reported by the simulator. It is false until the first Pause event with
        /// value 1.
        /// </summary>
        private bool _lastPauseState = false;

        /// <summary>
        /// Sets up polling and the command subscription only. No session exists until
        /// InitializeMSFS runs, and until then SendCommand drops commands because simconnect is
        /// null.
        /// </summary>
        private MSFSManager()
        {
            // The timer is created stopped; InitializeMSFS starts it and the quit handler stops
            // it.
            simConnectDispatcherTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(SIMCONNECT_TIMER_INTERVAL_MS)
            };
            simConnectDispatcherTimer.Tick += SimConnectTimer_Tick;
            // From here on, commands raised through CommandBridge.MSFSCommand reach SendCommand as
            // a string and a uint value.
            CommandBridge.MSFSCommand += SendCommand;
        }

        /// <summary>
        /// The order of steps matters. Handlers are attached before any message is pumped, the
        /// timer then starts receiving, and AddCommand maps the outgoing events. If the SimConnect
        /// constructor throws, the timer is not started and IsConnected stays false. Any failure is
        /// only reported through OnStatusUpdate; nothing here retries.
        /// </summary>
        public void InitializeMSFS()
        {
            try
            {
                // SimConnect posts its notifications to this window with WM_USER_SIMCONNECT, while
                // the timer tick is what actually reads them.
                IntPtr windowHandle = Process.GetCurrentProcess().MainWindowHandle;
                simconnect = new SimConnect(PLUGIN_NAME, windowHandle, WM_USER_SIMCONNECT, null, 0);

                // Callbacks fire only from within ReceiveMessage. Attaching them before the timer
                // starts means no message is pumped without a handler.
                simconnect.OnRecvEvent += OnRecvEvent;
                simconnect.OnRecvOpen += Simconnect_OnRecvOpen;
                simconnect.OnRecvQuit += Simconnect_OnRecvQuit;
                simconnect.OnRecvException += Simconnect_OnRecvException;
                simconnect.OnRecvSimobjectData += Simconnect_OnRecvSimobjectData;

                // The enum value passed here comes back as uEventID in OnRecvEvent: Pause arrives
                // as 1, View as 0 and Frame as 2.
                simconnect.SubscribeToSystemEvent(Definitions.Check, "Pause");
                simconnect.SubscribeToSystemEvent(Definitions.Temp, "View");
                simconnect.SubscribeToSystemEvent(Definitions.Aircraft, "Frame");

                // From here on, each tick calls ReceiveMessage, which is what triggers OnRecvOpen
                // and the data request it makes.
                simConnectDispatcherTimer.Start();
                IsConnected = true;
                // Event mapping needs the live simconnect instance, so it runs after the
                // constructor. A command transmitted before this mapping has no simulator event
                // behind it.
                AddCommand();
                OnStatusUpdate?.Invoke("Connected to MSFS");
            }
            catch (Exception ex)
            {
                OnStatusUpdate?.Invoke($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Read-only view of the state recorded by the Pause branch of OnRecvEvent.
        /// </summary>
        public bool LastPauseState => _lastPauseState;

        /// <summary>
        /// Dispatches system events by the numeric client event ID chosen in InitializeMSFS. Any
        /// other ID falls through the switch with no effect.
        /// </summary>
        private void OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT recEvent)
        {
            switch (recEvent.uEventID)
            {
                // View event: dwData is cast to int and logged, and OnTempEventTriggered fires
                // whatever the value.
                case 0:
                    int viewValue = (int)recEvent.dwData;
                    Debug.WriteLine($"View Value: {viewValue}");
                    OnTempEventTriggered?.Invoke();
                    break;

                // Pause event: 1 stores and reports paused, and 0 stores and reports running. Any
                // other value leaves both the stored state and the listeners untouched.
                case 1:
                    int pauseValue = (int)recEvent.dwData;
                    if (pauseValue == 1)
                    {
                        _lastPauseState = true;
                        OnSimulationPausedChanged?.Invoke(true);
                    }
                    else if (pauseValue == 0)
                    {
                        _lastPauseState = false;
                        OnSimulationPausedChanged?.Invoke(false);
                    }
                    break;

                // Frame event, which arrives with each simulator frame, so this debug line is
                // written at frame rate.
                case 2:
                    int aircraftValue = (int)recEvent.dwData;
                    Debug.WriteLine($"Aircraft Value: {aircraftValue}");
                    break;
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread at each interval and drives everything received from the
        /// simulator.
        /// </summary>
        private void SimConnectTimer_Tick(object sender, EventArgs e)
        {
            // Hands CommandBridge the flap percent from the last data block before new messages
            // are pumped, so the value is at least one tick old. Before any data arrives it is 0.
            CommandBridge.FlapStateChecker(simvars.FlapValue);

            try
            {
                // Processes queued SimConnect messages and raises the OnRecv handlers
                // synchronously. The null-conditional skips the call while simconnect is null.
                simconnect?.ReceiveMessage();
            }
            catch (Exception ex)
            {
                // An exception is only reported and the timer keeps running, so the same failure
                // can be reported again on later ticks.
                OnStatusUpdate?.Invoke("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores each per-frame block for the user aircraft and ignores other request IDs.
        /// </summary>
        private void Simconnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            if (data.dwRequestID == (uint)RequestType.PerFrameData)
            {
                // dwData[0] already holds a SimVars because the struct was registered with
                // RegisterDataDefineStruct for this definition; the unbox copies it into the
                // field.
                simvars = (SimVars)data.dwData[0];
                // The cast truncates: an altitude lock of 4500.0 or of 4500.9 both give 4500.
                current_altitude_ap = (int)simvars.AltitudeAP;
            }
        }

        private void Simconnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data) { }

        /// <summary>
        /// The simulator closed the session, so polling stops and the manager is marked
        /// disconnected.
        /// </summary>
        private void Simconnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            simConnectDispatcherTimer.Stop();
            IsConnected = false;
            OnStatusUpdate?.Invoke("Disconnected from MSFS");
        }

        /// <summary>
        /// Runs once the session is open, inside a tick's ReceiveMessage, so the data definition
        /// and the request are in place before any per-frame data can arrive.
        /// </summary>
        private void Simconnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            OnStatusUpdate?.Invoke("SimConnect Opened");

            // Each call appends one simulation variable to definition PerFrameData, in the order
            // SimVars declares its fields, and each value is read as a 32-bit float.
            simconnect.AddToDataDefinition(RequestType.PerFrameData, "TRAILING EDGE FLAPS LEFT PERCENT", null, SIMCONNECT_DATATYPE.FLOAT32, 0, SimConnect.SIMCONNECT_UNUSED);
            simconnect.AddToDataDefinition(RequestType.PerFrameData, "GENERAL ENG COMBUSTION:1", null, SIMCONNECT_DATATYPE.FLOAT32, 0, SimConnect.SIMCONNECT_UNUSED);
            simconnect.AddToDataDefinition(RequestType.PerFrameData, "AUTOPILOT ALTITUDE LOCK VAR", null, SIMCONNECT_DATATYPE.FLOAT32, 0, SimConnect.SIMCONNECT_UNUSED);
            simconnect.AddToDataDefinition(RequestType.PerFrameData, "ELT ACTIVATED", null, SIMCONNECT_DATATYPE.FLOAT32, 0, SimConnect.SIMCONNECT_UNUSED);

            // Registering the struct lets the managed wrapper marshal each incoming block into a
            // SimVars that Simconnect_OnRecvSimobjectData can cast directly.
            simconnect.RegisterDataDefineStruct<SimVars>(RequestType.PerFrameData);
            // Asks for the user aircraft's values every simulation frame under request ID
            // PerFrameData. With default flags, a block is sent each frame whether or not the
            // values changed.
            simconnect.RequestDataOnSimObject(RequestType.PerFrameData, RequestType.PerFrameData, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }

        /// <summary>
        /// Turns a command string from CommandBridge into one TransmitClientEvent on the user
        /// aircraft (object 0). Matching is exact and case-sensitive; only ELT_ON and ELT_OFF are
        /// upper case, and an unknown string sends nothing. Each branch is a separate if, so every
        /// name is tested even after a match. The uint value is passed through unchanged as event
        /// data, except in the two set_alt commands.
        /// </summary>
        public void SendCommand(string command, uint value)
        {
            // Until InitializeMSFS creates the session, commands are dropped silently.
            if (simconnect == null) return;
            // With GROUPID_IS_PRIORITY, GROUP_ID.ID acts as a priority value, so no notification
            // group has to be created for these events.
            if (command == "ELT_ON") simconnect.TransmitClientEvent(0, EVENT_ID.ELT_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "ELT_OFF") simconnect.TransmitClientEvent(0, EVENT_ID.ELT_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "trimPosition") simconnect.TransmitClientEvent(0, EVENT_ID.ELEVATOR_TRIM_POSITION, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_dec_half") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_DEC_HALF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_inc_half") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_INC_HALF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_dec_whole") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_DEC_WHOLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_inc_whole") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_INC_WHOLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_vol_inc") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_VOL_INC, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_vol_dec") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_VOL_DEC, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_swap") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_SWAP, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_hdg_dec") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_HDG_DEC, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_hdg_inc") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_HDG_INC, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "ap_on") simconnect.TransmitClientEvent(0, EVENT_ID.AP_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "ap_off") simconnect.TransmitClientEvent(0, EVENT_ID.AP_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "director_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.DIRECTOR_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "hdg_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.HDG_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "alt_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.ALT_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav1_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.NAV1_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "apr_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.APR_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "bc_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.BC_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "vs_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.VS_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "flc_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.FLC_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nose_up_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.NOSE_UP_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nose_down_toggle") simconnect.TransmitClientEvent(0, EVENT_ID.NOSE_DOWN_TOGGLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "alt_inc") simconnect.TransmitClientEvent(0, EVENT_ID.ALT_INC, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "alt_dec") simconnect.TransmitClientEvent(0, EVENT_ID.ALT_DEC, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            // Ignores value and sends the last read altitude target plus 1000. With
            // current_altitude_ap at 4500, the event carries 5500.
            if (command == "set_alt_inc") simconnect.TransmitClientEvent(0, EVENT_ID.SET_ALT, (uint)(current_altitude_ap + 1000), GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            // Sends the target minus 1000, so 4500 gives 3500. Below 1000 the difference is
            // negative and the uint cast wraps it; for example, 500 becomes 4294966796.
            if (command == "set_alt_dec") simconnect.TransmitClientEvent(0, EVENT_ID.SET_ALT, (uint)(current_altitude_ap - 1000), GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "ics_set") simconnect.TransmitClientEvent(0, EVENT_ID.ICS_SET, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "roll") simconnect.TransmitClientEvent(0, EVENT_ID.ROLL, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "pitch") simconnect.TransmitClientEvent(0, EVENT_ID.PITCH, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "yaw") simconnect.TransmitClientEvent(0, EVENT_ID.YAW, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "mix") simconnect.TransmitClientEvent(0, EVENT_ID.MIX, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "throttle") simconnect.TransmitClientEvent(0, EVENT_ID.THROTTLE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "left_brake") simconnect.TransmitClientEvent(0, EVENT_ID.LEFT_BRAKE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "right_brake") simconnect.TransmitClientEvent(0, EVENT_ID.RIGHT_BRAKE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "bat_set_on") simconnect.TransmitClientEvent(0, EVENT_ID.BAT_SET_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "bat_set_off") simconnect.TransmitClientEvent(0, EVENT_ID.BAT_SET_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "alt_set_on") simconnect.TransmitClientEvent(0, EVENT_ID.ALT_SET_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "alt_set_off") simconnect.TransmitClientEvent(0, EVENT_ID.ALT_SET_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "avn1_set") simconnect.TransmitClientEvent(0, EVENT_ID.AVN1_SET, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "avn1_on") simconnect.TransmitClientEvent(0, EVENT_ID.AVN1_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "avn1_off") simconnect.TransmitClientEvent(0, EVENT_ID.AVN1_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "avn2_on") simconnect.TransmitClientEvent(0, EVENT_ID.AVN2_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "avn2_off") simconnect.TransmitClientEvent(0, EVENT_ID.AVN2_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "master_switch_on") simconnect.TransmitClientEvent(0, EVENT_ID.MASTER_SWITCH_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "master_switch_off") simconnect.TransmitClientEvent(0, EVENT_ID.MASTER_SWITCH_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "master_battery") simconnect.TransmitClientEvent(0, EVENT_ID.MASTER_BATTERY, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "flp") simconnect.TransmitClientEvent(0, EVENT_ID.FLP, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_left") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_LEFT, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_right") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_RIGHT, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_all") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_ALL, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_set") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_SET, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_valve") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_VALVE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "swcb_light") simconnect.TransmitClientEvent(0, EVENT_ID.SWCB_LIGHT, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "stby_light") simconnect.TransmitClientEvent(0, EVENT_ID.STBY_LIGHT, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "avn_light") simconnect.TransmitClientEvent(0, EVENT_ID.AVN_LIGHT, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "pdstl_light") simconnect.TransmitClientEvent(0, EVENT_ID.PDSTL_LIGHT, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "beacon_on") simconnect.TransmitClientEvent(0, EVENT_ID.BEACON_LIGHT_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "beacon_off") simconnect.TransmitClientEvent(0, EVENT_ID.BEACON_LIGHT_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "land_on") simconnect.TransmitClientEvent(0, EVENT_ID.LAND_LIGHTS_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "land_off") simconnect.TransmitClientEvent(0, EVENT_ID.LAND_LIGHTS_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "taxi_on") simconnect.TransmitClientEvent(0, EVENT_ID.TAXI_LIGHTS_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "taxi_off") simconnect.TransmitClientEvent(0, EVENT_ID.TAXI_LIGHTS_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav_on") simconnect.TransmitClientEvent(0, EVENT_ID.NAV_LIGHTS_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "nav_off") simconnect.TransmitClientEvent(0, EVENT_ID.NAV_LIGHTS_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "strobe_on") simconnect.TransmitClientEvent(0, EVENT_ID.STROBE_LIGHTS_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "strobe_off") simconnect.TransmitClientEvent(0, EVENT_ID.STROBE_LIGHTS_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_pump_on") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_PUMP_ON, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_pump_off") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_PUMP_OFF, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "fuel_pump_set") simconnect.TransmitClientEvent(0, EVENT_ID.FUEL_PUMP_SET, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            if (command == "parking_brake") simconnect.TransmitClientEvent(0, EVENT_ID.PARKING_BRAKE, value, GROUP_ID.ID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        #region message_handling
        /// <summary>
        /// Binds client event IDs to simulator event names. It must run after simconnect is
        /// created, because it dereferences the field without a null check.
        /// </summary>
        public void AddCommand()
        {
            simconnect.MapClientEventToSimEvent(EVENT_ID.ELT_ON, "ELT_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ELT_OFF, "ELT_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ELEVATOR_TRIM_POSITION, "ELEVATOR_TRIM_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_DEC_HALF, "NAV1_RADIO_FRACT_DEC_CARRY");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_INC_HALF, "NAV1_RADIO_FRACT_INC_CARRY");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_DEC_WHOLE, "NAV1_RADIO_WHOLE_DEC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_INC_WHOLE, "NAV1_RADIO_WHOLE_INC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_VOL_INC, "NAV1_VOLUME_INC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_VOL_DEC, "NAV1_VOLUME_DEC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_SWAP, "NAV1_RADIO_SWAP");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_HDG_DEC, "HEADING_BUG_DEC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_HDG_INC, "HEADING_BUG_INC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.AP_ON, "AUTOPILOT_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.AP_OFF, "AUTOPILOT_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.DIRECTOR_TOGGLE, "TOGGLE_FLIGHT_DIRECTOR");
            simconnect.MapClientEventToSimEvent(EVENT_ID.HDG_TOGGLE, "AP_PANEL_HEADING_HOLD");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ALT_TOGGLE, "AP_ALT_HOLD");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV1_TOGGLE, "AP_NAV1_HOLD");
            simconnect.MapClientEventToSimEvent(EVENT_ID.APR_TOGGLE, "AP_APR_HOLD");
            simconnect.MapClientEventToSimEvent(EVENT_ID.BC_TOGGLE, "AP_BC_HOLD");
            simconnect.MapClientEventToSimEvent(EVENT_ID.VS_TOGGLE, "AP_VS_HOLD");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FLC_TOGGLE, "FLIGHT_LEVEL_CHANGE");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NOSE_UP_TOGGLE, "AP_VS_VAR_INC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NOSE_DOWN_TOGGLE, "AP_VS_VAR_DEC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ALT_INC, "AP_ALT_VAR_INC");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ALT_DEC, "AP_ALT_VAR_DEC");
            // This event takes its data as the new altitude, which is why SendCommand computes an
            // absolute target for SET_ALT instead of passing value through.
            simconnect.MapClientEventToSimEvent(EVENT_ID.SET_ALT, "AP_ALT_VAR_SET_ENGLISH");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY2, "G1000_PFD_SOFTKEY2");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY3, "G1000_PFD_SOFTKEY3");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY4, "G1000_PFD_SOFTKEY4");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY5, "G1000_PFD_SOFTKEY5");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY6, "G1000_PFD_SOFTKEY6");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY7, "G1000_PFD_SOFTKEY7");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY8, "G1000_PFD_SOFTKEY8");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY9, "G1000_PFD_SOFTKEY9");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY10, "G1000_PFD_SOFTKEY10");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY11, "G1000_PFD_SOFTKEY11");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SKEY12, "G1000_PFD_SOFTKEY12");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ICS_SET, "INTERCOM_MODE_SET");
            // Axis set events take their data as the axis position, so roll, pitch, yaw, mix,
            // throttle and both brake commands pass SendCommand's value straight through.
            simconnect.MapClientEventToSimEvent(EVENT_ID.ROLL, "AXIS_AILERONS_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.PITCH, "AXIS_ELEVATOR_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MIX, "AXIS_MIXTURE_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.THROTTLE, "AXIS_THROTTLE_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MAGNETO, "MAGNETO_INCR");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MAGNETO_OFF, "MAGNETO_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MAGNETO_RIGHT, "MAGNETO_RIGHT");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MAGNETO_LEFT, "MAGNETO_LEFT");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MAGNETO_BOTH, "MAGNETO_BOTH");
            simconnect.MapClientEventToSimEvent(EVENT_ID.PARKING_BRAKE, "PARKING_BRAKE_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.LEFT_BRAKE, "AXIS_LEFT_BRAKE_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.RIGHT_BRAKE, "AXIS_RIGHT_BRAKE_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.YAW, "AXIS_RUDDER_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.BAT_SET_ON, "MASTER_BATTERY_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.BAT_SET_OFF, "MASTER_BATTERY_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ALT_SET_ON, "ALTERNATOR_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.ALT_SET_OFF, "ALTERNATOR_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.AVN1_SET, "AVIONICS_MASTER_1_SET");
            // These four IDs all map to the same bus connection toggle, so on and off differ only
            // in the value SendCommand forwards, not in the event sent.
            simconnect.MapClientEventToSimEvent(EVENT_ID.AVN1_ON, "ELECTRICAL_BUS_TO_BUS_CONNECTION_TOGGLE");
            simconnect.MapClientEventToSimEvent(EVENT_ID.AVN1_OFF, "ELECTRICAL_BUS_TO_BUS_CONNECTION_TOGGLE");
            simconnect.MapClientEventToSimEvent(EVENT_ID.AVN2_ON, "ELECTRICAL_BUS_TO_BUS_CONNECTION_TOGGLE");
            simconnect.MapClientEventToSimEvent(EVENT_ID.AVN2_OFF, "ELECTRICAL_BUS_TO_BUS_CONNECTION_TOGGLE");
            // Shares its simulator events with BAT_SET_ON and BAT_SET_OFF, so master_switch_on/off
            // and bat_set_on/off send identical events.
            simconnect.MapClientEventToSimEvent(EVENT_ID.MASTER_SWITCH_ON, "MASTER_BATTERY_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MASTER_SWITCH_OFF, "MASTER_BATTERY_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.MASTER_BATTERY, "TOGGLE_MASTER_BATTERY");
            // FLAPS_SET takes its data as the flap position, so the flp command's value sets the
            // flaps directly.
            simconnect.MapClientEventToSimEvent(EVENT_ID.FLP, "FLAPS_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FUEL_LEFT, "FUEL_SELECTOR_LEFT");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FUEL_RIGHT, "FUEL_SELECTOR_RIGHT");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FUEL_ALL, "FUEL_SELECTOR_ALL");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FUEL_SET, "FUEL_SELECTOR_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.SWCB_LIGHT, "PANEL_LIGHTS_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.STBY_LIGHT, "LIGHT_POTENTIOMETER_2_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.AVN_LIGHT, "LIGHT_POTENTIOMETER_3_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.PDSTL_LIGHT, "LIGHT_POTENTIOMETER_4_SET");
            simconnect.MapClientEventToSimEvent(EVENT_ID.BEACON_LIGHT_ON, "BEACON_LIGHTS_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.BEACON_LIGHT_OFF, "BEACON_LIGHTS_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.LAND_LIGHTS_ON, "LANDING_LIGHTS_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.LAND_LIGHTS_OFF, "LANDING_LIGHTS_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.TAXI_LIGHTS_ON, "TAXI_LIGHTS_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.TAXI_LIGHTS_OFF, "TAXI_LIGHTS_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV_LIGHTS_ON, "NAV_LIGHTS_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.NAV_LIGHTS_OFF, "NAV_LIGHTS_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.STROBE_LIGHTS_ON, "STROBES_ON");
            simconnect.MapClientEventToSimEvent(EVENT_ID.STROBE_LIGHTS_OFF, "STROBES_OFF");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FUEL_PUMP_ON, "FUELSYSTEM_VALVE_OPEN");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FUEL_PUMP_OFF, "FUELSYSTEM_VALVE_CLOSE");
            simconnect.MapClientEventToSimEvent(EVENT_ID.FUEL_PUMP_SET, "FUELSYSTEM_VALVE_TOGGLE");
        }
        #endregion
    }
}
