/*
 * Tracks which known USB serial devices are plugged in by querying Windows WMI for Plug and Play
 * entries whose name contains "(COM" and whose DeviceID holds targetVid. Each DeviceID is matched
 * against the PID keys of _devices. The matching Device then gets the COM port parsed from the
 * entry's name, or is told it was disconnected. Two units sharing PID DED5 are supported: the
 * first fills the "DED5" entry and the second the "MFD" entry, with checker recording which slot
 * is taken. The constructor scans devices already present, StartMonitoring then reacts to arrivals
 * and removals, and each Device's own events are re-raised here with the Device attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;        // #Help for scanning the device for both detection and disconnection
using System.Diagnostics;       // #For debugging purposes
using System.Runtime.InteropServices;
using System.Timers;

namespace RenneRia.DeviceHandler
{
    /// <summary>
    /// Class which handles devices: detection and disconnection
    /// Storing devices, name and Pid to easy use
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Keyed by PID except for "MFD", which holds a second Device whose PID is also DED5.
        /// </summary>
        public readonly Dictionary<string, Device> _devices;
        /// <summary>
        /// Holds the "DED5" Device while it is connected; the "MFD" Device is never added here.
        /// </summary>
        private readonly List<Device> _xfdDevices = new List<Device>();
        private readonly string targetVid = "VID_371D";
        private MainWindow _mainWindow;
        private BaseSerialHandler _baseserialHandler;
        private string deviceId;
        private string name;
        private string comPort;

        // #To identify if seperate XFD is connected or not
        private bool checker = false;
        /// <summary>
        /// startIndex, endIndex, deviceId, name and comPort are shared scratch fields written by
        /// the scan, the event handler and the COM-port helpers.
        /// </summary>
        private int startIndex;
        private int endIndex;
        public event Action<Device> DeviceConnected;
        public event Action<Device> DeviceDisconnected;

        /// <summary>
        /// Define a class to store the data of devices
        /// </summary>
        public DeviceManager()
        {
            // Initialize the list of known devices, with their respective PID
            _devices = new Dictionary<string, Device>
            {
                {"DED3", new Device("ELT", "DED3") },
                {"DED4", new Device("HBM", "DED4") },
                {"DEC3", new Device("PBK", "DEC3") },
                {"DEC4", new Device("FTS", "DEC4") },
                {"DEC6", new Device("SRS", "DEC6") },
                {"DEC7", new Device("THR", "DEC7") },
                {"DECD", new Device("SWP", "DECD") },
                {"DECF", new Device("TRW", "DECF") },
                {"DED6", new Device("ADP", "DED6") },
                {"DED5", new Device("PFD", "DED5") },
                {"MFD",new Device("MFD","DED5") },
                {"DECC", new Device("RUD", "DECC") },
                {"DECB", new Device("YOK", "DECB") },
                {"DED0", new Device("FLP", "DED0") },
                {"DED7", new Device("MIP", "DED7") },
                {"DED8", new Device("CMP", "DED8") },
                {"DECE", new Device("BRK", "DECE") },
                {"DEC0", new Device("IGP", "DEC0") },
            };

            // Subscribe to the Device event objects
            foreach (var deviceEntry in _devices)
            {
                // Each lambda captures its own device, so the manager's events carry the Device
                // that raised them. The COM port string passed by Device.DeviceConnected is
                // discarded.
                var device = deviceEntry.Value;
                device.DeviceConnected += _ => DeviceConnected?.Invoke(device);
                device.DeviceDisconnected += () => DeviceDisconnected?.Invoke(device);
            }

            // Runs after the forwarding above is attached but before any caller can subscribe to
            // this manager's events. Devices found here are therefore announced only through the
            // CommandBridge calls that Device.UpdateCOMPort makes.
            CheckExistingDevices();
        }

        /// <summary>
        /// Function to start monitoring devices which attach to Comport
        /// </summary>
        public void StartMonitoring()
        {
            // WITHIN 2 makes WMI poll every two seconds, so arrivals and removals are seen up to
            // about two seconds late. __InstanceOperationEvent also delivers modification events,
            // which OnDeviceEvent ignores.
            string query = @"SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.Name LIKE '%(COM%'";
            ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery(query));
            watcher.EventArrived += OnDeviceEvent;
            watcher.Start();
        }

        // To check if device is ready to use
        private void CheckExistingDevices()
        {
            // Two DED5 units present at startup are assigned in enumeration order: the first to
            // "DED5" and the second to "MFD".
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

            foreach (ManagementBaseObject obj in searcher.Get())
            {
                deviceId = obj["DeviceID"]?.ToString();
                name = obj["Name"]?.ToString();

                if (deviceId != null && name != null && deviceId.Contains(targetVid))
                {
                    foreach (var pid in _devices.Keys)
                    {
                        // Matching is by substring, and because of the break, the first key found
                        // in the DeviceID is used.
                        if (deviceId.Contains(pid))
                        {
                            comPort = GetComPortFromName(name);
                            
                            if (pid == "DED5")
                            {
                                AddOrUpdateXFDDevice(comPort);
                            }
                            else
                            {
                                _devices[pid].UpdateCOMPort(comPort);
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a WMI thread for each event. Arrival or removal of a non-DED5 device sets or
        /// clears that device's port; DED5 events go through the two-slot logic.
        /// </summary>
        private void OnDeviceEvent(object sender, EventArrivedEventArgs e)
        {
            var targetInstance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            deviceId = targetInstance["DeviceID"]?.ToString();
            name = targetInstance["Name"]?.ToString();
            
            if (deviceId != null && name != null && deviceId.Contains(targetVid))
            {
                foreach (var pid in _devices.Keys)
                {
                    if (deviceId.Contains(pid))
                    {
                        comPort = GetComPortFromName(name);

                        if (pid == "DED5")
                        {
                            // A DED5 arrival fills "DED5" when it is free, else the MFD port.
                            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                            {
                                AddOrUpdateXFDDevice(comPort);
                            }
                            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                            {
                                // Only the unit on the unplugged port is disconnected. When the
                                // "DED5" unit goes, an MFD unit still attached moves over to
                                // "DED5", and the next DED5 plugged in becomes the MFD again.
                                if (comPort == _devices["MFD"].COMPort)
                                {
                                    _devices["MFD"].HandleDisconnect();
                                }
                                else
                                {
                                    RemoveXFDDevice(comPort);
                                    // checker is cleared so that the following
                                    // AddOrUpdateXFDDevice, or the next DED5 arrival, fills the
                                    // "DED5" slot.
                                    checker = false;

                                    if (!string.IsNullOrEmpty(_devices["MFD"].COMPort))
                                    {
                                        comPort = _devices["MFD"].COMPort;
                                        // The MFD Device is disconnected first to free its slot,
                                        // then its port is reassigned to "DED5".
                                        _devices["MFD"].HandleDisconnect();
                                        AddOrUpdateXFDDevice(comPort);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                            {
                                _devices[pid].UpdateCOMPort(comPort);
                            }
                            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                            {
                                _devices[pid].HandleDisconnect();
                            }
                        }
                        break;
                    }
                }
            }
            
        }

        public List<Device> GetXFDDevices()
        {
            // Only entries with a port are returned; HandleDisconnect sets COMPort to null, so a
            // disconnected unit is filtered out.
            return _xfdDevices.Where(d => d.COMPort != null).ToList();
        }

        public static object Devices { get; internal set; }

        /// <summary>
        /// A false checker means the "DED5" slot is free, so it is filled and the flag set.
        /// Otherwise the port goes to "MFD", replacing any port MFD already held. Example: COM5
        /// then COM7 arrive, giving DED5 = COM5 and MFD = COM7.
        /// </summary>
        private void AddOrUpdateXFDDevice(string comPort)        // To count the XFD device connected / disconnected
        {
            if (checker == false)
            {
                checker = true;
                _devices["DED5"].UpdateCOMPort(comPort);
                // Added again after RemoveXFDDevice took it out.
                if (!_xfdDevices.Contains(_devices["DED5"])) _xfdDevices.Add(_devices["DED5"]);
            }
            else
            {
                _devices["MFD"].UpdateCOMPort(comPort);
            }
        }

        private void RemoveXFDDevice(string comPort)             // To remove the device
        {
            // Only a listed device whose current port equals comPort is removed; any other port is
            // ignored.
            var device = _xfdDevices.FirstOrDefault(d => d.COMPort == comPort);
            if (device != null)
            {
                device.HandleDisconnect();
                _xfdDevices.Remove(device);
                DeviceDisconnected?.Invoke(device);
            }
        }

        public Device GetDeviceByPID(string pid)                        // To get the Device From Using PID of the device 
        {
            // Returns null for an unknown PID. Lookup is by key, so the second unit is found by
            // "MFD", not by its PID.
            if (_devices.ContainsKey(pid))
                return _devices[pid];

            return null;
        }
        public Device GetDeviceByName(string Name)                      // To get the Device From Using the Name of the device 
        {
            // Returns the first Device with exactly that name, compared case-sensitively, or null
            // if none matches.
            return _devices.Values.FirstOrDefault(d => d.Name == Name);
        }

        // #Get The COM Port of the device
        public string GetComPortFromName(string name)
        {
            // Returns the text inside the parentheses that start at "(COM": "USB Serial Device
            // (COM5)" gives "COM5". With no "(COM" it returns null; with no closing parenthesis
            // after it, Substring throws.
            startIndex = name.IndexOf("(COM");
            if (startIndex != -1)
            {
                endIndex = name.IndexOf(")", startIndex);
                return name.Substring(startIndex + 1, endIndex - startIndex - 1);
            }
            return null;
        }

        /// <summary>
        /// Scans the current devices for the first whose DeviceID contains the given text and
        /// returns its COM port name, or null when none matches.
        /// </summary>
        public string GetComportFromSystem(string comport)
        {
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

            foreach (ManagementBaseObject obj in searcher.Get())
            {
                deviceId = obj["DeviceID"]?.ToString();
                name = obj["Name"]?.ToString();

                if (deviceId.Contains(comport))
                {
                    startIndex = name.IndexOf("(COM");
                    endIndex = name.IndexOf(")", startIndex);
                    if (startIndex != -1 && endIndex != -1)
                    {
                        return name.Substring(startIndex + 1, endIndex - startIndex - 1);
                    }
                }
            }
            return null;
        }
    }
}
