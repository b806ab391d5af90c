/*
 * Keeps one process-wide connection to the simulator through the WASimCommander client. It
 * subscribes to a fixed set of calculator expressions, caches each received value and republishes
 * it through a C# event for that value. InitializeWASim must run first: it creates and connects
 * the client, attaches DataReceiverHandler and saves requests whose numeric ids are the keys the
 * handler switches on. For each record, DataReceiverHandler writes the matching cache field and
 * raises the matching event, then uses the cached simulation time to send a one-shot controller
 * acquisition through CommandBridge. RetriggerEvents replays the cached values to current
 * subscribers, and CloseWASim disconnects and releases the client.
 */
using System;
using WASimCommander.CLI.Client;
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Structs;

namespace RenneRia
{
    public class WASim
    {
        /// <summary>
        /// The single instance. It is created lazily on the first read of Instance and is never
        /// replaced after that.
        /// </summary>
        private static WASim _instance;
        /// <summary>
        /// Guards creation of _instance so that concurrent first reads of Instance cannot build two
        /// objects.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Start of the integer cache, one field per request id, written by DataReceiverHandler and
        /// read by RetriggerEvents. Until a record for an id arrives, its field holds the int
        /// default 0, and a replay hands that 0 out as if it had been received. Ids 1 to 64 feed
        /// the _latest… fields.
        /// </summary>
        private int _latestTrimIndicatorValue;
        private int _latestAutoPilotValue;
        private int _latestEngineValue;
        private int _latestCrashValue;
        private int _latestELTValue;
        private int _latestCompassValue;
        private int _latestFLPIndicatorValue;
        private int _latestAltitudeValue;
        private int _latestCom1MicValue;
        private int _latestCom1Value;
        private int _latestCom2MicValue;
        private int _latestCom2Value;
        private int _latestSpeakerValue;
        private int _latestMkrMuteValue;
        private int _latestHiSensValue;
        private int _latestDMEValue;
        private int _latestNav1Value;
        private int _latestNav2Value;
        private int _latestIMValue;
        private int _latestISAValue;
        private int _latestADFValue;
        private int _latestCom3Value;
        private int _latestCom3MicValue;
        private int _latestSwapComModeValue;
        private int _latestTelComModeValue;
        private int _latestPAComModeValue;
        private int _latestAuxValue;
        private int _latestIsaCoValue;
        private int _latestManSqValue;
        private int _latestPlayValue;
        private int _latestBreakerAltFldValue;
        private int _latestBreakerWarnValue;
        private int _latestBreakerFuelPumpValue;
        private int _latestBreakerBcnLtValue;
        private int _latestBreakerLandLtValue;
        private int _latestBreakerLtsPwrValue;
        private int _latestBreakerFlapValue;
        private int _latestBreakerAvn1Value;
        private int _latestBreakerPitotHeatValue;
        private int _latestBreakerNavLtsValue;
        private int _latestBreakerRecogValue;
        private int _latestBreakerStrobeLtsValue;
        private int _latestBreakerPanelsLtsValue;
        private int _latestBreakerAvn2Value;
        private int _latestBreakerEssPfdValue;
        private int _latestBreakerEssAdcValue;
        private int _latestBreakerEssNav1Value;
        private int _latestBreakerEssComm1Value;
        private int _latestBreakerEssStbyIndValue;
        private int _latestBreakerEssStbyBattValue;
        private int _latestBreakerAvn1PfdValue;
        private int _latestBreakerAvn1AdcValue;
        private int _latestBreakerAvn1Nav1Value;
        private int _latestBreakerAvn1FisValue;
        private int _latestBreakerAvn2MfdValue;
        private int _latestBreakerXpndrValue;
        private int _latestBreakerAvn2Nav2Value;
        private int _latestBreakerAvn2Comm2Value;
        private int _latestBreakerAvn2AudioValue;
        private int _latestBreakerAvn2AutopilotValue;
        private int _latestLight5Value;
        private int _latestAltStaticValue;
        /// <summary>
        /// Besides feeding its event, this simulation-time value is read by the controller
        /// acquisition check at the end of DataReceiverHandler and logged by CheckWasimConnection.
        /// </summary>
        private int _latestGameTimeValue;
        /// <summary>
        /// Fed by ids 65 to 73, a separate group of breaker requests with its own fields and its
        /// own OnLineBreaker… events.
        /// </summary>
        private int _lineBreakerCbnValue;
        private int _lineBreakerFlpValue;
        private int _lineBreakerInstValue;
        private int _lineBreakerBus1Value;
        private int _lineBreakerBus2Value;
        private int _lineBreakerTurnValue;
        private int _lineBreakerInstLtsValue;
        private int _lineBreakerWarnValue;
        private int _lineBreakerAltFldValue;
        private int _lineBreakerBattValue;
        /// <summary>
        /// Each event fires once for every record received under its request id and carries the
        /// converted value. The handler does not compare the new value with the stored one first,
        /// so a record repeating the same value fires the event again. RetriggerEvents raises these
        /// events from the cache without a new record.
        /// </summary>
        public event Action<int> OnTrimIndicatorChanged;
        public event Action<int> OnAutoPilotChanged;
        public event Action<int> OnEngineChanged;
        public event Action<int> OnCrashChanged;
        public event Action<int> OnELTChanged;
        public event Action<int> OnCompassChanged;
        public event Action<int> OnFLPIndicatorChanged;
        public event Action<int> OnAltitudeChanged;
        public event Action<int> OnCom1MicChanged;
        public event Action<int> OnCom1Changed;
        public event Action<int> OnCom2MicChanged;
        public event Action<int> OnCom2Changed;
        public event Action<int> OnSpeakerChanged;
        public event Action<int> OnMkrMuteChanged;
        public event Action<int> OnHiSensChanged;
        public event Action<int> OnDMEChanged;
        public event Action<int> OnNav1Changed;
        public event Action<int> OnNav2Changed;
        public event Action<int> OnIMChanged;
        public event Action<int> OnISAChanged;
        public event Action<int> OnADFChanged;
        public event Action<int> OnCom3ValueChanged;
        public event Action<int> OnCom3MicValueChanged;
        public event Action<int> OnSwapComModeChanged;
        public event Action<int> OnTelComModeChanged;
        public event Action<int> OnPAComModeChanged;
        public event Action<int> OnAuxChanged;
        public event Action<int> OnIsaCoChanged;
        public event Action<int> OnManSqChanged;
        public event Action<int> OnPlayChanged;
        public event Action<int> OnBreakerAltFldChanged;
        public event Action<int> OnBreakerWarnChanged;
        public event Action<int> OnBreakerFuelPumpChanged;
        public event Action<int> OnBreakerBcnLtChanged;
        public event Action<int> OnBreakerLandLtChanged;
        public event Action<int> OnBreakerLtsPwrChanged;
        public event Action<int> OnBreakerFlapChanged;
        public event Action<int> OnBreakerAvn1Changed;
        public event Action<int> OnBreakerPitotHeatChanged;
        public event Action<int> OnBreakerNavLtsChanged;
        public event Action<int> OnBreakerRecogChanged;
        public event Action<int> OnBreakerStrobeLtsChanged;
        public event Action<int> OnBreakerPanelsLtsChanged;
        public event Action<int> OnBreakerAvn2Changed;
        public event Action<int> OnBreakerEssPfdChanged;
        public event Action<int> OnBreakerEssAdcChanged;
        public event Action<int> OnBreakerEssNav1Changed;
        public event Action<int> OnBreakerEssComm1Changed;
        public event Action<int> OnBreakerEssStbyIndChanged;
        public event Action<int> OnBreakerEssStbyBattChanged;
        public event Action<int> OnBreakerAvn1PfdChanged;
        public event Action<int> OnBreakerAvn1AdcChanged;
        public event Action<int> OnBreakerAvn1Nav1Changed;
        public event Action<int> OnBreakerAvn1FisChanged;
        public event Action<int> OnBreakerAvn2MfdChanged;
        public event Action<int> OnBreakerXpndrChanged;
        public event Action<int> OnBreakerAvn2Nav2Changed;
        public event Action<int> OnBreakerAvn2Comm2Changed;
        public event Action<int> OnBreakerAvn2AudioChanged;
        public event Action<int> OnBreakerAvn2AutopilotChanged;
        public event Action<int> OnLight5Changed;
        public event Action<int> OnAltStaticChanged;
        public event Action<int> OnGameTimeChanged;
        public event Action<int> OnLineBreakerCbnChanged;
        public event Action<int> OnLineBreakerFlpChanged;
        public event Action<int> OnLineBreakerInstChanged;
        public event Action<int> OnLineBreakerBus1Changed;
        public event Action<int> OnLineBreakerBus2Changed;
        public event Action<int> OnLineBreakerTurnChanged;
        public event Action<int> OnLineBreakerInstLtsChanged;
        public event Action<int> OnLineBreakerWarnChanged;
        public event Action<int> OnLineBreakerAltFldChanged;
        public event Action<int> OnBattSwitchChanged;
        /// <summary>
        /// The float events are fed by the Double requests handled in the second chain of
        /// DataReceiverHandler.
        /// </summary>
        public event Action<float> OnAirspeedChanged;
        public event Action<float> OnTrueAirspeedCalibrateChanged;
        public event Action<float> OnAttitudeBarsChanged;
        public event Action<float> OnAttitudeBankChanged;
        public event Action<float> OnAttitudePitchChanged;
        /// <summary>
        /// Raised from id 79. That request is Integer-typed but is handled in the second chain,
        /// next to the float ids.
        /// </summary>
        public event Action<int> OnEngineComChanged;
        public event Action<float> OnKohlsmanChanged;
        public event Action<int> OnInstrumentBrightnessChanged;
        public event Action<int> OnAvionicsBrightnessChanged;
        /// <summary>
        /// The 20 suffix pairs these two events with ids 84 and 85. The unsuffixed brightness
        /// events take ids 82 and 83.
        /// </summary>
        public event Action<int> OnInstrumentBrightnessChanged20;
        public event Action<int> OnAvionicsBrightnessChanged20;

