/*
 * Connects the program's parts through one static class whose members are public static events and
 * static methods that raise them. A sender calls a method such as SendCommand or
 * YokeCalibrationSend, which passes its arguments unchanged to the matching event. The handlers
 * then run synchronously on the sender's thread, in the order they subscribed. The class keeps no
 * state besides the event delegates, so nothing is queued or replayed, and a value raised while no
 * handler is attached is lost. A few helpers, such as CompassMoveLeftSend and
 * CompassStartCalibrationSend, only call other senders with fixed arguments.
 */
using System;
using System.Diagnostics;

namespace RenneRia
{
    /// <summary>
    /// The events are static, so each subscriber's delegate stays reachable for the life of the
    /// process. A subscriber that is discarded, such as a closed window, must detach with -= or its
    /// handler keeps running on every raise.
    /// </summary>
    public class CommandBridge
    {
        /// <summary>
        /// CommandReceived and the numbered CommandReceived events are general channels that this
        /// class gives no meaning of its own. SendCommand, SendCommand2, SendCommand3, SendCommand4
        /// and SendCommand6 each raise exactly one of them.
        /// </summary>
        public static event Action<string> CommandReceived;
        /// <summary>
        /// CommandReceived2, CommandReceived3 and CommandReceived4 share the same float and string
        /// signature. A handler attached to the wrong one compiles and simply never hears the
        /// intended sender.
        /// </summary>
        public static event Action<float, string> CommandReceived2;
        public static event Action<float, string> CommandReceived3;
        public static event Action<float, string> CommandReceived4;
        public static event Action<string> TrimDirection;
        public static event Action<int> CommandReceived6;
        public static event Action<int> XFDSwap;
        public static event Action<int> CompassValue;
        public static event Action<string, string> LogEntry;
        public static event Action<string> FlightSim;
        public static event Action<string> FlightSimAcquire;
        public static event Action<int> HBMState;
        public static event Action<int> ELTState;
        public static event Action<int> CrashState;
        /// <summary>
        /// MSFSCommand carries an unsigned payload, and MSFSCommandSend passes it through without
        /// conversion.
        /// </summary>
        public static event Action<string, uint> MSFSCommand;
        public static event Action<string, int> ConnectDevice;


        public static event Action<string> YokeCalibration;
        public static event Action<string, int> YokeCalibrationValue;

        public static event Action<string> RudderCalibration;
        public static event Action<string, int> RudderCalibrationValue;

        public static event Action<float> FlapState;

        public static event Action<int> CMPMoveButtons;

        public static event Action<string> ThrottleCalibration;
        public static event Action<string, int> THRCalibrationValue;
        public static event Action<string> FLPCalibration;
        public static event Action<string, int> FLPCalibrationValue;
        public static event Action<string> TRWCalibration;
        public static event Action<string, int> TRWCalibrationValue;
        public static event Action<int> AvionicsLights;
        public static event Action<string> YOKTrimControl;
        public static event Action<string> AcquireControllerState;
        public static event Action<int> TRWSensitivityValue;
        public static event Action<string> DisconnectAllDevices;
        public static event Action<string> G1000Calibration;
        public static event Action<string> XFDENTCalibration;
        public static event Action<string> XFDVersionSelection;
        public static event Action<int> IGP152Switch;
        public static event Action<string> IGP152SwitchCommand;
        public static event Action<int> HobbsMeterStatusSwitch;
        public static event Action<int> AudioPanelLightSwitch;
        public static event Action<int> CircuitBreakerPanelLightSwitch;

        public static event Action<int> XFDLightSwitch;
        public static event Action<int> ELTLightSwitch;

        public static event Action<int> YokeRollCalibrationDisplay;

        public static event Action<int> YokePitchCalibrationDisplay;

        public static event Action<int> RudderYawCalibrationDisplay;

        public static event Action<int> RudderLeftCalibrationDisplay;

        public static event Action<int> RudderRightCalibrationDisplay;
        public static event Action<string> ParkingBrakeOff;

        /// <summary>
        /// DeviceConnectionChanged and DeviceConnectionStatus both carry a string and a bool but
        /// are separate events. DeviceConnectionChangedSend raises only the first, and
        /// DeviceConnectionStatusSend raises only the second.
        /// </summary>
        public static event Action<string, bool> DeviceConnectionChanged;

        public static event Action<int> PopOutDoneStatus;

