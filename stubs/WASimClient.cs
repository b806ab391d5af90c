// Stand-in for WASimCommander.CLI, the client of the WASimCommander module that runs inside Microsoft
// Flight Simulator (the host program). It lets the project's code run without the simulator:
// connecting answers OK, every calculator code string and every data request is kept in order, and
// data arrives only when a test plays the simulator's side through SimulateData.
using System;
using System.Collections.Generic;
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Structs;

namespace WASimCommander.CLI
{
}

namespace WASimCommander.CLI.Enums
{
    public enum CalcResultType : byte { None = 0, Double = 1, Integer = 2, String = 3, Formatted = 4 }
    public enum UpdatePeriod : byte { Never = 0, Once = 1, Tick = 2, Millisecond = 3 }
    public enum HR { OK = 0 }
}

namespace WASimCommander.CLI.Structs
{
    public class DataRequest
    {
        public uint requestId;
        public CalcResultType resultType;
        public string calculatorCode;

        public DataRequest(uint requestId, CalcResultType resultType, string calculatorCode, uint valueSize)
        {
            this.requestId = requestId;
            this.resultType = resultType;
            this.calculatorCode = calculatorCode;
        }

        public DataRequest(uint requestId, CalcResultType resultType, string calculatorCode, uint valueSize,
                           UpdatePeriod period, uint interval, float deltaEpsilon)
            : this(requestId, resultType, calculatorCode, valueSize) { }
    }

    public class DataRequestRecord : DataRequest
    {
        private readonly object _value;

        public DataRequestRecord(DataRequest request, object value)
            : base(request.requestId, request.resultType, request.calculatorCode, 0)
        {
            _value = value;
        }

        public bool tryConvert<T>(out T result) where T : struct
        {
            try
            {
                result = (T)Convert.ChangeType(_value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                result = default;
                return false;
            }
        }
    }
}

namespace WASimCommander.CLI.Client
{
    public class WASimClient : IDisposable
    {
        private bool _connected;

        /// <summary>Every calculator code string given to executeCalculatorCode, in order.</summary>
        public List<string> ExecutedCode { get; } = new List<string>();
        /// <summary>Every data request given to saveDataRequestAsync, in order.</summary>
        public List<DataRequest> DataRequests { get; } = new List<DataRequest>();

        public delegate void DataDelegate(DataRequestRecord dr);
        public event DataDelegate OnDataReceived;

        public WASimClient(uint clientId) { }

        public bool isConnected() => _connected;
        public HR connectServer(uint? timeout = null) => Connect();
        public HR connectSimulator(uint? timeout = null) => Connect();
        private HR Connect()
        {
            _connected = true;
            return HR.OK;
        }
        public void disconnectSimulator() => _connected = false;
        public void disconnectServer() => _connected = false;
        public void Dispose() => _connected = false;

        public HR executeCalculatorCode(string code)
        {
            lock (ExecutedCode) ExecutedCode.Add(code);
            return HR.OK;
        }

        public HR saveDataRequestAsync(DataRequest request)
        {
            lock (DataRequests) DataRequests.Add(request);
            return HR.OK;
        }

        /// <summary>The simulator's side: delivers a value for a saved request, as the module would.</summary>
        public void SimulateData(uint requestId, object value)
        {
            DataRequest request;
            lock (DataRequests) request = DataRequests.FindLast(r => r.requestId == requestId);
            OnDataReceived?.Invoke(new DataRequestRecord(request, value));
        }
    }
}