        /// <summary>
        /// True once "Acquire" has been sent during the current run of cached simulation time above
        /// 5. It is cleared when the cached time drops below 5, which re-arms the send.
        /// </summary>
        private bool _hasAcquiredController = false;
        /// <summary>
        /// Cache for the second handler chain, ids 74 to 85. Like the integer fields, these start
        /// at 0 and are replayed as 0 before any record arrives.
        /// </summary>
        private float _airValue = 0.0f;
        private float _tacValue = 0.0f;
        private float _barValue = 0.0f;
        private float _bankValue = 0.0f;
        private float _pitchValue = 0.0f;
        private int _engValue = 0;
        private float _kohlValue = 0.0f;
        private float _altValue = 0.0f;
        private int _brightValue = 0;
        private int _avionicsValue = 0;
        private int _brightValue20 = 0;
        private int _avionicsValue20 = 0;

        /// <summary>
        /// Private, so the only way to get an object is through Instance.
        /// </summary>
        private WASim()
        {
        }
        /// <summary>
        /// Null until InitializeWASim runs, and null again after CloseWASim. CheckWasimConnection
        /// tests for null before calling into it.
        /// </summary>
        public WASimClient WASimClient { get; private set; }
        /// <summary>
        /// Returns the single shared object and builds it on first use.
        /// </summary>
        public static WASim Instance
        {
            get
            {
                // The lock is taken on every read, not only the first. Each caller therefore sees
                // a fully assigned _instance, at the cost of one lock per access.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        // The private constructor does no work, so construction under the lock is
                        // brief.
                        _instance = new WASim();
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Reports whether a client exists and reports itself connected. It returns false when
        /// InitializeWASim has not run, after CloseWASim has cleared the client, or when the check
        /// throws.
        /// </summary>
        public bool CheckWasimConnection()
        {
            bool isConnected = false;
            // Logs the cached simulation time on each call as a side effect. The logged value is 0
            // until id 64 has delivered a record.
            System.Diagnostics.Debug.WriteLine("Engine seconds: " + _latestGameTimeValue);
            // The && short-circuits, so isConnected() is only called on a non-null client. The try
            // covers exceptions the client throws while answering.
            try
            {
                // Check if WASimClient is initialized and connected
                isConnected = WASimClient != null && WASimClient.isConnected();
            }
            catch (Exception ex)
            {
                // The exception is only logged. isConnected keeps its false starting value, so a
                // failed check reads as disconnected.
                System.Diagnostics.Debug.WriteLine("Error checking connection: " + ex.Message);
            }

            // No exception leaves this method, so callers can poll it without their own handling.
            return isConnected;
        }
        /// <summary>
        /// Builds a new client, connects it to server and simulator, attaches the data handler and
        /// registers all data requests. The results of connectServer and connectSimulator are not
        /// examined, and the only return statement returns true. Use CheckWasimConnection to learn
        /// the real connection state. Each call assigns a fresh client object to WASimClient.
        /// </summary>
        public bool InitializeWASim()
        {
            // Initialize WASimClient
            WASimClient = new WASimClient(1);

            // Connect to server and simulator
            WASimClient.connectServer();
            // The server connection is made before the simulator connection, and both are made
            // before any request is saved or the handler is attached.
            WASimClient.connectSimulator();

            // The handler is attached before any request is saved, so records produced by the
            // requests below reach DataReceiverHandler. The subscription belongs to this
            // particular client object.
            WASimClient.OnDataReceived += DataReceiverHandler; // Subscribe to the event

            // Each request pairs a numeric id, a result type, a calculator expression and a last
            // argument that follows the result type. Integer requests here use UInt32.MaxValue -
            // 2, and Double requests use UInt32.MaxValue - 4. The id is the only link to
            // DataReceiverHandler, so a new request needs a matching branch there, a cache field
            // and usually an event.
            WASimClient.saveDataRequestAsync(new DataRequest(1, CalcResultType.Integer, "(A:ELEVATOR TRIM INDICATOR, position 16k)", UInt32.MaxValue - 2));
            // Bool variables are requested with the Integer result type, so subscribers receive
            // them as ints rather than bools.
            WASimClient.saveDataRequestAsync(new DataRequest(2, CalcResultType.Integer, "(A:AUTOPILOT MASTER, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(3, CalcResultType.Integer, "(A:GENERAL ENG COMBUSTION:1, Bool)", UInt32.MaxValue - 2));
            // CRASH SEQUENCE is an Enum read as an integer. The handler passes the raw number to
            // OnCrashChanged without mapping it to names.
            WASimClient.saveDataRequestAsync(new DataRequest(4, CalcResultType.Integer, "(A:CRASH SEQUENCE, Enum)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(5, CalcResultType.Integer, "(A:ELT ACTIVATED, Bool)", UInt32.MaxValue - 2));
            // Transmit and receive come in pairs per radio. Id 6 (transmit) feeds the Com1Mic
            // field and event, and id 7 (receive) feeds the Com1 ones. Ids 8 and 9 do the same for
            // radio 2.
            WASimClient.saveDataRequestAsync(new DataRequest(6, CalcResultType.Integer, "(A:COM TRANSMIT:1, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(7, CalcResultType.Integer, "(A:COM RECEIVE:1, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(8, CalcResultType.Integer, "(A:COM TRANSMIT:2, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(9, CalcResultType.Integer, "(A:COM RECEIVE:2, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(10, CalcResultType.Integer, "(A:SPEAKER ACTIVE, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(11, CalcResultType.Integer, "(A:MARKER BEACON TEST MUTE, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(12, CalcResultType.Integer, "(A:MARKER BEACON SENSITIVITY HIGH, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(13, CalcResultType.Integer, "(A:DME SOUND, Bool)", UInt32.MaxValue - 2));
            // The sound switches with ids 13, 14, 15 and 18 feed the DME, Nav1, Nav2 and ADF
            // fields and events. The intercom ids 16 and 17 feed the IM and ISA ones.
            WASimClient.saveDataRequestAsync(new DataRequest(14, CalcResultType.Integer, "(A:NAV SOUND:1, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(15, CalcResultType.Integer, "(A:NAV SOUND:2, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(16, CalcResultType.Integer, "(A:INTERCOM MODE, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(17, CalcResultType.Integer, "(A:INTERCOM SYSTEM ACTIVE, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(18, CalcResultType.Integer, "(A:ADF SOUND, Bool)", UInt32.MaxValue - 2));
            // Flap handle percent is requested as an integer and lands in the FLPIndicator field
            // and event, not in a breaker field.
            WASimClient.saveDataRequestAsync(new DataRequest(19, CalcResultType.Integer, "(A:FLAPS HANDLE PERCENT, Number)", UInt32.MaxValue - 2));
            // This block, up to id 50, watches LINE BREAKER PULLED variables read as Bool into
            // integers. Each id maps to one _latestBreaker… field and event in the first handler
            // chain.
            WASimClient.saveDataRequestAsync(new DataRequest(20, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'Main_Alternator_To_ELEC_SPLIT_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(21, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'CROSS_FEED_BUS_To_Warnings'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(22, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_FuelPump'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(23, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_LightBeacon'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(24, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_LightLanding'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(25, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_CABIN_LIGHTS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(26, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_FlapsMotor'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(27, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_AVIONICS_BUS_1'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(28, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_PitotHeat'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(29, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_NAV_LIGHTS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(30, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_RECO_TAXI_LIGHTS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(31, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_STROBE_LIGHTS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(32, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_PANEL_LIGHTS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(33, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_AVIONICS_BUS_2'_n, Bool)", UInt32.MaxValue - 2));
            // The ESSENTIAL_BUS breakers (ids 34 to 38 and 40) feed the _latestBreakerEss… fields.
            // The AVIONICS_BUS breakers (ids 41 to 50) feed the Avn1 and Avn2 fields, including
            // Xpndr for the transponder.
            WASimClient.saveDataRequestAsync(new DataRequest(34, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'ESSENTIAL_BUS_To_PFD_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(35, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'ESSENTIAL_BUS_To_ADC_AHRS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(36, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'ESSENTIAL_BUS_To_NAV1_ENG_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(37, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'ESSENTIAL_BUS_To_Com1'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(38, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'ESSENTIAL_BUS_STBY_Indicator_Light'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(40, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'STBY_Battery_To_ESSENTIAL_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(41, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_1_To_PFD_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(42, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_1_To_ADC_AHRS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(43, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_1_To_NAV1_ENG_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(44, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_1_To_FIS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(45, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_2_To_MFD'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(46, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_2_To_Transponder'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(47, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_2_To_NAV2'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(48, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_2_To_Com2'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(49, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_2_To_Audio'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(50, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_2_To_Autopilot'_n, Bool)", UInt32.MaxValue - 2));
            // The compass heading is requested with the Integer result type, so OnCompassChanged
            // receives a whole number.
            WASimClient.saveDataRequestAsync(new DataRequest(51, CalcResultType.Integer, "(A:MAGNETIC COMPASS, Degrees)", UInt32.MaxValue - 2));
            // Id 52 (transmit) feeds the Com3Mic field and OnCom3MicValueChanged. Id 53 (receive)
            // feeds the Com3 field and OnCom3ValueChanged.
            WASimClient.saveDataRequestAsync(new DataRequest(52, CalcResultType.Integer, "(A:COM TRANSMIT:3, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(53, CalcResultType.Integer, "(A:COM RECEIVE:3, Bool)", UInt32.MaxValue - 2));
            // Ids 54 to 60 read L: and B: variables instead of A: variables. The handler treats
            // them the same way: convert to int, store, raise.
            WASimClient.saveDataRequestAsync(new DataRequest(54, CalcResultType.Integer, "(L:1:AS1000_MidCom_COM_Swap_Active)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(55, CalcResultType.Integer, "(L:1:AS1000_MidCom_COM_Tel_Active)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(56, CalcResultType.Integer, "(L:1:AS1000_MidCom_PA_Active)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(57, CalcResultType.Integer, "(L:1:AS1000_MidCom_AUX_Active)", UInt32.MaxValue - 2));
            // Id 58 is the only B: expression here. It feeds the IsaCo field and OnIsaCoChanged.
            WASimClient.saveDataRequestAsync(new DataRequest(58, CalcResultType.Integer, "(B:AS1000_PA_MidCom, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(59, CalcResultType.Integer, "(L:1:AS1000_MidCom_MAN_SQ_Active)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(60, CalcResultType.Integer, "(L:1:AS1000_MidCom_Play_Active)", UInt32.MaxValue - 2));
            // Indicated altitude is requested here as an integer under id 61, which drives
            // OnAltitudeChanged. Id 81 reads an indexed altitude again, as a Double.
            WASimClient.saveDataRequestAsync(new DataRequest(61, CalcResultType.Integer, "(A:INDICATED ALTITUDE, Feet)", UInt32.MaxValue - 2));
            // Id 62 feeds the Light5 field and event. Id 83 further down reads the same expression
            // under another id.
            WASimClient.saveDataRequestAsync(new DataRequest(62, CalcResultType.Integer, "(L:LIGHTING_POTENTIOMETER_5, Number)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(63, CalcResultType.Integer, "(A:ALTERNATE STATIC SOURCE OPEN, Bool)", UInt32.MaxValue - 2));
            // Simulation time, id 64, also drives controller acquisition. After each record, the
            // handler compares the cached value with 5.
            WASimClient.saveDataRequestAsync(new DataRequest(64, CalcResultType.Integer, "(E:SIMULATION TIME, Number)", UInt32.MaxValue - 2));

            // Ids 65 to 73 form a second breaker group with its own _lineBreaker… fields and
            // OnLineBreaker… events. Several expressions repeat ones requested above; for example,
            // id 65 and id 25 watch the same variable. Each id is its own request, so both
            // branches and both events receive the value.
            WASimClient.saveDataRequestAsync(new DataRequest(65, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_CABIN_LIGHTS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(66, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_FlapsMotor'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(67, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_Inst'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(68, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_1_To_AVIONICS_BUS_1'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(69, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_AVIONICS_BUS_2'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(70, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'AVIONICS_BUS_2_To_Directional_Gyro'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(71, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'BUS_2_To_PANEL_LIGHTS_BUS'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(72, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'CROSS_FEED_BUS_To_Warnings'_n, Bool)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(73, CalcResultType.Integer, "(A:LINE BREAKER PULLED:'Main_Alternator_To_ELEC_SPLIT_BUS'_n, Bool)", UInt32.MaxValue - 2));

            // From here most requests use the Double result type, with the last argument switched
            // to UInt32.MaxValue - 4 to match. Indicated airspeed arrives in knots, and the
            // handler reads these ids into float locals.
            WASimClient.saveDataRequestAsync(new DataRequest(74, CalcResultType.Double, "(A:AIRSPEED INDICATED, knots)", UInt32.MaxValue - 4));
            WASimClient.saveDataRequestAsync(new DataRequest(75, CalcResultType.Double, "(A:AIRSPEED TRUE CALIBRATE, degrees)", UInt32.MaxValue - 4));
            // Attitude bars are requested in percent over 100, so half travel arrives as 0.5
            // rather than 50.
            WASimClient.saveDataRequestAsync(new DataRequest(76, CalcResultType.Double, "(A:ATTITUDE BARS POSITION, percent over 100)", UInt32.MaxValue - 4));
            // Bank and pitch (ids 77 and 78) are requested in radians and passed to subscribers
            // unconverted. A reading of 0.5 radians is published as 0.5f, not as degrees.
            WASimClient.saveDataRequestAsync(new DataRequest(77, CalcResultType.Double, "(A:ATTITUDE INDICATOR BANK DEGREES, radians)", UInt32.MaxValue - 4));
            WASimClient.saveDataRequestAsync(new DataRequest(78, CalcResultType.Double, "(A:ATTITUDE INDICATOR PITCH DEGREES, radians)", UInt32.MaxValue - 4));
            // Same expression as id 3, but under id 79. It feeds _engValue and OnEngineComChanged
            // instead of the id 3 field and event, and it keeps the Integer pairing of the last
            // argument.
            WASimClient.saveDataRequestAsync(new DataRequest(79, CalcResultType.Integer, "(A:GENERAL ENG COMBUSTION:1, Bool)", UInt32.MaxValue - 2));
            // Id 80 is read into _kohlValue and OnKohlsmanChanged as a float, so fractional inHg
            // settings survive.
            WASimClient.saveDataRequestAsync(new DataRequest(80, CalcResultType.Double, "(A:KOHLSMAN SETTING HG:2, inHg)", UInt32.MaxValue - 4));
            WASimClient.saveDataRequestAsync(new DataRequest(81, CalcResultType.Double, "(A:INDICATED ALTITUDE:2, feet)", UInt32.MaxValue - 4));
            // Ids 82 to 85 read lighting L: variables as integers. Id 83 repeats the expression of
            // id 62, so both OnLight5Changed and OnAvionicsBrightnessChanged receive that value.
            WASimClient.saveDataRequestAsync(new DataRequest(82, CalcResultType.Integer, "(L:LIGHTING_PANEL_2, Number)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(83, CalcResultType.Integer, "(L:LIGHTING_POTENTIOMETER_5, Number)", UInt32.MaxValue - 2));
            WASimClient.saveDataRequestAsync(new DataRequest(84, CalcResultType.Integer, "(L:LIGHTING_PANEL_1, Number)", UInt32.MaxValue - 2));
            // Adding a request means choosing an id not already used here and adding a branch for
            // it in DataReceiverHandler. Otherwise its records only pass through the acquisition
            // check.
            WASimClient.saveDataRequestAsync(new DataRequest(85, CalcResultType.Integer, "(L:LIGHTING_POTENTIOMETER_4, Number)", UInt32.MaxValue - 2));

            return true;
        }
        /// <summary>
        /// Callback for each data record the client delivers. It dispatches on requestId: the first
        /// chain covers ids 1 to 73 and writes ints, and a second, separate chain covers ids 74 to
        /// 85. After both chains, the acquisition check runs for every non-null record whatever its
        /// id, including ids that match no branch. Subscribers run synchronously inside this call,
        /// so a slow subscriber holds up the rest of the handler, including the acquisition check.
        /// </summary>
        private void DataReceiverHandler(DataRequestRecord dr)
        {
            // A null record is skipped entirely, including the acquisition check.
            if(dr != null)
            {

                // Each branch follows the same steps: convert into a local, store it in the cache
                // field, then raise the event. Because the store comes first, a RetriggerEvents
                // call made from inside a subscriber replays the new value.
                if(dr.requestId == 1)
                {
                    // The bool returned by tryConvert is not checked. Whatever val holds
                    // afterwards is stored and published.
                    int val; dr.tryConvert(out val);
                    _latestTrimIndicatorValue = val; 
                    OnTrimIndicatorChanged?.Invoke(val);
                }
                else if (dr.requestId == 2)
                {
                    int val; dr.tryConvert(out val);
                    _latestAutoPilotValue = val;
                    OnAutoPilotChanged?.Invoke(val);
                }
                else if (dr.requestId == 3)
                {
                    int val; dr.tryConvert(out val);
                    _latestEngineValue = val;
                    OnEngineChanged?.Invoke(val);
                }
                else if (dr.requestId == 4)
                {
                    // The crash sequence is stored and published as its raw integer.
                    int val; dr.tryConvert(out val);
                    _latestCrashValue = val;
                    OnCrashChanged?.Invoke(val);
                }
                else if(dr.requestId == 5)
                {
                    int val; dr.tryConvert(out val);
                    _latestELTValue = val;
                    OnELTChanged?.Invoke(val);
                }
                else if (dr.requestId == 6)
                {
                    int val; dr.tryConvert(out val);
                    _latestCom1MicValue = val;
                    OnCom1MicChanged?.Invoke(val);
                }
                else if (dr.requestId == 7)
                {
                    int val; dr.tryConvert(out val);
                    _latestCom1Value = val;
                    OnCom1Changed?.Invoke(val);
                }
                else if (dr.requestId == 8)
                {
                    int val; dr.tryConvert(out val);
                    _latestCom2MicValue = val;
                    OnCom2MicChanged?.Invoke(val);
                }
                else if (dr.requestId == 9)
                {
                    int val; dr.tryConvert(out val);
                    _latestCom2Value = val;
                    OnCom2Changed?.Invoke(val);
                }
                else if (dr.requestId == 10)
                {
                    int val; dr.tryConvert(out val);
                    _latestSpeakerValue = val;
                    OnSpeakerChanged?.Invoke(val);
                }
                else if (dr.requestId == 11)
                {
                    int val; dr.tryConvert(out val);
                    _latestMkrMuteValue = val;
                    OnMkrMuteChanged?.Invoke(val);
                }
                else if (dr.requestId == 12)
                {
                    int val; dr.tryConvert(out val);
                    _latestHiSensValue = val;
                    OnHiSensChanged?.Invoke(val);
                }
                else if (dr.requestId == 13)
                {
                    int val; dr.tryConvert(out val);
                    _latestDMEValue = val;
                    OnDMEChanged?.Invoke(val);
                }
                else if (dr.requestId == 14)
                {
                    int val; dr.tryConvert(out val);
                    _latestNav1Value = val;
                    OnNav1Changed?.Invoke(val);
                }
                else if (dr.requestId == 15)
                {
                    int val; dr.tryConvert(out val);
                    _latestNav2Value = val;
                    OnNav2Changed?.Invoke(val);
                }
                else if (dr.requestId == 16)
                {
                    int val; dr.tryConvert(out val);
                    _latestIMValue = val;
                    OnIMChanged?.Invoke(val);
                }
                else if (dr.requestId == 17)
                {
                    int val; dr.tryConvert(out val);
                    _latestISAValue = val;
                    OnISAChanged?.Invoke(val);
                }
                else if (dr.requestId == 18)
                {
                    int val; dr.tryConvert(out val);
                    _latestADFValue = val;
                    OnADFChanged?.Invoke(val);
                }
                else if (dr.requestId == 19)
                {
                    int val; dr.tryConvert(out val);
                    _latestFLPIndicatorValue = val;
                    OnFLPIndicatorChanged?.Invoke(val);
                }
                else if (dr.requestId == 20)
                {
                    // Start of the breaker branches. The field names shorten the expression; for
                    // example, id 20 watches the alternator-to-split-bus breaker and writes
                    // _latestBreakerAltFldValue.
                    int val; dr.tryConvert(out val);
                    _latestBreakerAltFldValue = val;
                    OnBreakerAltFldChanged?.Invoke(val);
                }
                else if (dr.requestId == 21)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerWarnValue = val;
                    OnBreakerWarnChanged?.Invoke(val);
                }
                else if (dr.requestId == 22)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerFuelPumpValue = val;
                    OnBreakerFuelPumpChanged?.Invoke(val);
                }
                else if (dr.requestId == 23)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerBcnLtValue = val;
                    OnBreakerBcnLtChanged?.Invoke(val);
                }
                else if (dr.requestId == 24)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerLandLtValue = val;
                    OnBreakerLandLtChanged?.Invoke(val);
                }
                else if (dr.requestId == 25)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerLtsPwrValue = val;
                    OnBreakerLtsPwrChanged?.Invoke(val);
                }
                else if (dr.requestId == 26)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerFlapValue = val;
                    OnBreakerFlapChanged?.Invoke(val);
                }
                else if (dr.requestId == 27)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn1Value = val;
                    OnBreakerAvn1Changed?.Invoke(val);
                }
                else if (dr.requestId == 28)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerPitotHeatValue = val;
                    OnBreakerPitotHeatChanged?.Invoke(val);
                }
                else if (dr.requestId == 29)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerNavLtsValue = val;
                    OnBreakerNavLtsChanged?.Invoke(val);
                }
                else if (dr.requestId == 30)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerRecogValue = val;
                    OnBreakerRecogChanged?.Invoke(val);
                }
                else if (dr.requestId == 31)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerStrobeLtsValue = val;
                    OnBreakerStrobeLtsChanged?.Invoke(val);
                }
                else if (dr.requestId == 32)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerPanelsLtsValue = val;
                    OnBreakerPanelsLtsChanged?.Invoke(val);
                }
                else if (dr.requestId == 33)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn2Value = val;
                    OnBreakerAvn2Changed?.Invoke(val);
                }
                else if (dr.requestId == 34)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerEssPfdValue = val;
                    OnBreakerEssPfdChanged?.Invoke(val);
                }
                else if (dr.requestId == 35)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerEssAdcValue = val;
                    OnBreakerEssAdcChanged?.Invoke(val);
                }
                else if (dr.requestId == 36)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerEssNav1Value = val;
                    OnBreakerEssNav1Changed?.Invoke(val);
                }
                else if (dr.requestId == 37)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerEssComm1Value = val;
                    OnBreakerEssComm1Changed?.Invoke(val);
                }
                else if (dr.requestId == 38)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerEssStbyIndValue = val;
                    OnBreakerEssStbyIndChanged?.Invoke(val);
                }
                else if (dr.requestId == 39)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerEssStbyBattValue = val;
                    OnBreakerEssStbyBattChanged?.Invoke(val);
                }
                else if (dr.requestId == 40)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerEssStbyBattValue = val;
                    OnBreakerEssStbyBattChanged?.Invoke(val);
                }
                else if (dr.requestId == 41)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn1PfdValue = val;
                    OnBreakerAvn1PfdChanged?.Invoke(val);
                }
                else if (dr.requestId == 42)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn1AdcValue = val;
                    OnBreakerAvn1AdcChanged?.Invoke(val);
                }
                else if (dr.requestId == 43)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn1Nav1Value = val;
                    OnBreakerAvn1Nav1Changed?.Invoke(val);
                }
                else if (dr.requestId == 44)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn1FisValue = val;
                    OnBreakerAvn1FisChanged?.Invoke(val);
                }
                else if (dr.requestId == 45)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn2MfdValue = val;
                    OnBreakerAvn2MfdChanged?.Invoke(val);
                }
                else if (dr.requestId == 46)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerXpndrValue = val;
                    OnBreakerXpndrChanged?.Invoke(val);
                }
                else if (dr.requestId == 47)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn2Nav2Value = val;
                    OnBreakerAvn2Nav2Changed?.Invoke(val);
                }
                else if (dr.requestId == 48)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn2Comm2Value = val;
                    OnBreakerAvn2Comm2Changed?.Invoke(val);
                }
                else if (dr.requestId == 49)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn2AudioValue = val;
                    OnBreakerAvn2AudioChanged?.Invoke(val);
                }
                else if (dr.requestId == 50)
                {
                    int val; dr.tryConvert(out val);
                    _latestBreakerAvn2AutopilotValue = val;
                    OnBreakerAvn2AutopilotChanged?.Invoke(val);
                }
                else if(dr.requestId == 51)
                {
                    int val; dr.tryConvert(out val);
                    _latestCompassValue = val;
                    OnCompassChanged?.Invoke(val);
                }
                else if (dr.requestId == 52)
                {
                    // Id 52, a transmit flag, lands in the Mic field even though the event name
                    // ends in ValueChanged.
                    int val; dr.tryConvert(out val);
                    _latestCom3MicValue = val;
                    OnCom3MicValueChanged?.Invoke(val);
                }
                else if (dr.requestId == 53)
                {
                    int val; dr.tryConvert(out val);
                    _latestCom3Value = val;
                    OnCom3ValueChanged?.Invoke(val);
                }
                else if (dr.requestId == 54)
                {
                    int val; dr.tryConvert(out val);
                    _latestSwapComModeValue = val;
                    OnSwapComModeChanged?.Invoke(val);
                }
                else if (dr.requestId == 55)
                {
                    int val; dr.tryConvert(out val);
                    _latestTelComModeValue = val;
                    OnTelComModeChanged?.Invoke(val);
                }
                else if (dr.requestId == 56)
                {
                    int val; dr.tryConvert(out val);
                    _latestPAComModeValue = val;
                    OnPAComModeChanged?.Invoke(val);
                }
                else if (dr.requestId == 57)
                {
                    int val; dr.tryConvert(out val);
                    _latestAuxValue = val;
                    OnAuxChanged?.Invoke(val);
                }
                else if (dr.requestId == 58)
                {
                    // Id 58, the B: expression, lands here.
                    int val; dr.tryConvert(out val);
                    _latestIsaCoValue = val;
                    OnIsaCoChanged?.Invoke(val);
                }
                else if (dr.requestId == 59)
                {
                    int val; dr.tryConvert(out val);
                    _latestManSqValue = val;
                    OnManSqChanged?.Invoke(val);
                }
                else if (dr.requestId == 60)
                {
                    int val; dr.tryConvert(out val);
                    _latestPlayValue = val;
                    OnPlayChanged?.Invoke(val);
                }
                else if (dr.requestId == 61)
                {
                    // Id 61's integer altitude. The Double altitude from id 81 goes to a separate
                    // float field in the second chain.
                    int val; dr.tryConvert(out val);
                    _latestAltitudeValue = val;
                    OnAltitudeChanged?.Invoke(val);
                }
                else if (dr.requestId == 62)
                {
                    // Id 62 lands here. Id 83 reads the same expression and lands in
                    // _avionicsValue, so both fields follow the same potentiometer.
                    int val; dr.tryConvert(out val);
                    _latestLight5Value = val;
                    OnLight5Changed?.Invoke(val);
                }
                else if (dr.requestId == 63)
                {
                    int val; dr.tryConvert(out val);
                    _latestAltStaticValue = val;
                    OnAltStaticChanged?.Invoke(val);
                }
                else if (dr.requestId == 64)
                {
                    // The time is stored here before the acquisition check at the end of this same
                    // call. The record that carries time past 5 therefore triggers the send
                    // without waiting for another record.
                    int val; dr.tryConvert(out val);
                    _latestGameTimeValue = val;
                    OnGameTimeChanged?.Invoke(val);
                }
                else if (dr.requestId == 65)
                {
                    // Second breaker group, with the same pattern as the earlier breaker branches
                    // but writing the _lineBreaker… fields.
                    int val; dr.tryConvert(out val);
                    _lineBreakerCbnValue = val;
                    OnLineBreakerCbnChanged?.Invoke(val);
                }
                else if (dr.requestId == 66)
                {
                    // Id 66 and id 26 watch the same breaker. This branch updates only the
                    // _lineBreaker copy and its event.
                    int val; dr.tryConvert(out val);
                    _lineBreakerFlpValue = val;
                    OnLineBreakerFlpChanged?.Invoke(val);
                }
                else if (dr.requestId == 67)
                {
                    int val; dr.tryConvert(out val);
                    _lineBreakerInstValue = val;
                    OnLineBreakerInstChanged?.Invoke(val);
                }
                else if (dr.requestId == 68)
                {
                    int val; dr.tryConvert(out val);
                    _lineBreakerBus1Value = val;
                    OnLineBreakerBus1Changed?.Invoke(val);
                }
                else if (dr.requestId == 69)
                {
                    int val; dr.tryConvert(out val);
                    _lineBreakerBus2Value = val;
                    OnLineBreakerBus2Changed?.Invoke(val);
                }
                else if (dr.requestId == 70)
                {
                    int val; dr.tryConvert(out val);
                    _lineBreakerTurnValue = val;
                    OnLineBreakerTurnChanged?.Invoke(val);
                }
                else if (dr.requestId == 71)
                {
                    int val; dr.tryConvert(out val);
                    _lineBreakerInstLtsValue = val;
                    OnLineBreakerInstLtsChanged?.Invoke(val);
                }
                else if (dr.requestId == 72)
                {
                    int val; dr.tryConvert(out val);
                    _lineBreakerWarnValue = val;
                    OnLineBreakerWarnChanged?.Invoke(val);
                }
                else if (dr.requestId == 73)
                {
                    int val; dr.tryConvert(out val);
                    _lineBreakerAltFldValue = val;
                    OnLineBreakerAltFldChanged?.Invoke(val);
                }

                // This second chain, ids 74 to 81, is independent of the first, not an
                // else-branch of it.
                if (dr.requestId == 74)
                {
                    // Read into a float local to match OnAirspeedChanged, although the request was
                    // saved as Double.
                    float val; dr.tryConvert(out val);
                    _airValue = val;
                    OnAirspeedChanged?.Invoke(val);
                }
                else if (dr.requestId == 75)
                {
                    // Id 75 feeds _tacValue and OnTrueAirspeedCalibrateChanged as a float.
                    float val; dr.tryConvert(out val);
                    _tacValue = val;
                    OnTrueAirspeedCalibrateChanged?.Invoke(val);
                }
               else if (dr.requestId == 76)
                {
                    float val; dr.tryConvert(out val);
                    _barValue = val;
                    OnAttitudeBarsChanged?.Invoke(val);
                }
                else if (dr.requestId == 77)
                {
                    float val; dr.tryConvert(out val);
                    _bankValue = val;
                    OnAttitudeBankChanged?.Invoke(val);
                }
                else if (dr.requestId == 78)
                {
                    float val; dr.tryConvert(out val);
                    _pitchValue = val;
                    OnAttitudePitchChanged?.Invoke(val);
                }
                else if (dr.requestId == 79)
                {
                    // Id 79 is read as an int although it sits in the float chain, matching its
                    // Integer request.
                    int val; dr.tryConvert(out val);
                    _engValue = val;
                    OnEngineComChanged?.Invoke(val);
                }
                else if (dr.requestId == 80)
                {
                    // Kohlsman setting from id 80, kept as a float so fractional values reach
                    // subscribers.
                    float val; dr.tryConvert(out val);
                    _kohlValue = val;
                    OnKohlsmanChanged?.Invoke(val);
                }
                else if (dr.requestId == 81)
                {
                    float val; dr.tryConvert(out val);
                    _altValue = val;
                }
                else if (dr.requestId == 82)
                {
                    // Brightness ids 82 to 85 are integers and keep the store-then-raise order of
                    // the other branches.
                    int val; dr.tryConvert(out val);
                    _brightValue = val;
                    OnInstrumentBrightnessChanged?.Invoke(val);
                }
                else if (dr.requestId == 83)
                {
                    // Id 83 writes _avionicsValue. Because its request shares an expression with
                    // id 62, this value tracks the Light5 field.
                    int val; dr.tryConvert(out val);
                    _avionicsValue = val;
                    OnAvionicsBrightnessChanged?.Invoke(val);
                }
                else if (dr.requestId == 84)
                {
                    int val; dr.tryConvert(out val);
                    _brightValue20 = val;
                    OnInstrumentBrightnessChanged20?.Invoke(val);
                }
                else if (dr.requestId == 85)
                {
                    int val; dr.tryConvert(out val);
                    _avionicsValue20 = val;
                    // Last branch of the second chain. A record id above 85 matches nothing here
                    // and only reaches the acquisition check below.
                    OnAvionicsBrightnessChanged20?.Invoke(val);
                }
                // Controller acquisition is edge-triggered on simulation time. The first record
                // seen after time exceeds 5 sends "Acquire" once. A later reading below 5 clears
                // the flag so the next run past 5 acquires again. For example, readings 3, 6, 7
                // send once at 6; then 2, 8 send again at 8. A reading of exactly 5 neither sends
                // nor clears.
                if (_latestGameTimeValue > 5 && _hasAcquiredController == false)
                {
                    // The flag is set only after this call and the log line return. If either
                    // throws, the exception leaves the handler with the flag still false, so the
                    // next record tries again.
                    CommandBridge.AcquireControllerStateSend("Acquire");
                    System.Diagnostics.Debug.WriteLine("Game Time: " + _latestGameTimeValue);
                    _hasAcquiredController = true;
                }
                else if (_latestGameTimeValue < 5)
                {
                    // Any record with the cached time under 5 clears the flag. This includes
                    // records before id 64 has delivered anything, since the cache starts at 0.
                    _hasAcquiredController = false;
                }
            }
        }
        /// <summary>
        /// Replays cached values to current subscribers without contacting the simulator, for
        /// example for a listener attached after data has already arrived. Before any record
        /// arrives, it sends the default zeros. It raises events in its own fixed order, not
        /// request-id order, and unlike DataReceiverHandler it never runs the acquisition check.
        /// </summary>
        public void RetriggerEvents()
        {
            // Trigger events based on the latest stored values
            OnTrimIndicatorChanged?.Invoke(_latestTrimIndicatorValue);
            OnAutoPilotChanged?.Invoke(_latestAutoPilotValue);
            OnEngineChanged?.Invoke(_latestEngineValue);
            OnCrashChanged?.Invoke(_latestCrashValue);
            OnELTChanged?.Invoke(_latestELTValue);
            OnCom1MicChanged?.Invoke(_latestCom1MicValue);
            OnCom1Changed?.Invoke(_latestCom1Value);
            OnCom2MicChanged?.Invoke(_latestCom2MicValue);
            OnCom2Changed?.Invoke(_latestCom2Value);
            OnSpeakerChanged?.Invoke(_latestSpeakerValue);
            OnMkrMuteChanged?.Invoke(_latestMkrMuteValue);
            OnHiSensChanged?.Invoke(_latestHiSensValue);
            OnDMEChanged?.Invoke(_latestDMEValue);
            OnNav1Changed?.Invoke(_latestNav1Value);
            OnNav2Changed?.Invoke(_latestNav2Value);
            OnIMChanged?.Invoke(_latestIMValue);
            OnISAChanged?.Invoke(_latestISAValue);
            OnADFChanged?.Invoke(_latestADFValue);
            OnFLPIndicatorChanged?.Invoke(_latestFLPIndicatorValue);
            OnBreakerAltFldChanged?.Invoke(_latestBreakerAltFldValue);
            OnBreakerWarnChanged?.Invoke(_latestBreakerWarnValue);
            OnBreakerFuelPumpChanged?.Invoke(_latestBreakerFuelPumpValue);
            OnBreakerBcnLtChanged?.Invoke(_latestBreakerBcnLtValue);
            OnBreakerLandLtChanged?.Invoke(_latestBreakerLandLtValue);
            OnBreakerLtsPwrChanged?.Invoke(_latestBreakerLtsPwrValue);
            OnBreakerFlapChanged?.Invoke(_latestBreakerFlapValue);
            OnBreakerAvn1Changed?.Invoke(_latestBreakerAvn1Value);
            OnBreakerPitotHeatChanged?.Invoke(_latestBreakerPitotHeatValue);
            OnBreakerNavLtsChanged?.Invoke(_latestBreakerNavLtsValue);
            OnBreakerRecogChanged?.Invoke(_latestBreakerRecogValue);
            OnBreakerStrobeLtsChanged?.Invoke(_latestBreakerStrobeLtsValue);
            OnBreakerPanelsLtsChanged?.Invoke(_latestBreakerPanelsLtsValue);
            OnBreakerAvn2Changed?.Invoke(_latestBreakerAvn2Value);
            OnBreakerEssPfdChanged?.Invoke(_latestBreakerEssPfdValue);
            OnBreakerEssAdcChanged?.Invoke(_latestBreakerEssAdcValue);
            OnBreakerEssNav1Changed?.Invoke(_latestBreakerEssNav1Value);
            OnBreakerEssComm1Changed?.Invoke(_latestBreakerEssComm1Value);
            OnBreakerEssStbyIndChanged?.Invoke(_latestBreakerEssStbyIndValue);
            OnBreakerEssStbyBattChanged?.Invoke(_latestBreakerEssStbyBattValue);
            OnBreakerAvn1PfdChanged?.Invoke(_latestBreakerAvn1PfdValue);
            OnBreakerAvn1AdcChanged?.Invoke(_latestBreakerAvn1AdcValue);
            OnBreakerAvn1Nav1Changed?.Invoke(_latestBreakerAvn1Nav1Value);
            OnBreakerAvn1FisChanged?.Invoke(_latestBreakerAvn1FisValue);
            OnBreakerAvn2MfdChanged?.Invoke(_latestBreakerAvn2MfdValue);
            OnBreakerXpndrChanged?.Invoke(_latestBreakerXpndrValue);
            OnBreakerAvn2Nav2Changed?.Invoke(_latestBreakerAvn2Nav2Value);
            OnBreakerAvn2Comm2Changed?.Invoke(_latestBreakerAvn2Comm2Value);
            OnBreakerAvn2AudioChanged?.Invoke(_latestBreakerAvn2AudioValue);
            OnBreakerAvn2AutopilotChanged?.Invoke(_latestBreakerAvn2AutopilotValue);
            OnCompassChanged?.Invoke(_latestCompassValue);
            OnCom3MicValueChanged?.Invoke(_latestCom3MicValue);
            OnCom3ValueChanged?.Invoke(_latestCom3Value);
            OnSwapComModeChanged?.Invoke(_latestSwapComModeValue);
            OnTelComModeChanged?.Invoke(_latestTelComModeValue);
            OnPAComModeChanged?.Invoke(_latestPAComModeValue);
            OnAuxChanged?.Invoke(_latestAuxValue);
            OnIsaCoChanged?.Invoke(_latestIsaCoValue);
            OnManSqChanged?.Invoke(_latestManSqValue);
            OnPlayChanged?.Invoke(_latestPlayValue);
            OnAltitudeChanged?.Invoke(_latestAltitudeValue);
            OnLight5Changed?.Invoke(_latestLight5Value);
            OnAltStaticChanged?.Invoke(_latestAltStaticValue);
            // Replaying simulation time only raises OnGameTimeChanged. _hasAcquiredController and
            // the acquisition send are left untouched.
            OnGameTimeChanged?.Invoke(_latestGameTimeValue);
            OnLineBreakerCbnChanged?.Invoke(_lineBreakerCbnValue);
            OnLineBreakerFlpChanged?.Invoke(_lineBreakerFlpValue);
            OnLineBreakerInstChanged?.Invoke(_lineBreakerInstValue);
            OnLineBreakerBus1Changed?.Invoke(_lineBreakerBus1Value);
            OnLineBreakerBus2Changed?.Invoke(_lineBreakerBus2Value);
            OnLineBreakerTurnChanged?.Invoke(_lineBreakerTurnValue);
            OnLineBreakerInstLtsChanged?.Invoke(_lineBreakerInstLtsValue);
            OnLineBreakerWarnChanged?.Invoke(_lineBreakerWarnValue);
            OnLineBreakerAltFldChanged?.Invoke(_lineBreakerAltFldValue);
            // Float values are replayed after all the integer ones. Subscribers that depend on
            // order should follow this sequence, not request ids.
            OnAirspeedChanged?.Invoke(_airValue);
            OnTrueAirspeedCalibrateChanged?.Invoke(_tacValue);
            OnAttitudeBarsChanged?.Invoke(_barValue);
            OnAttitudeBankChanged?.Invoke(_bankValue);
            OnAttitudePitchChanged?.Invoke(_pitchValue);
            OnEngineComChanged?.Invoke(_engValue);
            OnKohlsmanChanged?.Invoke(_kohlValue);
            OnInstrumentBrightnessChanged?.Invoke(_brightValue);
            OnAvionicsBrightnessChanged?.Invoke(_avionicsValue);
            OnInstrumentBrightnessChanged20?.Invoke(_brightValue20);
            OnAvionicsBrightnessChanged20?.Invoke(_avionicsValue20);
            // Logged once per replay, after all subscribers have returned.
            System.Diagnostics.Debug.WriteLine("WASim events retriggered with latest values.");
        }

        /// <summary>
        /// Tears down the client in order: simulator connection first, then server, then Dispose,
        /// then the property is cleared. Cached values and event subscribers remain, so
        /// RetriggerEvents still replays the last values afterwards.
        /// </summary>
        public void CloseWASim()
        {
            // The null check makes a second call, or a call before InitializeWASim, do nothing.
            if (WASimClient != null)
            {
                // Release resources
                WASimClient.disconnectSimulator();
                WASimClient.disconnectServer();
                // Disposed only after both disconnects have returned.
                WASimClient.Dispose();
                // Clearing the property makes CheckWasimConnection return false without touching
                // the disposed object.
                WASimClient = null;
            }
        }
    }
}