        public static event Action<string> MoveGrid;
        public static event Action<string> RotateGrid;
        public static event Action<string> SaveGridPosition;
        public static event Action<string> ChecklistCommand;
        public static event Action<int> LightsOffCountChanged;
        public static event Action<int> AvionicsBusOffCountChanged;
        public static event Action<int> MasterSwitchOnCountChanged;
        /// <summary>
        /// TimeLapseStarted hands out the overlay object itself, so every handler works on the
        /// sender's instance rather than a copy.
        /// </summary>
        public static event Action<TimeLapseOverlay> TimeLapseStarted;

        public static event Action<string> SkipPanelCheckBox;
        public static event Action<string> BackPanelCheckBox;
        public static event Action<string> Message;

        public static event Action<string> G1000MFDCalibrationValue;
        public static event Action<string> G1000MFDCalibration;

        public static event Action<int> CMPAngleStep;

        public static event Action<float> CompassHeading;

        public static event Action<string, int> MIPInstrumentRotation;
        public static event Action<string, int> MIPKnobValue;
        public static event Action<string, int> MIPAttitudeAdjust;
        public static event Action<string, int> MIPAltimeterAdjust;

        public static event Action<string, int> BreakerCalibrationValue;
        public static event Action<string> BreakerCalibration;

        public static event Action<string, bool> BreakerToggled;

        public static event Action<string> BreakerMode;
        public static event Action<int> BreakerOffCountChanged;


        public static event Action<bool> CompassCalibrationMode;
        public static event Action<string> CompassCalibrationButton;
        public static event Action<string> ParkingBrakeStateChanged;




        public static event Action<string, bool> DeviceConnectionStatus;
        /// <summary>
        /// DeviceReady carries no data; handlers learn only that DeviceReadySend was called.
        /// </summary>
        public static event Action DeviceReady;

        public static event Action<string, float> SWPAxisValue;
        public static event Action<string, string> SWPButtonState;
        public static event Action<string> SWPCalibration;
        public static event Action<string> SWPCalibrationValue;

        public static event Action<string> G1000Calibration2;
        public static event Action<string> G1000CalibrationValue;

        public static event Action<string> AudioPanelCalibration;
        public static event Action<string> AudioPanelCalibrationValue;

        public static event Action<int> MoveTrimServo;

        public static event Action<string> UpDownIndicator;

        /// <summary>
        /// Every sender that raises an event uses ?.Invoke, which does nothing when no handler is
        /// attached. It also reads the event field once, so a handler removed on another thread
        /// between the check and the call can't cause a null reference.
        /// </summary>
        public static void UpDownIndicatorSend(string state)
        {
            UpDownIndicator?.Invoke(state);
        }

        /// <summary>
        /// A handler that throws sends its exception back to the caller of the sender, and any
        /// handlers after it in the invocation list are skipped for that raise.
        /// </summary>
        public static void MoveTrimServoSend(int state)
        {
            MoveTrimServo?.Invoke(state);
        }

        public static void ParkingBrakeStateChangedSend(string state)
        {
            ParkingBrakeStateChanged?.Invoke(state);
        }


        public static void DeviceConnectionStatusSend(string deviceName, bool isConnected)
        {
            DeviceConnectionStatus?.Invoke(deviceName, isConnected);
        }

        public static void DeviceReadySend()
        {
            DeviceReady?.Invoke();
        }

        public static void SWPAxisValueSend(string axis, float value)
        {
            SWPAxisValue?.Invoke(axis, value);
        }

        public static void SWPButtonStateSend(string buttonId, string state)
        {
            SWPButtonState?.Invoke(buttonId, state);
        }

        public static void SWPCalibrationSend(string command)
        {
            SWPCalibration?.Invoke(command);
        }

        public static void SWPCalibrationValueSend(string controlId)
        {
            SWPCalibrationValue?.Invoke(controlId);
        }

        /// <summary>
        /// G1000CalibrationSend2 raises G1000Calibration2, which is a different event from the
        /// G1000Calibration raised by G1000CalibrationSend. Handlers must attach to the one their
        /// sender uses.
        /// </summary>
        public static void G1000CalibrationSend2(string command)
        {
            G1000Calibration2?.Invoke(command);
        }

        /// <summary>
        /// Despite the 2 in its name, this raises G1000CalibrationValue, the only G1000 value
        /// event.
        /// </summary>
        public static void G1000CalibrationValueSend2(string controlId)
        {
            G1000CalibrationValue?.Invoke(controlId);
        }

