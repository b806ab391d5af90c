/*
 * Keeps one process-wide instance that subscribes to a fixed set of X-Plane datarefs through the
 * shared XPC connector and republishes each update as an instance event. Every subscription
 * callback first stores the value in _lastValues under a fixed key, then raises the matching
 * event. This lets the Retrigger methods replay the latest readings to handlers that attached
 * after the data arrived. The first read of Instance builds the object, and its constructor
 * subscribes at once, which also creates the XPC connector if it doesn't exist yet.
 * ResetSubscriptions detaches all handlers, forgets the stored values and subscribes again.
 */
using System;
using System.Collections.Generic;
using XPlaneConnector.DataRefs;
using XPlaneConnector;

namespace RenneRia
{
    public class DataRefSubscriptionManagerSkyview
    {
        private static DataRefSubscriptionManagerSkyview _instance;
        public event Action<float> Airspeed;
        public event Action<float> TrueAirspeed;
        public event Action<float> TAS;

        public event Action<float> Pitch;
        public event Action<float> Roll;

        public event Action<float> AHAdjust;
        public event Action<float> Engine;
        public event Action<float> Altimeter;
        public event Action<float> Altimeter2;
        public event Action<float> Barometer;
        public event Action<float> Barometer2;

        public event Action<float> TurnRate;
        public event Action<float> SlipDeg;

        public event Action<float> Battery;

        public event Action<float> Heading;
        public event Action<float> Gyro;

        public event Action<float> VSI;


        public event Action<float> Brightness;

        public event Action<float> Vacuum;



