using System;
using WASimCommander.CLI.Client;
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Structs;
using System.Diagnostics;

namespace RenneRia
{
    /// <summary>
    /// This is a process-wide singleton that holds the WASim client. It keeps the last value of
    /// each request so that reloaded views can be repopulated.
    /// </summary>
    public class WASimSkyview
    {

        private static readonly object _lock = new object();
        private static WASimSkyview? _instance;

        /// <summary>
        /// Each event carries one request id's value. The id-to-event mapping is fixed in
        /// DataReceiverHandler.
        /// </summary>
        public event Action<float>? OnAirspeedChanged; // Adding it to datarefs to be triggered by the Event and send new values

        public event Action<float>? OnTrueAirspeedCalibrateChanged;

        public event Action<float>? OnAttitudeBarsChanged;

        public event Action<float>? OnAttitudeBankChanged;

        public event Action<float>? OnAttitudePitchChanged;

        public event Action<int>? OnEngineComChanged;

        public event Action<float>? OnKohlsmanChanged;

        public event Action<float>? OnAltitudeChanged;

        public event Action<int>? OnInstrumentBrightnessChanged;

        public event Action<int>? OnAvionicsBrightnessChanged;

        public event Action<int>? OnInstrumentBrightnessChanged20;

        public event Action<int>? OnAvionicsBrightnessChanged20;


        #region values

        private float _airValue = 0;

        private float _tacValue = 0;

        private float _barValue = 0;

        private float _bankValue = 0;

        private float _pitchValue = 0;

        private int _engValue = 0;

        private float _kohlValue = 0;

        private float _altValue = 0;

        private int _brightValue = 0;

        private int _avionicsValue = 0;

        private int _brightValue20 = 0;

        private int _avionicsValue20 = 0;

        #endregion

        // Constructor
        private WASimSkyview()
        {

        }

        // The actual client
        public WASimCommander.CLI.Client.WASimClient? WASimClient { get; private set; }


        public static WASimSkyview Instance
        {
            get
            {
                // The lock makes concurrent first accesses create exactly one instance. Later
                // calls still take the lock.
                lock(_lock) // Every tick counts, we cannot allow double inits at the same time.
                {
                    if (_instance == null)
                    {
                        _instance = new WASimSkyview();
                    }
                    return _instance;
                }
            }
        }