        public static void SendG1000MFDCalibrationValue(string controlId)
        {
            G1000MFDCalibrationValue?.Invoke(controlId);
        }

        public static void SendG1000MFDCalibration(string command)
        {
            G1000MFDCalibration?.Invoke(command);
        }

        /// <summary>
        /// Raises the same G1000MFDCalibration event as SendG1000MFDCalibration, so handlers can't
        /// tell which of the two methods was called.
        /// </summary>
        public static void G1000MFDCalibrationSend2(string command)
        {
            G1000MFDCalibration?.Invoke(command);
        }

        public static void G1000CalibrationSend(string command)
        {
            G1000Calibration?.Invoke(command);
        }

        public static void AudioPanelCalibrationSend(string command)
        {
            AudioPanelCalibration?.Invoke(command);
        }


        public static void AudioPanelCalibrationValueSend(string controlId)
        {
            AudioPanelCalibrationValue?.Invoke(controlId);
        }

        public static void BreakerCalibrationSend(string command)
        {
            BreakerCalibration?.Invoke(command);
        }

        /// <summary>
        /// Unlike the SWP, G1000 and audio panel value senders, which pass only a control id, the
        /// breaker value sender also carries an integer value.
        /// </summary>
        public static void BreakerCalibrationValueSend(string controlId, int value)
        {
            BreakerCalibrationValue?.Invoke(controlId, value);
        }

        public static void BreakerModeSend(string mode)
        {
            BreakerMode?.Invoke(mode);
        }

        public static void RaiseBreakerToggled(string switchId, bool isOn)
        {
            BreakerToggled?.Invoke(switchId, isOn);
        }

        /// <summary>
        /// The count senders, such as SendBreakerOffCount, SendLightsOffCount and
        /// SendMasterSwitchOnCount, forward the number as given. Each raise replaces nothing
        /// stored, so a handler attaching later won't see an earlier count.
        /// </summary>
        public static void SendBreakerOffCount(int count)
        {
            BreakerOffCountChanged?.Invoke(count);
        }

        // Sender
        public static void CMPMoveButtonsSend(int direction)
        {
            CMPMoveButtons?.Invoke(direction);
        }

        public static void CMPAngleStepSend(int step)
        {
            CMPAngleStep?.Invoke(step);
        }

        public static void CompassHeadingSend(float heading)
        {
            CompassHeading?.Invoke(heading);
        }

        public static void CompassCalibrationModeSend(bool isActive)
        {
            CompassCalibrationMode?.Invoke(isActive);
        }

        public static void CompassCalibrationButtonSend(string buttonName)
        {
            CompassCalibrationButton?.Invoke(buttonName);
        }

        /// <summary>
        /// Left is sent as 1 and right as 0, so CMPMoveButtons handlers must read 1 as left and 0
        /// as right.
        /// </summary>
        public static void CompassMoveLeftSend() => CMPMoveButtonsSend(1);
        public static void CompassMoveRightSend() => CMPMoveButtonsSend(0);
        public static void CompassSetAngleStepSend(int step) => CMPAngleStepSend(step);
        /// <summary>
        /// Announces the start on G1000Calibration2 first and then on G1000MFDCalibration, both
        /// with "CalibrationHasStarted". Because raises are synchronous, every handler of the first
        /// event finishes before the second event fires. CompassCalibrationMode is not raised here;
        /// that happens only through CompassCalibrationModeSend.
        /// </summary>
        public static void CompassStartCalibrationSend()
        {
            G1000CalibrationSend2("CalibrationHasStarted");
            G1000MFDCalibrationSend2("CalibrationHasStarted");
        }

        /// <summary>
        /// Mirrors the start method in the same order, with "CalibrationHasEnded". Handlers that
        /// compare the text see exactly these two strings.
        /// </summary>
        public static void CompassEndCalibrationSend()
        {
            G1000CalibrationSend2("CalibrationHasEnded");
            G1000MFDCalibrationSend2("CalibrationHasEnded");
        }

        public static void MIPInstrumentRotationSend(string instrument, int angle)
        {
            MIPInstrumentRotation?.Invoke(instrument, angle);
        }

        public static void MIPKnobValueSend(string instrument, int value)
        {
            MIPKnobValue?.Invoke(instrument, value);
        }

        public static void MIPAttitudeAdjustSend(string direction, int value)
        {
            MIPAttitudeAdjust?.Invoke(direction, value);
        }