        public static DataRefSubscriptionManagerSkyview Instance
        {
            get
            {
                // The check and the construction run together under _lock, so two threads reading
                // Instance at the same moment can't both build the manager and subscribe twice.
                // _lock is declared at the end of the class, but static initializers complete
                // before the type is first used, so it is set by then.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new DataRefSubscriptionManagerSkyview();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Keys are the literal strings used in the callbacks and in the Retrigger methods. A key
        /// spelled differently in one place makes the replay fall back to 0.
        /// </summary>
        private readonly Dictionary<string, float> _lastValues = new();
        /// <summary>
        /// The constructor is private, so Instance is the only way to get the manager. Subscribing
        /// here means updates can arrive before any handler is attached; such updates are only
        /// stored.
        /// </summary>
        private DataRefSubscriptionManagerSkyview()
        {
            SubscribeToAllDataRefs();
        }
        private void SubscribeToAllDataRefs()
        {
            // KTS AIRSPEED - Pilot Side
            XPC.Instance.Connector.Subscribe(DataRefs.Cockpit2GaugesIndicatorsAirspeedKtsPilot, 100000, (element, value) =>
            {
                // The value is stored before the event is raised, so a handler that calls a
                // Retrigger method from inside its own callback already sees the new reading.
                _lastValues["Airspeed"] = value;
                Airspeed?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.Cockpit2GaugesIndicatorsTrueAirspeedKtsPilot, 100000, (element, value) =>
            {
                _lastValues["TrueAirspeed"] = value;
                TrueAirspeed?.Invoke(value);
            });

            // A raw DataRefElement with a path string is used where the predefined DataRefs list
            // is not. In later paths, a bracketed suffix such as [0] selects one element of an
            // array dataref.
            XPC.Instance.Connector.Subscribe(new DataRefElement { DataRef = "laminar/c172/knob_TAS" }, 100000, (element, value) =>
            {
                _lastValues["TAS"] = value;
                TAS?.Invoke(value);
            });


            XPC.Instance.Connector.Subscribe(DataRefs.Cockpit2GaugesIndicatorsRollVacuumDegPilot, 1000000, (element, value) =>
            {
                _lastValues["Roll"] = value;
                Roll?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.Cockpit2GaugesIndicatorsPitchVacuumDegPilot, 100000, (element, value) =>
            {
                _lastValues["Pitch"] = value;
                Pitch?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.CockpitMiscAhAdjust, 100000, (element, value) =>
            {
                _lastValues["AHAdjust"] = value;
                AHAdjust?.Invoke(value);
            });


            XPC.Instance.Connector.Subscribe(new DataRefElement { DataRef = "sim/flightmodel/engine/ENGN_running[0]" }, 100000, (element, value) =>
            {
                _lastValues["Engine"] = value;
                Engine?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.FlightmodelMiscHInd, 100000, (element, value) =>
            {
                _lastValues["Altimeter"] = value;
                Altimeter?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.FlightmodelMiscHIndCopilot, 100000, (element, value) =>
            {
                _lastValues["Altimeter2"] = value;
                Altimeter2?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.CockpitMiscBarometerSetting, 100000, (element, value) =>
            {
                _lastValues["Barometer"] = value;
                Barometer?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.CockpitMiscBarometerSetting2, 100000, (element, value) =>
            {
                _lastValues["Barometer2"] = value;
                Barometer2?.Invoke(value);
            });


            XPC.Instance.Connector.Subscribe(DataRefs.FlightmodelMiscTurnrateRoll, 100000, (element, value) =>
            {
                _lastValues["TurnRate"] = value;
                TurnRate?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.Cockpit2GaugesIndicatorsSlipDeg, 100000, (element, value) =>
            {
                _lastValues["SlipDeg"] = value;
                SlipDeg?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.CockpitElectricalBatteryOn, 100000, (element, value) =>
            {
                _lastValues["Battery"] = value;
                Battery?.Invoke(value);
            });


            XPC.Instance.Connector.Subscribe(DataRefs.Cockpit2GaugesIndicatorsHeadingVacuumDegMagPilot, 100000, (element, value) =>
            {
                _lastValues["Gyro"] = value;
                Gyro?.Invoke(value);
            });

            // Heading is fed from the autopilot magnetic heading dataref, while the vacuum gyro
            // heading goes to Gyro. The two events carry different readings.
            XPC.Instance.Connector.Subscribe(DataRefs.CockpitAutopilotHeadingMag, 100000, (element, value) =>
            {
                _lastValues["Heading"] = value;
                Heading?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.Cockpit2GaugesIndicatorsVviFpmPilot, 100000, (element, value) =>
            {
                _lastValues["VSI"] = value;
                VSI?.Invoke(value);
            });



            XPC.Instance.Connector.Subscribe(new DataRefElement { DataRef = "sim/cockpit2/electrical/instrument_brightness_ratio_manual[3]" }, 100000, (element, value) =>
            {
                _lastValues["Brightness"] = value;
                Brightness?.Invoke(value);
            });

            XPC.Instance.Connector.Subscribe(DataRefs.OperationFailuresRelVacuum, 100000, (element, value) =>
            {
                _lastValues["Vacuum"] = value;
                Vacuum?.Invoke(value);
            });



        }
        /// <summary>
        /// Setting the events to null is possible only inside this class, and it drops every
        /// external handler, so subscribers must attach again afterwards. Until new updates arrive,
        /// the dictionary is empty and every Retrigger method passes 0.
        /// </summary>
        public void ResetSubscriptions()
        {
            Airspeed = null;
            TrueAirspeed = null;
            TAS = null;
            Pitch = null;
            Roll = null;
            AHAdjust = null;
            Engine = null;
            Altimeter = null;
            Altimeter2 = null;
            Barometer = null;
            Barometer2 = null;
            TurnRate = null;
            SlipDeg = null;
            Battery = null;
            Heading = null;
            Gyro = null;
            VSI = null;
            Brightness = null;
            Vacuum = null;

            _lastValues.Clear();
            SubscribeToAllDataRefs();
        }

        /// <summary>
        /// Each Retrigger method raises to all current handlers, not just a newly attached one, and
        /// uses 0f for any key not yet received. For example, if only TrueAirspeed has arrived,
        /// Airspeed and TAS handlers get 0 while TrueAirspeed handlers get the real value.
        /// </summary>
        public void RetriggerAirspeed()
        {
            Airspeed?.Invoke(_lastValues.GetValueOrDefault("Airspeed", 0f));
            TrueAirspeed?.Invoke(_lastValues.GetValueOrDefault("TrueAirspeed", 0f));
            TAS?.Invoke(_lastValues.GetValueOrDefault("TAS", 0f));
        }
        public void RetriggerAttitudeIndicator()
        {
            Roll?.Invoke(_lastValues.GetValueOrDefault("Roll", 0f));
            Pitch?.Invoke(_lastValues.GetValueOrDefault("Pitch", 0f));


            AHAdjust?.Invoke(_lastValues.GetValueOrDefault("AHAdjust", 0f));
            // Engine is replayed here and again in RetriggerDirectionalGyro, so Engine handlers
            // fire once for each of those calls.
            Engine?.Invoke(_lastValues.GetValueOrDefault("Engine", 0f));
            Vacuum?.Invoke(_lastValues.GetValueOrDefault("Vacuum", 0f));
        }


        public void RetriggerAltimeter()
        {
            Altimeter?.Invoke(_lastValues.GetValueOrDefault("Altimeter", 0f));
            Altimeter2?.Invoke(_lastValues.GetValueOrDefault("Altimeter2", 0f));
            Barometer?.Invoke(_lastValues.GetValueOrDefault("Barometer", 0f));
            Barometer2?.Invoke(_lastValues.GetValueOrDefault("Barometer2", 0f));
        }

        public void RetriggerTurnAndSlip()
        {
            TurnRate?.Invoke(_lastValues.GetValueOrDefault("TurnRate", 0f));
            SlipDeg?.Invoke(_lastValues.GetValueOrDefault("SlipDeg", 0f));
            // Battery is replayed with the turn and slip values, so a battery handler also fires
            // whenever RetriggerTurnAndSlip is called.
            Battery?.Invoke(_lastValues.GetValueOrDefault("Battery", 0f));
        }

        public void RetriggerDirectionalGyro()
        {
            Gyro?.Invoke(_lastValues.GetValueOrDefault("Gyro", 0f));
            Heading?.Invoke(_lastValues.GetValueOrDefault("Heading", 0f));
            Engine?.Invoke(_lastValues.GetValueOrDefault("Engine", 0f));
        }

        public void RetriggerVariometer()
        {
            VSI?.Invoke(_lastValues.GetValueOrDefault("VSI", 0f));
        }

        public void RetriggerBrightness()
        {
            Brightness?.Invoke(_lastValues.GetValueOrDefault("Brightness", 0f));
        }



        private static readonly object _lock = new();
    }
}
