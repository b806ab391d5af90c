/*
 * Bridges a breaker-and-switch panel on a serial port with the simulator through WASim. Sim-side
 * breaker events flow through nine update handlers into SendCommand, which keeps a 9-bit pattern
 * in number and sends it to the device as an IGP152 string. Device messages go the other way:
 * ProcessMessage parses ButtonName and ButtonState, and Handle turns them into calculator code
 * strings, using the cached breaker values to pick the on or off event. Handlers are attached on
 * each connect, after ReinitializePort and the Acquire command, and RetriggerEvents is called last
 * so any events it raises reach them.
 */
namespace RenneRia
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RenneRia.DeviceHandler;
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Threading.Tasks;
    using System.Windows;

    /// <summary>
    /// Serial port handling comes from BaseSerialHandler: received lines arrive through the
    /// ProcessMessage override, and output goes out through SendToPort and SendCommandToPort.
    /// </summary>
    public class IGP_152 : BaseSerialHandler
    {
        private Device _device;
        private MainWindow _mainWindow;

        private float dimvalue;
        private float fBeaconLights, fStrobeLights, fFlaps, fAltField, fCabinLights, fWarning, fElecBus1, fElecBus2;
        /// <summary>
        /// Last value each breaker handler received from WASim, one field per breaker. Handle reads
        /// them to decide whether a panel press sends the ON or the OFF event, so they must follow
        /// the sim; values other than 0 and 1 are stored but match neither branch there.
        /// </summary>
        private int cbnValue, flpValue, instValue, bus1Value, bus2Value, turnValue, instLtsValue, warnValue, altFldValue;

        /// <summary>
        /// Only element 1 of each array is written and read; it holds the ButtonName and
        /// ButtonState of the message being processed.
        /// </summary>
        private string[] Button_Name = new string[2];
        private string[] Button_State = new string[2];

        private int[] counter = new int[6];
        /// <summary>
        /// Bit pattern of the nine breaker indicators; bit (position - 1) is 1 when that breaker is
        /// on. It starts at 0, only SendCommand changes it, and it is kept across reconnects.
        /// </summary>
        private uint number = 0;
        /// <summary>
        /// Holds the last value passed to ReceiveCommand.
        /// </summary>
        int IGP152 = 0;

        /// <summary>
        /// Working fields for SendCommand; they keep the values from the most recent call.
        /// </summary>
        private uint result, mask;
        private string binary, jsonString;

        /// <summary>
        /// Device events are subscribed here once per instance. The first call to OnDeviceConnected
        /// or OnDeviceDisconnected depends only on whether device.COMPort is empty when the handler
        /// is built.
        /// </summary>
        public IGP_152(Device device, MainWindow mainWindow) : base(device.COMPort)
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
        /// Runs on every connect, including the first one from the constructor. Each event is
        /// unsubscribed before it is subscribed, so repeated connects leave one copy of each
        /// handler on CommandBridge and on the WASim singleton.
        /// </summary>
        private void OnDeviceConnected(string comPort)
        {
            // Reinitialize serial port when device connects
            ReinitializePort(comPort);
            SendCommandToPort("Acquire");
            Debug.WriteLine($"IGP_152 Connected on port: " + comPort);
            CommandBridge.IGP152Switch -= ReceiveCommand;
            CommandBridge.IGP152Switch += ReceiveCommand;

            // Each breaker event has its own handler, which maps it to a fixed bit position, from
            // 1 for cabin lights to 9 for the alternator field.
            WASim.Instance.OnLineBreakerCbnChanged -= CabinLightsUpdate;
            WASim.Instance.OnLineBreakerCbnChanged += CabinLightsUpdate;
            WASim.Instance.OnLineBreakerFlpChanged -= FlapsUpdate;
            WASim.Instance.OnLineBreakerFlpChanged += FlapsUpdate;
            WASim.Instance.OnLineBreakerInstChanged -= InstrumentsUpdate;
            WASim.Instance.OnLineBreakerInstChanged += InstrumentsUpdate;
            WASim.Instance.OnLineBreakerBus1Changed -= Bus1Update;
            WASim.Instance.OnLineBreakerBus1Changed += Bus1Update;
            WASim.Instance.OnLineBreakerBus2Changed -= Bus2Update;
            WASim.Instance.OnLineBreakerBus2Changed += Bus2Update;
            WASim.Instance.OnLineBreakerTurnChanged -= TurnUpdate;
            WASim.Instance.OnLineBreakerTurnChanged += TurnUpdate;
            WASim.Instance.OnLineBreakerInstLtsChanged -= InstLightsUpdate;
            WASim.Instance.OnLineBreakerInstLtsChanged += InstLightsUpdate;
            WASim.Instance.OnLineBreakerWarnChanged -= WarningUpdate;
            WASim.Instance.OnLineBreakerWarnChanged += WarningUpdate;
            WASim.Instance.OnLineBreakerAltFldChanged -= AltFieldUpdate;
            WASim.Instance.OnLineBreakerAltFldChanged += AltFieldUpdate;

            // Retrigger all events
            WASim.Instance.RetriggerEvents();
        }

        /// <summary>
        /// Any exception from ClosePort is swallowed, so the disconnect event raiser never sees an
        /// error. Subscriptions made on connect stay in place while the device is disconnected.
        /// </summary>
        private void OnDeviceDisconnected()
        {
            try
            {
                ClosePort();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Device-to-sim path. Blank messages, and every message while BreakerPanelMode is 0, are
        /// dropped before parsing, so in that mode switch presses have no effect on the sim while
        /// sim-to-device updates continue.
        /// </summary>
        protected override void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return; // nothing to do

            

            if (RenneRia.Properties.Settings.Default.BreakerPanelMode == 0)
            {
                return;
            }

            try
            {
                // JSON parse errors are caught and ignored. A message missing either key gives
                // null, which Handle matches to no case.
                var data = JObject.Parse(message);
                Button_Name[1] = data["ButtonName"]?.ToString();
                Button_State[1] = data["ButtonState"]?.ToString();
                // IgnitionPanelOverlay lights its indicator for each switch that reports.
                if (Button_Name[1] != null) CommandBridge.IGP152SwitchCommandSend(Button_Name[1]);
                Handle(Button_Name[1], Button_State[1]);
            }
            catch (JsonReaderException)
            {
            }
        }

        /// <summary>
        /// async void: exceptions thrown after an await are caught here and reported through
        /// LogEntrySend. Acquire is sent twice, each time after a 2 s delay.
        /// </summary>
        private async void ReceiveCommand(int number)
        {
            try
            {
                // The parameter number shadows the bit-pattern field of the same name, so this
                // stores the argument in IGP152 and leaves the breaker bits untouched.
                IGP152 = number;

                // Small delay between commands
                await Task.Delay(2000);
                // Only Acquire is sent after each delay; the breaker bit pattern is not pushed
                // again here.
                SendCommandToPort("Acquire");

                // Small delay between commands
                await Task.Delay(2000);
                SendCommandToPort("Acquire");
            }
            catch (Exception ex)
            {
                CommandBridge.LogEntrySend("Error", "Error saving igp settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Each update handler caches the sim value and, for 0 or 1, sets or clears its bit through
        /// SendCommand; any other value is cached but sends nothing. For example,
        /// CabinLightsUpdate(1) with number at 0 sends 000000001.
        /// </summary>
        private void CabinLightsUpdate(int cabinLights)
        {
            cbnValue = cabinLights;
            if (cbnValue == 1)
            {
                SendCommand(1, 1);
            }
            else if (cbnValue == 0)
            {
                SendCommand(1, 0);
            }
        }

        private void FlapsUpdate(int flaps)
        {
            flpValue = flaps;
            if (flpValue == 1)
            {
                SendCommand(2, 1);
            }
            else if (flpValue == 0)
            {
                SendCommand(2, 0);
            }
        }

        private void InstrumentsUpdate(int instruments)
        {
            instValue = instruments;
            if (instValue == 1)
            {
                SendCommand(3, 1);
            }
            else if (instValue == 0)
            {
                SendCommand(3, 0);
            }
        }

        private void Bus1Update(int bus1)
        {
            bus1Value = bus1;
            if (bus1Value == 1)
            {
                SendCommand(4, 1);
            }
            else if (bus1Value == 0)
            {
                SendCommand(4, 0);
            }
        }

        private void Bus2Update(int bus2)
        {
            bus2Value = bus2;
            if (bus2Value == 1)
            {
                SendCommand(5, 1);
            }
            else if (bus2Value == 0)
            {
                SendCommand(5, 0);
            }
        }

        private void TurnUpdate(int turn)
        {
            turnValue = turn;
            if (turnValue == 1)
            {
                SendCommand(6, 1);
            }
            else if (turnValue == 0)
            {
                SendCommand(6, 0);
            }
        }

        private void InstLightsUpdate(int instLts)
        {
            instLtsValue = instLts;
            if (instLtsValue == 1)
            {
                SendCommand(7, 1);
            }
            else if (instLtsValue == 0)
            {
                SendCommand(7, 0);
            }
        }

        private void WarningUpdate(int warn)
        {
            warnValue = warn;
            if (warnValue == 1)
            {
                SendCommand(8, 1);
            }
            else if (warnValue == 0)
            {
                SendCommand(8, 0);
            }
        }

        /// <summary>
        /// Position 9 is the highest bit, which is the leftmost character of the 9-character
        /// string.
        /// </summary>
        private void AltFieldUpdate(int altFld)
        {
            altFldValue = altFld;
            if (altFldValue == 1)
            {
                SendCommand(9, 1);
            }
            else if (altFldValue == 0)
            {
                SendCommand(9, 0);
            }
        }

        /// <summary>
        /// Sets or clears bit (position - 1) of number and sends the whole pattern, so each call
        /// reports every breaker, not only the one that changed. Positions run from 1 to 9, and
        /// position 1 is the rightmost character. Example: with number at 4 (000000100),
        /// SendCommand(1, 1) gives 5, sent as 000000101; then SendCommand(3, 0) masks with ~4 and
        /// gives 1, sent as 000000001.
        /// </summary>
        private void SendCommand(int position, int state)
        {
            // If state is neither 0 nor 1, result stays 0 and number is set to 0 below.
            result = 0;

            if (state == 0)
            {
                // GỬI GIÁ TRỊ 1 (OFF BẬT) -> LẤY MÃ NHỊ PHÂN: 0
                mask = ~(uint)(1 << (position - 1));
                // The mask has every bit set except the target one, so the AND clears only that
                // bit and keeps the other eight.
                result = number & mask;
            }
            else if (state == 1)
            {
                // GỬI GIÁ TRỊ 1 (ON BẬT) -> LẤY MÃ NHỊ PHÂN: 1
                result = number | (1u << (position - 1));
            }

            // number is updated before sending so that the next call builds on this state.
            number = result;

            // Convert.ToString with base 2 gives no leading zeros, so PadLeft(9, '0') fixes the
            // width: 5 becomes 101 and then 000000101.
            binary = Convert.ToString(result, 2).PadLeft(9, '0');
            jsonString = JsonConvert.SerializeObject(binary);

            // The payload is an anonymous object whose single IGP152 property holds the bit
            // string.
            SendToPort(new { IGP152 = binary });
        }

        /// <summary>
        /// Maps a panel switch name and state to a calculator code string run through
        /// WASim.Instance.WASimClient. Breaker cases act only on Off and toggle from the cached sim
        /// value: with cbnValue at 0 the ON event is sent, and with 1 the OFF event. Lighting, fuel
        /// pump, electrical and battery cases follow the switch state directly, with 1 for On and 0
        /// for Off. Magneto positions act only on On. Unknown names, null included, fall through
        /// the switch and do nothing.
        /// </summary>
        public void Handle(string direction1, string direction2)
        {
            switch (direction1)
            {
                // If the cached value is neither 0 nor 1, no code runs. Until the sim has reported
                // this breaker the field is 0, so the first press sends the ON event.
                case "CABIN_LTS":
                    {
                        if (direction2 == "Off")
                        {
                            if (cbnValue == 0)
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_LTS_PWR_ON)");
                            else if (cbnValue == 1)
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_LTS_PWR_OFF)");
                        }
                        break;
                    }
                // Unlike the other breakers, both branches use the same _Set event and pass the
                // target value, 1 or 0.
                case "FLAP":
                    {
                        if (direction2 == "Off")
                        {
                            if (flpValue == 0)
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FLAP_Set)");
                            else if (flpValue == 1)
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FLAP_Set)");
                        }
                        break;
                    }
                case "INST":
                    {
                        if (direction2 == "Off")
                        {
                            if (instValue == 0)
                            {
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_INST_ON)");
                            }
                            else if (instValue == 1)
                            {
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_INST_OFF)");
                            }
                        }
                        break;
                    }
                case "AVN_BUS_1":
                    {
                        if (direction2 == "Off")
                        {
                            if (bus1Value == 0)
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVNBUS1_ON)");
                            else if (bus1Value == 1)
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVNBUS1_OFF)");
                        }
                        break;
                    }
                case "AVN_BUS_2":
                    {
                        if (direction2 == "Off")
                        {
                            if (bus2Value == 0)
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVNBUS2_ON)");
                            else if (bus2Value == 1)
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_AVNBUS2_OFF)");
                        }
                        break;
                    }
                case "TURN_COORD":
                    {
                        if (direction2 == "Off")
                        {
                            if (turnValue == 0)
                            {
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_TURNCOORD_ON)");
                            }
                            else if (turnValue == 1)
                            {
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_TURNCOORD_OFF)");
                            }
                        }
                        break;
                    }
                case "INST_LTS":
                    {
                        if (direction2 == "Off")
                        {
                            if (instLtsValue == 0)
                            {
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_INSTLTS_ON)");
                            }
                            else if (instLtsValue == 1)
                            {
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_INSTLTS_OFF)");
                            }
                        }
                        break;
                    }
                case "ALT_FLD":
                    {
                        if (direction2 == "Off")
                        {
                            if (altFldValue == 0)
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ALT_FLD_ON)");
                            else if (altFldValue == 1)
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_ALT_FLD_OFF)");
                        }
                        break;
                    }
                case "WARN":
                    {
                        if (direction2 == "Off")
                        {
                            if (warnValue == 0)
                                WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_WARN_ON)");
                            else if (warnValue == 1)
                                WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_WARN_OFF)");
                        }
                        break;
                    }
                // These switch cases ignore the cached breaker fields, and any state other than On
                // or Off sends nothing.
                case "FUEL_PUMP":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:FUEL_PUMP_1_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:FUEL_PUMP_1_Set)");
                        }
                        break;
                    }
                case "BCN":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:LIGHTING_BEACON_1_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:LIGHTING_BEACON_1_Set)");
                        }
                        break;
                    }
                case "LAND":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:LIGHTING_LANDING_1_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:LIGHTING_LANDING_1_Set)");
                        }
                        break;
                    }
                case "TAXI":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:LIGHTING_TAXI_1_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:LIGHTING_TAXI_1_Set)");
                        }
                        break;
                    }
                case "NAV":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:LIGHTING_NAV_0_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:LIGHTING_NAV_0_Set)");
                        }
                        break;
                    }
                case "STRB":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:LIGHTING_STROBE_0_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:LIGHTING_STROBE_0_Set)");
                        }
                        break;
                    }
                // The calculator code reads the current PITOT HEAT value and sends the toggle only
                // when it differs from the requested state, so repeated On or Off messages leave
                // it unchanged.
                case "PITOT_HEAT":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("(A:PITOT HEAT, Bool) 0 == if{ (>K:PITOT_HEAT_TOGGLE) }");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("(A:PITOT HEAT, Bool) 1 == if{ (>K:PITOT_HEAT_TOGGLE) }");
                        }
                        break;
                    }
                // BUS_1 and BUS_2 use separate ON and OFF events, given 1 and 0 respectively.
                case "BUS_1":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_LINE_BUS_1_TO_AVIONICS_BUS_1_ON)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_LINE_BUS_1_TO_AVIONICS_BUS_1_OFF)");
                        }
                        break;
                    }
                case "BUS_2":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_LINE_BUS_2_TO_AVIONICS_BUS_2_ON)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_LINE_BUS_2_TO_AVIONICS_BUS_2_OFF)");
                        }
                        break;
                    }
                case "ALT":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_ALTERNATOR_1_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_ALTERNATOR_1_Set)");
                        }
                        break;
                    }
                case "BAT":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>B:ELECTRICAL_BATTERY_1_Set)");
                        }
                        if (direction2 == "Off")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>B:ELECTRICAL_BATTERY_1_Set)");
                        }
                        break;
                    }
                // Magneto cases fire only on On, so an Off message for a position sends nothing,
                // and the On message of the next position sets the new one. Each case passes its
                // own leading argument to its event.
                case "BOTH":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("3 (>K:MAGNETO_BOTH)");
                        }
                        break;
                    }
                case "OFF":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("0 (>K:MAGNETO_OFF)");
                        }
                        break;
                    }
                case "RIGHT":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("1 (>K:MAGNETO_RIGHT)");
                        }
                        break;
                    }
                case "LEFT":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("2 (>K:MAGNETO_LEFT)");
                        }
                        break;
                    }
                case "START":
                    {
                        if (direction2 == "On")
                        {
                            WASim.Instance.WASimClient.executeCalculatorCode("4 (>K:MAGNETO_START)");
                        }
                        break;
                    }
            }
        }
    }
}