        public static void MIPAltimeterAdjustSend(string direction, int value)
        {
            MIPAltimeterAdjust?.Invoke(direction, value);
        }


        public static void MessageSend(string data)
        {
            Message?.Invoke(data);
        }

        public static void BackPanelCheckBoxSend(string message)
        {
            BackPanelCheckBox?.Invoke(message);
        }

        public static void SkipPanelCheckBoxSend(string message)
        {
            SkipPanelCheckBox?.Invoke(message);
        }

        public static void TimeLapseStartedSend(TimeLapseOverlay overlay)
        {
            TimeLapseStarted?.Invoke(overlay);
        }

        public static void SendMasterSwitchOnCount(int onCount)
        {
            MasterSwitchOnCountChanged?.Invoke(onCount);
        }

        public static void SendAvionicsBusOffCount(int offCount)
        {
            AvionicsBusOffCountChanged?.Invoke(offCount);
        }


        public static void SendLightsOffCount(int offCount)
        {
            LightsOffCountChanged?.Invoke(offCount);
        }

        public static void ChecklistCommandSend(string command)
        {
            ChecklistCommand?.Invoke(command);
        }



        /// <summary>
        /// The identifier is passed as a plain string named pid; this class neither checks nor
        /// normalises it.
        /// </summary>
        public static void DeviceConnectionChangedSend(string pid, bool connected)
        {
            DeviceConnectionChanged?.Invoke(pid, connected);
        }

        public static void ParkingBrakeOffSend(string command)
        {
            ParkingBrakeOff?.Invoke(command);
        }

        public static void PopOutDoneStatusSend(int command)
        {
            PopOutDoneStatus?.Invoke(command);
        }

        public static void YokeRollCalibrationDisplaySend(int command)
        {
            YokeRollCalibrationDisplay?.Invoke(command);
        }

        public static void YokePitchCalibrationDisplaySend(int command)
        {
            YokePitchCalibrationDisplay?.Invoke(command);
        }

        public static void RudderYawCalibrationDisplaySend(int command)
        {
            RudderYawCalibrationDisplay?.Invoke(command);
        }

        public static void RudderLeftCalibrationDisplaySend(int command)
        {
            RudderLeftCalibrationDisplay?.Invoke(command);
        }

        public static void RudderRightCalibrationDisplaySend(int command)
        {
            RudderRightCalibrationDisplay?.Invoke(command);
        }

        public static void ELTLightSwitchSend(int command)
        {
            ELTLightSwitch?.Invoke(command);
        }

        public static void XFDLightSwitchSend(int command)
        {
            XFDLightSwitch?.Invoke(command);
        }

        public static void CircuitBreakerPanelLightSwitchSend(int command)
        {
            CircuitBreakerPanelLightSwitch?.Invoke(command);
        }

        public static void AudioPanelLightSwitchSend(int command)
        {
            AudioPanelLightSwitch?.Invoke(command);
        }

        /// <summary>
        /// HobbsMeterSwitchSend raises the event named HobbsMeterStatusSwitch; the names differ,
        /// but they are the pair.
        /// </summary>
        public static void HobbsMeterSwitchSend(int command)
        {
            HobbsMeterStatusSwitch?.Invoke(command);
        }

        public static void IGP152SwitchSend(int command)
        {
            IGP152Switch?.Invoke(command);
        }

        public static void IGP152SwitchCommandSend(string switchName)
        {
            IGP152SwitchCommand?.Invoke(switchName);
        }

        public static void XFDVersionSelectionSend(string command)
        {
            XFDVersionSelection?.Invoke(command);
        }

        public static void XFDENTCalibrationSend(string command)
        {
            XFDENTCalibration?.Invoke(command);
        }

        public static void DisconnectAllDevicesSend(string command)
        {
            DisconnectAllDevices?.Invoke(command);
        }

        public static void TRWSensitivityValueSend(int value)
        {
            TRWSensitivityValue?.Invoke(value);
        }

        public static void AcquireControllerStateSend(string command)
        {
            AcquireControllerState?.Invoke(command);
        }

        public static void YOKTrimControlSend(string command)
        {
            YOKTrimControl?.Invoke(command);
        }

        public static void TRWCalibrationValueSend(string command, int value)
        {
            TRWCalibrationValue?.Invoke(command, value);
        }

        public static void TRWCalibrationSend(string command)
        {
            TRWCalibration?.Invoke(command);
        }

