using System;
using System.Collections.Generic;
using System.Linq;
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

        public void Dispose()
        {
            Device.HandleDisconnect();
            Port.Dispose();
        }
    }

    /// <summary>
    /// The simulator's side: the WASim client stand-in that WASim.InitializeWASim creates, and the
    /// SimConnect events that reach CommandBridge.MSFSCommand.
    /// </summary>
    public sealed class Simulator : IDisposable
    {
        private readonly List<(string Command, uint Value)> _events = new List<(string, uint)>();

        public Simulator(string version)
        {
            WASim.Instance.InitializeWASim();
            CommandBridge.MSFSCommand += Record;
            CommandBridge.flightSimChecker(version);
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

        private void Record(string command, uint value)
        {
            lock (_events) _events.Add((command, value));
        }

        public void Dispose() => CommandBridge.MSFSCommand -= Record;
    }
}
