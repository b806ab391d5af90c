/*
 * Connects a serial breaker panel to the flight simulator in both directions. Panel messages
 * arrive as JSON in ProcessMessage and go to Handle, which turns each control name into simulator
 * calculator code, checklist updates and bridge notifications. Simulator breaker events come back
 * through the update handlers, which set or clear one bit in a shared pattern that SendCommand
 * writes to the port as a binary string. The per-breaker float fields are the state both paths
 * share: Handle flips them on presses, the update handlers overwrite them with simulator values,
 * and BroadcastBreakerOffCount reports how many are 0. The flightSim value chooses between two
 * command sets, and OnDeviceConnected has to run before anything flows, because it opens the port
 * and attaches every handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using WASimCommander.CLI.Client;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenneRia.DeviceHandler;
using static RenneRia.MainWindow;

namespace RenneRia
{
    /// <summary>
    /// One instance serves one panel device. The constructor ties it to that device's connect and
    /// disconnect events, so the port follows the device for as long as the handler lives.
    /// </summary>
    public class BRK_172 : DeviceHandler.BaseSerialHandler
    {
        /// <summary>
        /// Only index 1 of each array is ever written. ProcessMessage stores the last received
        /// button name and state there before passing them to Handle.
        /// </summary>
        private string[] Button_Name = new string[2];
        private string[] Button_State = new string[2];
        private Device _device;
        private MainWindow _mainWindow;
        /// <summary>
        /// Set and cleared only by OnBreakerCalibration. While it is true, Handle reports each
        /// press to the bridge and returns before sending anything to the simulator.
        /// </summary>
        private bool _calibrationActive = false;

        /// <summary>
        /// Holds either "2020" or "2024". flightSimCheck ignores every other value, so the default
        /// "2024" stays until a bridge message names the other version.
        /// </summary>
        private string flightSim = "2024";
        /// <summary>
        /// Last pattern written to the panel, where breaker position p occupies bit p - 1. It
        /// starts at 0, so every lamp bit is clear until the first update or press arrives.
        /// </summary>
        private uint number = 0;
        private List<string> switches = new List<string>
{
    "SW1", "SW2", "SW3", "SW4", "SW5", "SW6", "SW7", "SW8", "SW9", "SW10",
    "SW11", "SW12", "SW13", "SW14", "SW15", "SW16", "SW17", "SW18", "SW19", "SW20",
    "SW21", "SW22", "SW23", "SW24", "SW25", "SW26", "SW27", "SW28", "SW29", "SW30",
    "SW31", "SW32", "SW33"
};
        /// <summary>
        /// Latch for AcquireOnRestart, so that only one Acquire is sent each time the game-time
        /// value rises to 10 or more.
        /// </summary>
        private bool hasAcquired = false;

        float dimvalue = 0;
        /// <summary>
        /// Each breaker field read by BroadcastBreakerOffCount holds the last known state, 1 for on
        /// and 0 for off. A simulator event can also store some other integer here, which the
        /// toggle cases then treat as off.
        /// </summary>
        float fWarn = 0;
        float fFuelPump = 0;
        float fLandingLights = 0;
        float fBeaconLights = 0;
        float fNavLights = 0;
        float fTaxiLights = 0;
        float fStrobeLights = 0;
        float fPFD = 0;
        float fPFD2 = 0;
        float fMFD = 0;
        float fFIS = 0;
        float fFlaps = 0;
        float fAvn1 = 0;
        float fAvn2 = 0;
        float fAHRS = 0;
        float fADC = 0;
        float fAHRS2 = 0;
        float fADC2 = 0;
        float fXPNDR = 0;
        float fAltField = 0;
        float fCabinLights = 0;
        float fPanelLights = 0;
        float fNav2 = 0;
        float fNAV1ENG1 = 0;
        float fNAV1ENG2 = 0;
        float fSTDBY_IND_LTS = 0;
        float fSTDBY_BATT = 0;
        float fNav1Eng1 = 0;
        float fNav1Eng2 = 0;
        float ffADFADC = 0;
        float fADF = 0;
        float fCOMM1 = 0;
        float fCOMM2 = 0;
        float fPitotHeat = 0;
        float fAudio = 0;
        float fAutoPilot = 0;
        float Game = 0;
        /// <summary>
        /// When this equals 1, SendCommand replaces the stored pattern with all 32 bits set and
        /// skips the off-count broadcast.
        /// </summary>
        float CrashValue = 0;
        /// <summary>
        /// Scratch values for SendCommand. Because they are fields, they keep their last contents
        /// between calls, but nothing outside SendCommand reads them.
        /// </summary>
        string jsonString;
        uint result;
        uint mask;
        string binary;
        /// <summary>
        /// Last value received from OnAltStaticChanged. The 2020 branch of the ALT_STAT case
        /// compares it with 1 and with 0 to decide whether to send a toggle.
        /// </summary>
        int altValue;

        /// <summary>
        /// The base class receives the port name. The device events are attached first, and then
        /// the current COMPort decides which handler runs right away: a present device is opened at
        /// once, and an absent one is reported as disconnected.
        /// </summary>
        public BRK_172(Device device, MainWindow mainWindow) : base(device.COMPort)
        {
            _device = device;
            _mainWindow = mainWindow;

            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;

            // Both branches send a connection status to the bridge, so listeners learn the device
            // state as soon as the handler is constructed.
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
        /// Opens the port, asks the panel for its switch states, and subscribes to simulator
        /// breaker events. Each handler is removed before it is added, so a repeated connect keeps
        /// one subscription per event.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            ReinitializePort(comPort);
            CommandBridge.DeviceConnectionStatusSend("BRK-STD", true);
            SendCommandToPort("Acquire");

            CommandBridge.BreakerCalibration -= OnBreakerCalibration;
            CommandBridge.BreakerCalibration += OnBreakerCalibration;
            WASim.Instance.OnGameTimeChanged -= AcquireOnRestart;
            WASim.Instance.OnGameTimeChanged += AcquireOnRestart;
            WASim.Instance.OnBreakerAltFldChanged -= AltFieldUpdate;
            WASim.Instance.OnBreakerAltFldChanged += AltFieldUpdate;
            WASim.Instance.OnBreakerWarnChanged -= WarnUpdate;
            WASim.Instance.OnBreakerWarnChanged += WarnUpdate;
            WASim.Instance.OnBreakerFuelPumpChanged -= FuelPumpUpdate;
            WASim.Instance.OnBreakerFuelPumpChanged += FuelPumpUpdate;
            WASim.Instance.OnBreakerBcnLtChanged -= BeaconLightsUpdate;
            WASim.Instance.OnBreakerBcnLtChanged += BeaconLightsUpdate;
            WASim.Instance.OnBreakerLandLtChanged -= LandingLightsUpdate;
            WASim.Instance.OnBreakerLandLtChanged += LandingLightsUpdate;
            WASim.Instance.OnBreakerLtsPwrChanged -= CabinLightsUpdate;
            WASim.Instance.OnBreakerLtsPwrChanged += CabinLightsUpdate;
            WASim.Instance.OnBreakerFlapChanged -= FlapsUpdate;
            WASim.Instance.OnBreakerFlapChanged += FlapsUpdate;
            WASim.Instance.OnBreakerAvn1Changed -= Avn1Update;
            WASim.Instance.OnBreakerAvn1Changed += Avn1Update;
            WASim.Instance.OnBreakerPitotHeatChanged -= PitotHeatUpdate;
            WASim.Instance.OnBreakerPitotHeatChanged += PitotHeatUpdate;
            WASim.Instance.OnBreakerNavLtsChanged -= NavLightsUpdate;
            WASim.Instance.OnBreakerNavLtsChanged += NavLightsUpdate;
            WASim.Instance.OnBreakerRecogChanged -= TaxiLightsUpdate;
            WASim.Instance.OnBreakerRecogChanged += TaxiLightsUpdate;
            WASim.Instance.OnBreakerStrobeLtsChanged -= StrobeLightsUpdate;
            WASim.Instance.OnBreakerStrobeLtsChanged += StrobeLightsUpdate;
            WASim.Instance.OnBreakerPanelsLtsChanged -= PanelLightsUpdate;
            WASim.Instance.OnBreakerPanelsLtsChanged += PanelLightsUpdate;
            WASim.Instance.OnBreakerAvn2Changed -= Avn2Update;
            WASim.Instance.OnBreakerAvn2Changed += Avn2Update;
            WASim.Instance.OnBreakerEssPfdChanged -= PFDUpdate;
            WASim.Instance.OnBreakerEssPfdChanged += PFDUpdate;
            WASim.Instance.OnBreakerEssAdcChanged -= ADCUpdate;
            WASim.Instance.OnBreakerEssAdcChanged += ADCUpdate;
            WASim.Instance.OnBreakerEssNav1Changed -= NAV1ENG1Update;
            WASim.Instance.OnBreakerEssNav1Changed += NAV1ENG1Update;
            WASim.Instance.OnBreakerEssComm1Changed -= COMM1Update;
            WASim.Instance.OnBreakerEssComm1Changed += COMM1Update;
            WASim.Instance.OnBreakerEssStbyIndChanged -= STDBY_IND_LTSUpdate;
            WASim.Instance.OnBreakerEssStbyIndChanged += STDBY_IND_LTSUpdate;
            WASim.Instance.OnBreakerEssStbyBattChanged -= STDBY_BATTUpdate;
            WASim.Instance.OnBreakerEssStbyBattChanged += STDBY_BATTUpdate;
            WASim.Instance.OnBreakerAvn1PfdChanged -= PFD2Update;
            WASim.Instance.OnBreakerAvn1PfdChanged += PFD2Update;
            WASim.Instance.OnBreakerAvn1AdcChanged -= ADC2Update;
            WASim.Instance.OnBreakerAvn1AdcChanged += ADC2Update;
            WASim.Instance.OnBreakerAvn1Nav1Changed -= NAV1ENG2Update;
            WASim.Instance.OnBreakerAvn1Nav1Changed += NAV1ENG2Update;
            WASim.Instance.OnBreakerAvn1FisChanged -= FISUpdate;
            WASim.Instance.OnBreakerAvn1FisChanged += FISUpdate;
            WASim.Instance.OnBreakerAvn2MfdChanged -= MFDUpdate;
            WASim.Instance.OnBreakerAvn2MfdChanged += MFDUpdate;
            WASim.Instance.OnBreakerXpndrChanged -= XPNDRUpdate;
            WASim.Instance.OnBreakerXpndrChanged += XPNDRUpdate;
            WASim.Instance.OnBreakerAvn2Nav2Changed -= Nav2Update;
            WASim.Instance.OnBreakerAvn2Nav2Changed += Nav2Update;
            WASim.Instance.OnBreakerAvn2Comm2Changed -= COMM2Update;
            WASim.Instance.OnBreakerAvn2Comm2Changed += COMM2Update;
            WASim.Instance.OnBreakerAvn2AudioChanged -= AudioUpdate;
            WASim.Instance.OnBreakerAvn2AudioChanged += AudioUpdate;
            WASim.Instance.OnBreakerAvn2AutopilotChanged -= AutoPilotUpdate;
            WASim.Instance.OnBreakerAvn2AutopilotChanged += AutoPilotUpdate;
            WASim.Instance.OnAltStaticChanged -= AltStaticChange;
            WASim.Instance.OnAltStaticChanged += AltStaticChange;
            // Called only after every simulator handler is attached, so any events it raises reach
            // all of them and can bring the panel lamps in line with the simulator.
            WASim.Instance.RetriggerEvents();
            // These bridge subscriptions are also removed before they are added.
            CommandBridge.AcquireControllerState -= acquireBRKState;
            CommandBridge.AcquireControllerState += acquireBRKState;
            CommandBridge.FlightSim -= flightSimCheck;
            CommandBridge.FlightSim += flightSimCheck;
        }

        /// <summary>
        /// Attaches the same simulator handlers as OnDeviceConnected and then calls
        /// RetriggerEvents. It does not reopen the port, send a connection status or touch the
        /// bridge subscriptions.
        /// </summary>
        public void acquireGameBRKState()
        {
            WASim.Instance.OnGameTimeChanged += AcquireOnRestart;
            WASim.Instance.OnBreakerAltFldChanged += AltFieldUpdate;
            WASim.Instance.OnBreakerWarnChanged += WarnUpdate;
            WASim.Instance.OnBreakerFuelPumpChanged += FuelPumpUpdate;
            WASim.Instance.OnBreakerBcnLtChanged += BeaconLightsUpdate;
            WASim.Instance.OnBreakerLandLtChanged += LandingLightsUpdate;
            WASim.Instance.OnBreakerLtsPwrChanged += CabinLightsUpdate;
            WASim.Instance.OnBreakerFlapChanged += FlapsUpdate;
            WASim.Instance.OnBreakerAvn1Changed += Avn1Update;
            WASim.Instance.OnBreakerPitotHeatChanged += PitotHeatUpdate;
            WASim.Instance.OnBreakerNavLtsChanged += NavLightsUpdate;
            WASim.Instance.OnBreakerRecogChanged += TaxiLightsUpdate;
            WASim.Instance.OnBreakerStrobeLtsChanged += StrobeLightsUpdate;
            WASim.Instance.OnBreakerPanelsLtsChanged += PanelLightsUpdate;
            WASim.Instance.OnBreakerAvn2Changed += Avn2Update;
            WASim.Instance.OnBreakerEssPfdChanged += PFDUpdate;
            WASim.Instance.OnBreakerEssAdcChanged += ADCUpdate;
            WASim.Instance.OnBreakerEssNav1Changed += NAV1ENG1Update;
            WASim.Instance.OnBreakerEssComm1Changed += COMM1Update;
            WASim.Instance.OnBreakerEssStbyIndChanged += STDBY_IND_LTSUpdate;
            WASim.Instance.OnBreakerEssStbyBattChanged += STDBY_BATTUpdate;
            WASim.Instance.OnBreakerAvn1PfdChanged += PFD2Update;
            WASim.Instance.OnBreakerAvn1AdcChanged += ADC2Update;
            WASim.Instance.OnBreakerAvn1Nav1Changed += NAV1ENG2Update;
            WASim.Instance.OnBreakerAvn1FisChanged += FISUpdate;
            WASim.Instance.OnBreakerAvn2MfdChanged += MFDUpdate;
            WASim.Instance.OnBreakerXpndrChanged += XPNDRUpdate;
            WASim.Instance.OnBreakerAvn2Nav2Changed += Nav2Update;
            WASim.Instance.OnBreakerAvn2Comm2Changed += COMM2Update;
            WASim.Instance.OnBreakerAvn2AudioChanged += AudioUpdate;
            WASim.Instance.OnBreakerAvn2AutopilotChanged += AutoPilotUpdate;
            WASim.Instance.OnAltStaticChanged += AltStaticChange;

            WASim.Instance.RetriggerEvents();
        }

        /// <summary>
        /// Only the two exact command strings change the flag. Any other command leaves calibration
        /// mode as it was and logs nothing.
        /// </summary>
        private void OnBreakerCalibration(string command)
        {
            if (command == "CalibrationHasStarted")
            {
                _calibrationActive = true;
                Debug.WriteLine("BRK_172: calibration mode ON");
            }
            else if (command == "CalibrationHasEnded")
            {
                _calibrationActive = false;
                Debug.WriteLine("BRK_172: calibration mode OFF");
            }
        }

        private void CBPLightSwitch(int state)
        {
            if (state == 0)
            {
                for (int i = 1; i <= 32; i++)
                {



                    SendCommand(32, i);


                }
                
            }
            else if (state == 1)
            { 
            }
        }

        /// <summary>
        /// Any AcquireControllerState message sends Acquire to the panel. The data string is not
        /// read.
        /// </summary>
        private void acquireBRKState(string data)
        {
            SendCommandToPort("Acquire");
        }

        /// <summary>
        /// Game-time values below 10 re-arm the latch, and the first value of 10 or more after that
        /// sends one Acquire. The latch starts false, so the first value of 10 or more after
        /// construction also triggers.
        /// </summary>
        private void AcquireOnRestart(int data)
        {
            if (data < 10)
            {
                hasAcquired = false;
                Debug.WriteLine("Resetting acquisition state for BRK_172 due to data < 5");
            }

            // Example: the values 3, 12, 15, 4, 11 send Acquire at 12 and again at 11. The value
            // 15 is skipped because the latch is already set, and 4 re-arms it.
            if (!hasAcquired && data >= 10)
            {
                SendCommandToPort("Acquire");
                Debug.WriteLine("Acquiring BRK_172");
                CommandBridge.AcquireControllerStateSend("Acquire");
                hasAcquired = true;
            }
        }

        /// <summary>
        /// The false status is sent before the port is closed, so the bridge hears about the
        /// disconnect even when ClosePort throws. Such an exception is logged and not rethrown.
        /// </summary>
        private void OnDeviceDisconnected()
        {
            CommandBridge.DeviceConnectionStatusSend("BRK-STD", false);
            try
            {
                ClosePort();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error during device disconnection: " + ex.Message);
            }
        }

        /// <summary>
        /// Values other than "2020" and "2024" are still logged, but they leave flightSim
        /// unchanged.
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

            Debug.WriteLine(fsdata);
        }

        /// <summary>
        /// Only stores the value. Nothing goes to the panel or the simulator until the ALT_STAT
        /// case reads it on the next press.
        /// </summary>
        private void AltStaticChange(int value)
        {
            altValue = value;
        }

        /// <summary>
        /// Counts how many of the 31 breaker fields equal exactly 0 and sends that number to the
        /// bridge. Any other value, including an unexpected simulator value, counts as not off.
        /// Example: with fWarn and fFlaps at 0 and the other 29 at 1, the count is 2. fADF is
        /// included even though only the SW25 case changes it.
        /// </summary>
        private void BroadcastBreakerOffCount()
        {
            float[] values = {
                fWarn, fFuelPump, fAltField, fBeaconLights, fLandingLights, fCabinLights,
                fFlaps, fAvn1, fPitotHeat, fNavLights, fTaxiLights, fStrobeLights,
                fPanelLights, fAvn2, fPFD, fADC, fNAV1ENG1, fCOMM1, fSTDBY_IND_LTS,
                fSTDBY_BATT, fPFD2, fADC2, fNAV1ENG2, fFIS, fADF, fMFD, fXPNDR,
                fNav2, fCOMM2, fAudio, fAutoPilot
    };

            int count = System.Linq.Enumerable.Count(values, v => v == 0f);
            CommandBridge.SendBreakerOffCount(count);
        }

        /// <summary>
        /// Expects a JSON object with ButtonName and ButtonState keys. Blank or whitespace-only
        /// messages are dropped before parsing. Only JsonReaderException is caught here, so any
        /// other exception thrown while parsing or inside Handle reaches the caller.
        /// </summary>
        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                JObject json = JObject.Parse(message);

                // With ?.ToString(), a missing key gives null instead of throwing. A non-string
                // value, such as a number, is passed on as its text.
                Button_Name[1] = json["ButtonName"]?.ToString();
                Button_State[1] = json["ButtonState"]?.ToString();

                Handle(Button_Name[1], Button_State[1]);
            }
            catch (JsonReaderException ex)
            {
                Debug.WriteLine("Failed to parse JSON: " + ex.Message);
            }

        }

        /// <summary>
        /// Each update handler stores the simulator value, then lights the matching panel bit.
        /// Value 0 clears the bit. Value 1 sets it. Any other value makes SendCommand reset the
        /// whole pattern to 0.
        /// </summary>
        private void WarnUpdate(int value)
        {
            fWarn = value;
            SendCommand(1, value);
        }
        /// <summary>
        /// Like each handler in this group, its position number matches the SWn case of the same
        /// number in Handle, so a press and a simulator event address the same lamp bit.
        /// </summary>
        private void FuelPumpUpdate(int value)
        {
            fFuelPump = value;
            SendCommand(2, value);
        }
        private void AltFieldUpdate(int value)
        {
            fAltField = value;
            SendCommand(3, value);
        }
        private void BeaconLightsUpdate(int value)
        {
            fBeaconLights = value;
            SendCommand(4, value);
        }
        private void LandingLightsUpdate(int value)
        {
            fLandingLights = value;
            SendCommand(5, value);
        }
        private void CabinLightsUpdate(int value)
        {
            fCabinLights = value;
            SendCommand(6, value);
        }
        private void FlapsUpdate(int value)
        {
            fFlaps = value;
            SendCommand(7, value);
        }
        private void Avn1Update(int value)
        {
            fAvn1 = value;
            SendCommand(8, value);
        }
        private void PitotHeatUpdate(int value)
        {
            fPitotHeat = value;
            SendCommand(9, value);
        }
        private void NavLightsUpdate(int value)
        {
            fNavLights = value;
            SendCommand(10, value);
        }
        private void TaxiLightsUpdate(int value)
        {
            fTaxiLights = value;
            SendCommand(11, value);
        }
        private void StrobeLightsUpdate(int value)
        {
            fStrobeLights = value;
            SendCommand(12, value);
        }
        private void PanelLightsUpdate(int value)
        {
            fPanelLights = value;
            SendCommand(13, value);
        }
        private void Avn2Update(int value)
        {
            fAvn2 = value;
            SendCommand(14, value);
        }

        /// <summary>
        /// Positions 15 to 20 belong to the ESS events, 21 to 24 to the AVN1 sub-breakers, and 26
        /// to 31 to the AVN2 sub-breakers. No handler drives position 25.
        /// </summary>
        private void PFDUpdate(int value)
        {
            fPFD = value;
            SendCommand(15, value);
        }
        private void ADCUpdate(int value)
        {
            fADC = value;
            SendCommand(16, value);
        }
        private void NAV1ENG1Update(int value)
        {
            fNAV1ENG1 = value;
            SendCommand(17, value);
        }
        private void COMM1Update(int value)
        {
            fCOMM1 = value;
            SendCommand(18, value);
        }
        private void STDBY_IND_LTSUpdate(int value)
        {
            fSTDBY_IND_LTS = value;
            SendCommand(19, value);
        }
        private void STDBY_BATTUpdate(int value)
        {
            fSTDBY_BATT = value;
            SendCommand(20, value);
        }
        private void PFD2Update(int value)
        {
            fPFD2 = value;
            SendCommand(21, value);
        }
        private void ADC2Update(int value)
        {
            fADC2 = value;
            SendCommand(22, value);
        }
        private void NAV1ENG2Update(int value)
        {
            fNAV1ENG2 = value;
            SendCommand(23, value);
        }
        private void FISUpdate(int value)
        {
            fFIS = value;
            SendCommand(24, value);
        }
        /// <summary>
        /// The jump from 24 to 26 matches the SW26 case, which also writes position 26 for the MFD
        /// breaker.
        /// </summary>
        private void MFDUpdate(int value)
        {
            fMFD = value;
            SendCommand(26, value);
        }
        private void XPNDRUpdate(int value)
        {
            fXPNDR = value;
            SendCommand(27, value);
        }
        private void Nav2Update(int value)
        {
            fNav2 = value;
            SendCommand(28, value);
        }
        private void COMM2Update(int value)
        {
            fCOMM2 = value;
            SendCommand(29, value);
        }
        private void AudioUpdate(int value)
        {
            fAudio = value;
            SendCommand(30, value);
        }
        private void AutoPilotUpdate(int value)
        {
            fAutoPilot = value;
            SendCommand(31, value);
        }

        /// <summary>
        /// Positions are 1-based, and position p maps to bit p - 1 of number. Example: number 5
        /// (binary 101), position 2, state 1 gives 5 | 2 = 7. Then position 3, state 0 masks with
        /// ~4 and gives 7 &amp; ~4 = 3.
        /// </summary>
        private void SendCommand(int position, int state)
        {
            // On this path the off count is not broadcast, and the stored pattern becomes all
            // ones, so later updates start from that value.
            if (CrashValue == 1)
            {
                result = 0xFFFFFFFF;
            }
            else
            {
                result = 0;
                if (state == 0)
                {
                    // Create a mask to preserve bits not being altered
                    mask = ~(1u << (position - 1));
                    // The mask keeps every other bit as it is. Example: position 1 gives mask
                    // 0xFFFFFFFE, so only bit 0 is cleared.
                    result = number & mask;
                }
                else if (state == 1)
                {
                    // Set the bit
                    result = number | (1u << (position - 1));
                }

                number = result;
                // PadLeft only pads and never truncates, so positions above 30 produce a longer
                // string. Setting position 31 gives a 31-character string, and position 32 gives
                // 32 characters.
                binary = Convert.ToString(result, 2).PadLeft(30, '0');
                jsonString = JsonConvert.SerializeObject(binary);
                SendToPort(binary);
                // The broadcast follows the write, so the count already includes the field the
                // caller set just before calling SendCommand.
                BroadcastBreakerOffCount();
            }

            // On the CrashValue path these lines are the only write, storing and sending the
            // all-ones pattern as a 32-character string.
            number = result;
            binary = Convert.ToString(result, 2).PadLeft(30, '0');
            jsonString = JsonConvert.SerializeObject(binary);
            SendToPort(binary);
        }

        /// <summary>
        /// direction1 is the control name, and direction2 is its state text, where only the exact
        /// text "On" counts as on. Outside calibration the name selects a case, and a name with no
        /// matching case, including null, does nothing beyond the debug log.
        /// </summary>
        public void Handle(string direction1, string direction2)
        {
            Debug.WriteLine(direction1);

            // During calibration: magneto keys send their position index,
            // all other controls send their On/Off state value (0 or 1).
            if (_calibrationActive)
            {
                int value = (direction2 == "On") ? 1 : 0;

                if (direction1.StartsWith("KEY"))
                {
                    // Unknown KEY names, such as KEY6, fall to position 0, the same as KEY1.
                    int pos = direction1 switch
                    {
                        "KEY1" => 0,
                        "KEY2" => 1,
                        "KEY3" => 2,
                        "KEY4" => 3,
                        "KEY5" => 4,
                        _ => 0
                    };
                    Debug.WriteLine($"[Breaker Calibration] Magnetos position: {direction1} = {pos}");
                    CommandBridge.BreakerCalibrationValueSend(direction1, pos);
                }
                else
                {
                    Debug.WriteLine($"[Breaker Calibration] Control: {direction1} = {value}");
                    CommandBridge.BreakerCalibrationValueSend(direction1, value);
                }

                if (_calibrationActive) return;
            }

            switch (direction1)
            {
                // Under 2024 each switch position sends its own event, so the simulator state is
                // set directly. Under 2020 only a toggle exists, so it is sent conditionally: On
                // toggles only when altValue is 1, and any other state toggles only when altValue
                // is 0. A press that finds altValue at the other number sends nothing to the
                // simulator, but the checklist message still goes out.
                case "ALT_STAT":
                    if (direction2 == "On")
                    {
                        CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Alternate Static Air");

                        if (flightSim == "2024")
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:SAFETY_ALTERNATE_STATIC_AIR_OFF)");
                        else if (flightSim == "2020")
                            if (altValue == 1)
                                WASim.Instance.WASimClient.executeCalculatorCode($@"(>K:TOGGLE_ALTERNATE_STATIC) ");
                    }
                    else
                    {
                        CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Alternate Static Air");
                        
                        if (flightSim == "2024")
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:SAFETY_ALTERNATE_STATIC_AIR_ON)");
                        else if (flightSim == "2020")
                            if (altValue == 0)
                                WASim.Instance.WASimClient.executeCalculatorCode($@"(>K:TOGGLE_ALTERNATE_STATIC) ");
                    }
                    break;

                // Each key position sends the magneto value given by the leading number of its
                // calculator code, using a different event per simulator version. Only KEY2 marks
                // the Magnetos checklist item as set, and every other position unsets it. No lamp
                // bit is written for the keys.
                case "KEY1":
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Magnetos");
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode("3 (>K:MAGNETO_BOTH)");
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode("3 (>K:MAGNETO1_BOTH)");
                    break;
                case "KEY2":
                    CommandBridge.ChecklistCommandSend("CHECKLIST:SET:Magnetos");
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode("0 (>K:MAGNETO_OFF)");
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode("0 (>K:MAGNETO1_OFF)");
                    break;
                case "KEY3":
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Magnetos");
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>K:MAGNETO_RIGHT)");
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ENGINE_MAGNETO_1_Set)");
                    break;
                case "KEY4":
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Magnetos");
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode("2 (>K:MAGNETO_LEFT)");
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode("2 (>B:ENGINE_MAGNETO_1_Set)");
                    break;
                case "KEY5":
                    CommandBridge.ChecklistCommandSend("CHECKLIST:UNSET:Magnetos");
                    if (flightSim == "2020")
                        WASim.Instance.WASimClient.executeCalculatorCode("4 (>K:MAGNETO_START)");
                    else if (flightSim == "2024")
                        WASim.Instance.WASimClient.executeCalculatorCode("4 (>B:ENGINE_MAGNETO_1_Set)");
                    break;

                // Every SWn case follows this pattern. The stored field picks the direction: the
                // OFF event goes out when the field is 1, and the ON event goes out otherwise,
                // including when the field holds an unexpected value. The field is then flipped at
                // once and the bridge hears the new state. Under 2020 the lamp bit is written
                // here, while under 2024 it is left to the matching simulator update event.
                case "SW1":
                    if (fWarn == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_WARN_OFF)");
                        fWarn = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_WARN_ON)");
                        fWarn = 1;
                    }
                    // The flag is sent after the flip, so true means the breaker is now on.
                    CommandBridge.RaiseBreakerToggled("SW1", fWarn == 1f);

                    // Example: under 2020 with fWarn at 0, the press sends the ON event, fWarn
                    // becomes 1, and SendCommand(1, 1) sets bit 0.
                    if (flightSim == "2020")
                        SendCommand(1, (int)fWarn);
                    break;
                case "SW2":
                    if (fFuelPump == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FUELPUMP_OFF)");
                        fFuelPump = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FUELPUMP_ON)");
                        fFuelPump = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW2", fFuelPump == 1f);

                    if (flightSim == "2020")
                        SendCommand(2, (int)fFuelPump);
                    break;
                case "SW3":
                    if (fAltField == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ALT_FLD_OFF)");
                        fAltField = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ALT_FLD_ON)");
                        fAltField = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW3", fAltField == 1f);

                    if (flightSim == "2020")
                        SendCommand(3, (int)fAltField);
                    break;
                case "SW4":
                    if (fBeaconLights == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_BCN_LT_OFF)");
                        fBeaconLights = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_BCN_LT_ON)");
                        fBeaconLights = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW4", fBeaconLights == 1f);

                    if (flightSim == "2020")
                        SendCommand(4, (int)fBeaconLights);
                    break;
                case "SW5":
                    if (fLandingLights == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_LAND_LT_OFF)");
                        fLandingLights = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_LAND_LT_ON)");
                        fLandingLights = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW5", fLandingLights == 1f);

                    if (flightSim == "2020")
                        SendCommand(5, (int)fLandingLights);
                    break;
                case "SW6":
                    if (fCabinLights == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_LTS_PWR_OFF)");
                        fCabinLights = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_LTS_PWR_ON)");
                        fCabinLights = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW6", fCabinLights == 1f);

                    if (flightSim == "2020")
                        SendCommand(6, (int)fCabinLights);
                    break;
                case "SW7":
                    if (fFlaps == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FLAP_OFF)");
                        fFlaps = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FLAP_ON)");
                        fFlaps = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW7", fFlaps == 1f);

                    if (flightSim == "2020")
                        SendCommand(7, (int)fFlaps);
                    break;
                case "SW8":
                    if (fAvn1 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_OFF)");
                        fAvn1 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_ON)");
                        fAvn1 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW8", fAvn1 == 1f);

                    if (flightSim == "2020")
                        SendCommand(8, (int)fAvn1);
                    break;
                case "SW9":
                    if (fPitotHeat == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_PITOT_HEAT_OFF)");
                        fPitotHeat = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_PITOT_HEAT_ON)");
                        fPitotHeat = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW9", fPitotHeat == 1f);

                    if (flightSim == "2020")
                        SendCommand(9, (int)fPitotHeat);
                    break;
                case "SW10":
                    if (fNavLights == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_NAV_LTS_OFF)");
                        fNavLights = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_NAV_LTS_ON)");
                        fNavLights = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW10", fNavLights == 1f);

                    if (flightSim == "2020")
                        SendCommand(10, (int)fNavLights);
                    break;
                case "SW11":
                    if (fTaxiLights == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_RECOG_OFF)");
                        fTaxiLights = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_RECOG_ON)"); 
                        fTaxiLights = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW11", fTaxiLights == 1f);

                    if (flightSim == "2020")
                        SendCommand(11, (int)fTaxiLights);
                    break;
                case "SW12":
                    if (fStrobeLights == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_STROBE_LTS_OFF)");
                        fStrobeLights = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_STROBE_LTS_ON)");
                        fStrobeLights = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW12", fStrobeLights == 1f);

                    if (flightSim == "2020")
                        SendCommand(12, (int)fStrobeLights);
                    break;
                case "SW13":
                    if (fPanelLights == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_PANELS_LTS_OFF)");
                        fPanelLights = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_PANELS_LTS_ON)");
                        fPanelLights = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW13", fPanelLights == 1f);

                    if (flightSim == "2020")
                        SendCommand(13, (int)fPanelLights);
                    break;
                case "SW14":
                    if (fAvn2 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_OFF)");
                        fAvn2 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_ON)");
                        fAvn2 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW14", fAvn2 == 1f);

                    if (flightSim == "2020")
                        SendCommand(14, (int)fAvn2);
                    break;
                case "SW15":
                    if (fPFD == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_PFD_OFF)");
                        fPFD = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_PFD_ON)");
                        fPFD = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW15", fPFD == 1f);

                    if (flightSim == "2020")
                        SendCommand(15, (int)fPFD);
                    break;
                case "SW16":
                    if (fADC == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_ADC_OFF)");
                        fADC = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_ADC_ON)");
                        fADC = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW16", fADC == 1f);

                    if (flightSim == "2020")
                        SendCommand(16, (int)fADC);
                    break;

                // Positions 15 to 20 send the ESS breaker events and use the same bit positions as
                // PFDUpdate through STDBY_BATTUpdate.
                case "SW17":
                    if (fNAV1ENG1 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_NAV1_OFF)");
                        fNAV1ENG1 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_NAV1_ON)");
                        fNAV1ENG1 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW17", fNAV1ENG1 == 1f);

                    if (flightSim == "2020")
                        SendCommand(17, (int)fNAV1ENG1);
                    break;
                case "SW18":
                    if (fCOMM1 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_COMM1_OFF)");
                        fCOMM1 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_COMM1_ON)");
                        fCOMM1 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW18", fCOMM1 == 1f);

                    if (flightSim == "2020")
                        SendCommand(18, (int)fCOMM1);
                    break;
                case "SW19":
                    if (fSTDBY_IND_LTS == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_STBY_IND_OFF)");
                        fSTDBY_IND_LTS = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_STBY_IND_ON)");
                        fSTDBY_IND_LTS = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW19", fSTDBY_IND_LTS == 1f);

                    if (flightSim == "2020")
                        SendCommand(19, (int)fSTDBY_IND_LTS);
                    break;
                case "SW20":
                    if (fSTDBY_BATT == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_STBY_BATT_OFF)");
                        fSTDBY_BATT = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ESS_STBY_BATT_ON)");
                        fSTDBY_BATT = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW20", fSTDBY_BATT == 1f);

                    if (flightSim == "2020")
                        SendCommand(20, (int)fSTDBY_BATT);
                    break;
                // Positions 21 to 24 send the AVN1 sub-breaker events and pair with PFD2Update
                // through FISUpdate.
                case "SW21":
                    if (fPFD2 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_PFD_OFF)");
                        fPFD2 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_PFD_ON)");
                        fPFD2 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW21", fPFD2 == 1f);

                    if (flightSim == "2020")
                        SendCommand(21, (int)fPFD2);
                    break;
                case "SW22":
                    if (fADC2 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_ADC_OFF)");
                        fADC2 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_ADC_ON)");
                        fADC2 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW22", fADC2 == 1f);

                    if (flightSim == "2020")
                        SendCommand(22, (int)fADC2);
                    break;
                case "SW23":
                    if (fNAV1ENG2 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_NAV1_OFF)");
                        fNAV1ENG2 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_NAV1_ON)");
                        fNAV1ENG2 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW23", fNAV1ENG2 == 1f);

                    if (flightSim == "2020")
                        SendCommand(23, (int)fNAV1ENG2);
                    break;
                case "SW24":
                    if (fFIS == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_FIS_OFF)");
                        fFIS = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN1_FIS_ON)");
                        fFIS = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW24", fFIS == 1f);

                    if (flightSim == "2020")
                        SendCommand(24, (int)fFIS);
                    break;
                // No simulator code is sent for this position, and no update handler writes fADF
                // or bit 24. Under 2024 that bit therefore stays as it was, and fADF changes only
                // here.
                case "SW25":
                    if (fADF == 1)
                    {
                        fADF = 0;
                    }
                    else
                    {
                        fADF = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW25", fADF == 1f);

                    if (flightSim == "2020")
                        SendCommand(25, (int)fADF);
                    break;
                // Bit 25 here is also the bit that MFDUpdate writes, so a press under 2020 and a
                // later simulator event agree on one lamp.
                case "SW26":
                    if (fMFD == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_MDF_OFF)");
                        fMFD = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_MDF_ON)");
                        fMFD = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW26", fMFD == 1f);

                    if (flightSim == "2020")
                        SendCommand(26, (int)fMFD);
                    break;
                case "SW27":
                    if (fXPNDR == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_XPNDR_OFF)");
                        fXPNDR = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_XPNDR_ON)");
                        fXPNDR = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW27", fXPNDR == 1f);

                    if (flightSim == "2020")
                        SendCommand(27, (int)fXPNDR);
                    break;
                case "SW28":
                    if (fNav2 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_NAV2_OFF)");
                        fNav2 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_NAV2_ON)");
                        fNav2 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW28", fNav2 == 1f);

                    if (flightSim == "2020")
                        SendCommand(28, (int)fNav2);
                    break;
                case "SW29":
                    if (fCOMM2 == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_COMM2_OFF)");
                        fCOMM2 = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_COMM2_ON)");
                        fCOMM2 = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW29", fCOMM2 == 1f);

                    if (flightSim == "2020")
                        SendCommand(29, (int)fCOMM2);
                    break;
                case "SW30":
                    if (fAudio == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_AUDIO_OFF)");
                        fAudio = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_AUDIO_ON)");
                        fAudio = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW30", fAudio == 1f);

                    if (flightSim == "2020")
                        SendCommand(30, (int)fAudio);
                    break;
                // Position 31 maps to bit 30, so lighting it makes the binary string 31 characters
                // long.
                case "SW31":
                    if (fAutoPilot == 1)
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_AUTOPILOT_OFF)");
                        fAutoPilot = 0;
                    }
                    else
                    {
                        WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVN2_AUTOPILOT_ON)");
                        fAutoPilot = 1;
                    }
                    CommandBridge.RaiseBreakerToggled("SW31", fAutoPilot == 1f);

                    // Unlike the other breakers, this sends under both simulator versions, so
                    // under 2024 the AutoPilotUpdate event that follows writes bit 31 again.
                    SendCommand(31, (int)fAutoPilot);
                    break;

            }
        }

    }
}
