using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.FlightSimulator.SimConnect;
using RenneRia.DataHandler;
using RenneRia.DeviceHandler;
using WASimCommander.CLI.Client;

namespace RenneRia.Tests
{
    /// <summary>
    /// One panel plugged in as the program plugs it: a Device whose COM port is a pseudo-terminal,
    /// and the handler MainWindow.InitializeDevices creates for it.
    /// </summary>
    public sealed class Panel : IDisposable
    {
        public PseudoTerminal Port { get; } = new PseudoTerminal();
        public Device Device { get; }
        public BaseSerialHandler Handler { get; }

        public Panel(string name, string pid, Func<Device, BaseSerialHandler> create)
        {
            Device = new Device(name, pid);
            Handler = create(Device);
            Device.UpdateCOMPort(Port.SlavePath);
        }

        /// <summary>
        /// Unplugs the panel. The handler stays subscribed to the program's bridges, as every
        /// handler does, and may reopen its port name; the pseudo-terminal therefore stays open
        /// and read for the whole run, so no later panel is given that name.
        /// </summary>
        public void Dispose() => Device.HandleDisconnect();
    }

    /// <summary>
    /// The simulator's side: the WASim client stand-in that WASim.InitializeWASim creates, and the
    /// SimConnect events that reach CommandBridge.MSFSCommand.
    /// </summary>
    public sealed class Simulator : IDisposable
    {
        private readonly List<(string Command, uint Value)> _events = new List<(string, uint)>();

        public Simulator()
        {
            // MSFSManager polls SimConnect on a WPF DispatcherTimer, which needs a Windows message
            // window; handlers that only subscribe to it get an instance without that timer.
            var instance = typeof(MSFSManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
            if (instance.GetValue(null) == null)
                instance.SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(MSFSManager)));

            WASim.Instance.InitializeWASim();
            CommandBridge.MSFSCommand += Record;
        }

        public WASimClient Client => WASim.Instance.WASimClient;

        public List<string> Code
        {
            get { lock (Client.ExecutedCode) return Client.ExecutedCode.ToList(); }
        }

        public List<(string Command, uint Value)> Events
        {
            get { lock (_events) return _events.ToList(); }
        }

        /// <summary>The simulator version MainWindow reports once it has found the simulator.</summary>
        public void Runs(string version) => CommandBridge.flightSimChecker(version);

        /// <summary>The pause state SimConnect reports to MSFSManager (event 1).</summary>
        public void Pauses(bool paused) =>
            typeof(MSFSManager).GetMethod("OnRecvEvent", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(MSFSManager.Instance, new object[] { null, new SIMCONNECT_RECV_EVENT { uEventID = 1, dwData = paused ? 1u : 0u } });

        /// <summary>A value the simulator reports for one of WASim's data requests.</summary>
        public void Reports(uint requestId, object value) => Client.SimulateData(requestId, value);

        private void Record(string command, uint value)
        {
            lock (_events) _events.Add((command, value));
        }

        public void Dispose() => CommandBridge.MSFSCommand -= Record;
    }

    /// <summary>Keeps what a CommandBridge event carries while the recorder lives.</summary>
    public sealed class Recorder<T> : IDisposable
    {
        private readonly List<T> _seen = new List<T>();
        private readonly Action _detach;

        public Recorder(Action<Action<T>> attach, Action<Action<T>> detach)
        {
            Action<T> handler = value => { lock (_seen) _seen.Add(value); };
            attach(handler);
            _detach = () => detach(handler);
        }

        public List<T> Seen
        {
            get { lock (_seen) return _seen.ToList(); }
        }

        public void Dispose() => _detach();
    }
}
