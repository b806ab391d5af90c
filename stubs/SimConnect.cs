// Stand-in for Microsoft.FlightSimulator.SimConnect, the managed SimConnect client of Microsoft Flight
// Simulator (the host program). It lets the project's code run without the simulator: the constructor
// connects, every call is accepted, ReceiveMessage delivers nothing and no data arrives.
using System;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public class SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uEventID;
        public uint dwData;
    }
    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }
    public enum SIMCONNECT_DATATYPE { FLOAT32 = 3 }
    public enum SIMCONNECT_PERIOD { SIM_FRAME = 3 }
    [Flags] public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0 }
    [Flags] public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY = 16 }

    public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        public event RecvEventEventHandler OnRecvEvent;
        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;

        /// <summary>
        /// The constructor succeeds with no simulator running; the real SimConnect constructor
        /// throws a COMException when it cannot connect.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex) { }

        public void Dispose() { }
        /// <summary>
        /// ReceiveMessage does nothing here, so none of the OnRecv events is ever raised; the real
        /// client dispatches pending messages to them.
        /// </summary>
        public void ReceiveMessage() { }
        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName) { }
        public void MapClientEventToSimEvent(Enum EventID, string EventName) { }
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags) { }
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID) { }
        public void RegisterDataDefineStruct<T>(Enum dwID) { }
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
                                           SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) { }
    }
}