        // Initializes client
        public bool InitializeWASim()
        {

            // Calling this again replaces the client without disconnecting or disposing the
            // previous one, and the old handler subscription remains.
            WASimClient = new WASimClient(2); // New WASim client
            WASimClient.connectServer(); // Connects to the WASim server
            WASimClient.connectSimulator(); // Connects to flightsimulator
            // The handler is attached after both connect calls, so records delivered before this
            // line have no listener.
            WASimClient.OnDataReceived += DataReceiverHandler; // Asigns the DataReceiverhandler to this instance


            // Sub data, with display name and references via datarequest class from WASim.


            WASimClient.saveDataRequestAsync(new DataRequest // Airspeed indicated
                (
                1,
                CalcResultType.Double,
                "(A:AIRSPEED INDICATED, knots)",
                4294967291,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );


            WASimClient.saveDataRequestAsync(new DataRequest // Airspeed true calibrated
                (
                2,
                CalcResultType.Double,
                "(A:AIRSPEED TRUE CALIBRATE, degrees)",
                4294967291,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Attitude bars
                (
                3,
                CalcResultType.Double,
                "(A:ATTITUDE BARS POSITION, percent over 100)",
                4294967291,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Attitude bank
                (
                4,
                CalcResultType.Double,
                "(A:ATTITUDE INDICATOR BANK DEGREES, radians)",
                4294967291,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Attitude pitch
                (
                5,
                CalcResultType.Double,
                "(A:ATTITUDE INDICATOR PITCH DEGREES, radians)",
                4294967291,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            // This request is typed as Integer, and the handler reads it as int.
            WASimClient.saveDataRequestAsync(new DataRequest // Engine combustion:1
                (
                6,
                CalcResultType.Integer,
                "(A:GENERAL ENG COMBUSTION:1, Bool)",
                4294967293,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest //Kohlsman
                (
                7,
                CalcResultType.Double,
                "(A:KOHLSMAN SETTING HG:2, inHg)",
                4294967291,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Indicated altitude
                (
                8,
                CalcResultType.Double,
                "(A:INDICATED ALTITUDE:2, feet)",
                4294967291,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Lighting panel 2
                (
                9,
                CalcResultType.Integer,
                "(L:LIGHTING_PANEL_2, Number)",
                4294967293,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Lighting potentiometer 5
                (
                10,
                CalcResultType.Integer,
                "(L:LIGHTING_POTENTIOMETER_5, Number)",
                4294967293,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Lighting panel 1
                (
                11,
                CalcResultType.Integer,
                "(L:LIGHTING_PANEL_1, Number)",
                4294967293,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );

            WASimClient.saveDataRequestAsync(new DataRequest // Lighting potentiometer 4
                (
                12,
                CalcResultType.Integer,
                "(L:LIGHTING_POTENTIOMETER_4, Number)",
                4294967293,
                UpdatePeriod.Millisecond,
                25,
                0f
                )
            );
            // This returns true unconditionally. Connection outcomes are not checked here.
            return true;
        }


        // Data manager
        private void DataReceiverHandler(DataRequestRecord? dr)
        {
            // A null record matches no branch and is ignored, as is any id outside 1–12.
            if (dr != null && dr.requestId == 1)
            {
                // The tryConvert result is ignored. On a failed conversion, data keeps whatever
                // tryConvert leaves in it, and that is both stored and broadcast.
                dr.tryConvert(out float data);
                _airValue = data; // Saves the current value
                OnAirspeedChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 2)
            {
                dr.tryConvert(out float data);
                _tacValue = data; // Saves the current value
                OnTrueAirspeedCalibrateChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 3)
            {
                dr.tryConvert(out float data);
                _barValue = data; // Saves the current value
                OnAttitudeBarsChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 4)
            {
                dr.tryConvert(out float data);
                _bankValue = data; // Saves the current value
                OnAttitudeBankChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 5)
            {
                dr.tryConvert(out float data);
                _pitchValue = data; // Saves the current value
                OnAttitudePitchChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 6)
            {
                // The int-typed requests (6, 9–12) must be read with int. Reading them as float
                // would change the stored field type.
                dr.tryConvert(out int data);
                _engValue = data; // Saves the current value
                OnEngineComChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 7)
            {
                dr.tryConvert(out float data);
                _kohlValue = data; // Saves the current value
                OnKohlsmanChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 8)
            {
                dr.tryConvert(out float data);
                _altValue = data; // Saves the current value
                OnAltitudeChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 9)
            {
                dr.tryConvert(out int data);
                _brightValue = data; // Saves the current value
                OnInstrumentBrightnessChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 10)
            {
                dr.tryConvert(out int data);
                _avionicsValue = data; // Saves the current value
                OnAvionicsBrightnessChanged?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 11)
            {
                dr.tryConvert(out int data);
                _brightValue20 = data; // Saves the current value
                OnInstrumentBrightnessChanged20?.Invoke(data); // Invokes the event, to update the DataRef
            }
            else if (dr != null && dr.requestId == 12)
            {
                dr.tryConvert(out int data);
                _avionicsValue20 = data; // Saves the current value
                OnAvionicsBrightnessChanged20?.Invoke(data); // Invokes the event, to update the DataRef
            }
        }


        // To retrigger events if the SkyView gets replaced or reloaded by user acitvity
        public void RetriggerEvents()
        {
            OnAirspeedChanged?.Invoke(_airValue); // Trigger the events with the Airvalue stored
            OnTrueAirspeedCalibrateChanged?.Invoke(_tacValue); // Trigger the events with the TacValue stored
            OnAttitudeBarsChanged?.Invoke(_barValue); // Trigger the events with the Barvalue stored
            OnAttitudeBankChanged?.Invoke(_bankValue); // Trigger the events with the Bankvalue stored
            OnAttitudePitchChanged?.Invoke(_pitchValue); // Trigger the events with the Pitchvalue stored
            OnEngineComChanged?.Invoke(_engValue); // Trigger the events with the Engvalue stored
            OnKohlsmanChanged?.Invoke(_kohlValue); // Trigger the events with the Kohlvalue stored
            OnAltitudeChanged?.Invoke(_altValue); // Trigger the events with the AltValue stored
            OnInstrumentBrightnessChanged?.Invoke(_brightValue); // Trigger the events with the BrightValue stored
            OnAvionicsBrightnessChanged?.Invoke(_avionicsValue); // Trigger the events with the AvionicsValue stored
            OnInstrumentBrightnessChanged20?.Invoke(_brightValue20); // Trigger the events with the BrightValue20 stored
            OnAvionicsBrightnessChanged20?.Invoke(_avionicsValue20); // Trigger the events with the AvionicsValue20 stored

            // This is written to the debug output only.
            Debug.WriteLine("WASim events retriggered with latest values."); // For logging purpose

        }

        // Closes connects with client
        public void CloseWASim()
        {
            if (WASimClient != null)
            {
                // Shutdown order is simulator, then server, then dispose. The property is nulled
                // so a repeat call does nothing.
                WASimClient.disconnectSimulator();
                WASimClient.disconnectServer();
                WASimClient.Dispose();
                WASimClient = null;
            }
        }
    }
}
