// Replacement for XPlaneConnector, a UDP client for X-Plane, with the members the project calls.
// It speaks X-Plane's documented UDP datagrams: an "RREF" request (frequency, index, dataref path)
// subscribes to a dataref and a request with frequency 0 ends it; X-Plane answers with "RREF"
// datagrams of (index, float value) pairs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace XPlaneConnector
{
    public class DataRefElement
    {
        public string DataRef { get; set; }
    }

    public class XPlaneConnector : IDisposable
    {
        private readonly IPEndPoint _xplane;
        private readonly List<(DataRefElement Element, int Frequency, Action<DataRefElement, float> OnChange)> _subscriptions = new();
        private UdpClient _client;

        public XPlaneConnector(string ip = "127.0.0.1", int xplanePort = 49000)
        {
            _xplane = new IPEndPoint(IPAddress.Parse(ip), xplanePort);
        }

        /// <summary>Opens the socket, asks for every dataref subscribed so far and starts listening.</summary>
        public void Start()
        {
            if (_client != null) return;
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            lock (_subscriptions)
                for (int i = 0; i < _subscriptions.Count; i++)
                    SendRequest(i, _subscriptions[i].Frequency);
            _ = Task.Run(() => ReceiveLoop(_client));
        }

        public void Subscribe(DataRefElement dataref, int frequency = -1, Action<DataRefElement, float> onchange = null)
        {
            int index;
            lock (_subscriptions)
            {
                index = _subscriptions.Count;
                _subscriptions.Add((dataref, frequency, onchange));
            }
            if (_client != null) SendRequest(index, frequency);
        }

        /// <summary>Unsubscribes every dataref (frequency 0) and closes the socket.</summary>
        public void Stop(int timeout = 5000)
        {
            // The timeout argument is never read: the socket closes as soon as the unsubscribe
            // requests go out, whereas the library waits up to timeout milliseconds for its
            // background tasks to end.
            if (_client == null) return;
            lock (_subscriptions)
                for (int i = 0; i < _subscriptions.Count; i++)
                    SendRequest(i, 0);
            _client.Close();
            _client = null;
        }

        public void Dispose() => Stop();

        private void SendRequest(int index, int frequency)
        {
            // "RREF\0", int32 frequency, int32 index, 400-byte null-padded dataref path.
            byte[] datagram = new byte[413];
            Encoding.ASCII.GetBytes("RREF").CopyTo(datagram, 0);
            BitConverter.GetBytes(frequency).CopyTo(datagram, 5);
            BitConverter.GetBytes(index).CopyTo(datagram, 9);
            Encoding.ASCII.GetBytes(_subscriptions[index].Element.DataRef).CopyTo(datagram, 13);
            try { _client?.Send(datagram, datagram.Length, _xplane); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private async Task ReceiveLoop(UdpClient client)
        {
            while (true)
            {
                UdpReceiveResult result;
                try { result = await client.ReceiveAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (client != _client) return; continue; }

                byte[] data = result.Buffer;
                if (data.Length < 5 || Encoding.ASCII.GetString(data, 0, 4) != "RREF") continue;
                for (int offset = 5; offset + 8 <= data.Length; offset += 8)
                {
                    int index = BitConverter.ToInt32(data, offset);
                    float value = BitConverter.ToSingle(data, offset + 4);
                    (DataRefElement Element, int Frequency, Action<DataRefElement, float> OnChange) sub;
                    lock (_subscriptions)
                    {
                        if (index < 0 || index >= _subscriptions.Count) continue;
                        sub = _subscriptions[index];
                    }
                    sub.OnChange?.Invoke(sub.Element, value);
                }
            }
        }
    }
}

namespace XPlaneConnector.DataRefs
{
    public sealed class DataRefs
    {
        private static DataRefElement Ref(string path) => new DataRefElement { DataRef = path };

        public static DataRefElement Cockpit2GaugesIndicatorsAirspeedKtsPilot => Ref("sim/cockpit2/gauges/indicators/airspeed_kts_pilot");
        public static DataRefElement Cockpit2GaugesIndicatorsTrueAirspeedKtsPilot => Ref("sim/cockpit2/gauges/indicators/true_airspeed_kts_pilot");
        public static DataRefElement Cockpit2GaugesIndicatorsRollVacuumDegPilot => Ref("sim/cockpit2/gauges/indicators/roll_vacuum_deg_pilot");
        public static DataRefElement Cockpit2GaugesIndicatorsPitchVacuumDegPilot => Ref("sim/cockpit2/gauges/indicators/pitch_vacuum_deg_pilot");
        public static DataRefElement CockpitMiscAhAdjust => Ref("sim/cockpit/misc/ah_adjust");
        public static DataRefElement FlightmodelMiscHInd => Ref("sim/flightmodel/misc/h_ind");
        public static DataRefElement FlightmodelMiscHIndCopilot => Ref("sim/flightmodel/misc/h_ind_copilot");
        public static DataRefElement CockpitMiscBarometerSetting => Ref("sim/cockpit/misc/barometer_setting");
        public static DataRefElement CockpitMiscBarometerSetting2 => Ref("sim/cockpit/misc/barometer_setting2");
        public static DataRefElement FlightmodelMiscTurnrateRoll => Ref("sim/flightmodel/misc/turnrate_roll");
        public static DataRefElement Cockpit2GaugesIndicatorsSlipDeg => Ref("sim/cockpit2/gauges/indicators/slip_deg");
        public static DataRefElement CockpitElectricalBatteryOn => Ref("sim/cockpit/electrical/battery_on");
        public static DataRefElement Cockpit2GaugesIndicatorsHeadingVacuumDegMagPilot => Ref("sim/cockpit2/gauges/indicators/heading_vacuum_deg_mag_pilot");
        public static DataRefElement CockpitAutopilotHeadingMag => Ref("sim/cockpit/autopilot/heading_mag");
        public static DataRefElement Cockpit2GaugesIndicatorsVviFpmPilot => Ref("sim/cockpit2/gauges/indicators/vvi_fpm_pilot");
        public static DataRefElement OperationFailuresRelVacuum => Ref("sim/operation/failures/rel_vacuum");
    }
}
