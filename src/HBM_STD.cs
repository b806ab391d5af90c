namespace RenneRia
{
    using Newtonsoft.Json.Linq;
    using RenneRia.DataHandler;
    using RenneRia.DeviceHandler;
    using System.IO.Pipes;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Windows.Automation;
    using static System.Net.Mime.MediaTypeNames;

    /// <summary>
    /// Drives the Hobbs meter: the hardware is sent {"Hobbs":"On"} or {"Hobbs":"Off"} as engine,
    /// crash and pause states arrive from the simulator.
    /// </summary>
    public class HBM_STD : BaseSerialHandler
    {
        private readonly Device _device;
        private readonly MainWindow _mainWindow;
        private string activeFlightSim;
        private int lastCrashSequenceValue = 0;
        private bool lastPauseValue = false;
        private bool planeCrashed = false;
        private int lastEngComValue = 0;
        private int lastState = -1;

        /// <summary>
        /// The constructor runs the connect or disconnect path at once, so a handler made for a
        /// device that already has a port starts talking without waiting for an event.
        /// </summary>
        public HBM_STD(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            // Subscribe to device events
            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            CommandBridge.FlightSim += ReceiveCommand;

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
        /// Stores the simulator version; CheckHBMState acts only while this holds "2020" or "2024".
        /// </summary>
        public void ReceiveCommand(string sim)
        {
            activeFlightSim = sim;
        }

        /// <summary>
        /// Each connect removes these event subscriptions before adding them again, so a device
        /// that reconnects keeps every handler only once.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            
            // Reinitialize serial port when device connects
            ReinitializePort(comPort);
            CommandBridge.DeviceConnectionStatusSend("HBM-STD", true);
            // The port is reinitialized before anything is sent, so Acquire and the state pushes
            // below go to the new port.
            SendCommandToPort("Acquire");

            WASim.Instance.OnEngineChanged -= CheckEngineStatus;
            WASim.Instance.OnEngineChanged += CheckEngineStatus;
            WASim.Instance.OnCrashChanged -= CheckPlaneCrash;
            WASim.Instance.OnCrashChanged += CheckPlaneCrash;

            MSFSManager.Instance.OnSimulationPausedChanged -= CheckPause;
            MSFSManager.Instance.OnSimulationPausedChanged += CheckPause;
            //flight sim has already started, update status immediately
            CheckPause(MSFSManager.Instance.LastPauseState);

            CommandBridge.HBMState -= CheckHBMState;
            CommandBridge.HBMState += CheckHBMState;

            // Retrigger all events
            WASim.Instance.RetriggerEvents();

            CommandBridge.HobbsMeterStatusSwitch -= HobbsMeterSwitch;
            CommandBridge.HobbsMeterStatusSwitch += HobbsMeterSwitch;
        }

        private void OnDeviceDisconnected()
        {
            
            CommandBridge.DeviceConnectionStatusSend("HBM-STD", false);
            // Close the serial port when the device disconnects
            ClosePort();
        }

        public void HobbsMeterSwitch(int state)
        {
            if(state == 0) { SendToPort(new { Hobbs = "Off" }); }
            else { SendToPort(new { Hobbs = "On" }); }
        }

        /// <summary>
        /// Sends only when the state differs from the last one seen, so repeated identical states
        /// do not resend. lastState starts at -1, so the first state always goes through.
        /// </summary>
        public void CheckHBMState(int state)
        {
            if (activeFlightSim == "2020" || activeFlightSim == "2024")
            {
                if (lastState == state)
                {
                    return;
                }
                else
                {
                    if (state == 0) { SendToPort(new { Hobbs = "Off" }); }
                    else { SendToPort(new { Hobbs = "On" }); }

                    lastState = state;
                }
            }
            
        }

        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return; // nothing to do

            try
            {
                var data = JObject.Parse(message);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
            }
        }

        /// <summary>
        /// The engine value is stored even while suppressed, so a later unpause or crash reset can
        /// replay it. A status of 1 means On; any other value means Off.
        /// </summary>
        private void CheckEngineStatus(int status)
        {
            lastEngComValue = status;

            //if sim is paused, just update value but don't send
            if (lastPauseValue || planeCrashed)
                return;

            if (status == 1)
            {
                //if engine is off, send On
                SendToPort(new { Hobbs = "On" });
            }
            else
            {
                //if engine is on, send Off
                SendToPort(new { Hobbs = "Off" });
            }
        }

        /// <summary>
        /// A nonzero crash value forces the meter Off and holds engine updates back. Zero clears
        /// the hold and replays the last engine status.
        /// </summary>
        private void CheckPlaneCrash(int message)
        {
            lastCrashSequenceValue = message;

            if (message != 0)
            {
                SendToPort(new { Hobbs = "Off" });
                planeCrashed = true;
            }
            else
            {
                planeCrashed = false;
                CheckEngineStatus(lastEngComValue);
            }
                
        }

        /// <summary>
        /// Unpausing replays the last engine status, which stays held back while crashed.
        /// </summary>
        private void CheckPause(bool paused)
        {
            lastPauseValue = paused;
            if (paused)
            {
                SendToPort(new { Hobbs = "Off" });
            }
            else
            {
                CheckEngineStatus(lastEngComValue);
            }
        }
    }
}