        public static void AvionicsLightsSend(int avionicsState)
        {
            AvionicsLights?.Invoke(avionicsState);
        }

        public static void FLPCalibrationValueSend(string command, int value)
        {
            FLPCalibrationValue?.Invoke(command, value);
        }

        public static void FLPCalibrationSend(string command)
        {
            FLPCalibration?.Invoke(command);
        }

        public static void ThrottleCalibrationSend(string command)
        {
            ThrottleCalibration?.Invoke(command);
        }

        public static void THRCalibrationValueSend(string command, int value)
        {
            THRCalibrationValue?.Invoke(command, value);
        }

        /// <summary>
        /// Despite the name, this performs no check of its own: it raises FlapState with the value
        /// unchanged.
        /// </summary>
        public static void FlapStateChecker(float flapState)
        {
            FlapState?.Invoke(flapState);
        }

        public static void RudderCalibrationValueSend(string command, int value)
        {
            RudderCalibrationValue?.Invoke(command, value);
        }

        public static void RudderCalibrationSend(string command)
        {
            RudderCalibration?.Invoke(command);
        }

        public static void YokeCalibrationValueSend(string command, int value)
        {
            YokeCalibrationValue?.Invoke(command, value);
        }

        public static void YokeCalibrationSend(string command)
        {
            YokeCalibration?.Invoke(command);
        }

        public static void ConnectDeviceSend(string command, int value)
        {
            ConnectDevice?.Invoke(command, value);
        }

        public static void MSFSCommandSend(string command, uint data)
        {
            MSFSCommand?.Invoke(command, data);
        }

        /// <summary>
        /// flightSimChecker raises FlightSim, while flightSimVerify raises FlightSimAcquire, so the
        /// same string reaches different handler sets depending on which method is used.
        /// </summary>
        public static void flightSimChecker(string flightSim)
        {
            FlightSim?.Invoke(flightSim);
        }

        public static void flightSimVerify(string flightSim)
        {
            FlightSimAcquire?.Invoke(flightSim);
        }

        public static void HBMStateChecker(int hbmState)
        {
            HBMState?.Invoke(hbmState);
        }

        public static void ELTStateChecker(int eltState)
        {
            ELTState?.Invoke(eltState);
        }

        public static void CrashStateChecker(int crashState)
        {
            CrashState?.Invoke(crashState);
        }


        public static void SendCommand(string command)
        {
            CommandReceived?.Invoke(command);
        }

        public static void SendCommand2(float command, string data)
        {
            CommandReceived2?.Invoke(command, data);
        }

        public static void SendCommand3(float command, string data)
        {
            CommandReceived3?.Invoke(command, data);
        }

        public static void SendCommand4(float command, string data)
        {
            CommandReceived4?.Invoke(command, data);
        }

        public static void TrimDirectionSend(string data)
        {
            TrimDirection?.Invoke(data);
        }

        public static void SendCommand6(int data)
        {
            CommandReceived6?.Invoke(data);
        }

        public static void XFDSwapSend(int data)
        {
            Debug.WriteLine("DebugDebug");

            // GetInvocationList returns a new array of the handlers attached at this moment, or
            // null when there are none, in which case the ?? makes the logged count 0.
            // Debug.WriteLine is compiled only in DEBUG builds, but this line still runs in
            // release builds.
            var subscribers = XFDSwap?.GetInvocationList();
            Debug.WriteLine($"Subscribers count: {subscribers?.Length ?? 0}");

            XFDSwap?.Invoke(data);
        }

        public static void CompassValueSend(int data)
        {
            CompassValue?.Invoke(data);
        }

        public static void LogEntrySend(string name, string data)
        {
            LogEntry?.Invoke(name, data);
        }


        /// <summary>
        /// Takes a value but raises no event and stores nothing. FlightSim subscribers are reached
        /// only through flightSimChecker.
        /// </summary>
        public static void FlightSimSet(string value)
        {
        }

        /// <summary>
        /// The grid methods end in Set, but like the other senders they only raise MoveGrid,
        /// RotateGrid or SaveGridPosition and keep no position themselves.
        /// </summary>
        public static void MoveGridSet(string value)
        {
            MoveGrid?.Invoke(value);
        }

        public static void RotateGridSet(string value)
        {
            RotateGrid?.Invoke(value);
        }

        public static void SaveGridPositionSet(string value)
        {
            SaveGridPosition?.Invoke(value);
        }
    }
}
