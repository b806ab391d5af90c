// Stand-in for SharpDX.DirectInput (joystick access through DirectInput on Windows). A joystick is a
// device that this machine does not have: GetDevices finds no attached device.
using System;
using System.Collections.Generic;

namespace SharpDX
{
}

namespace SharpDX.DirectInput
{
    public enum DeviceType { Joystick = 20, Gamepad = 21 }
    [Flags] public enum DeviceEnumerationFlags { AllDevices = 0, AttachedOnly = 1 }

    public class DirectInput : IDisposable
    {
        /// <summary>
        /// Returns an empty list for any type and flags, whereas SharpDX lists the matching devices
        /// the machine has.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceType deviceType, DeviceEnumerationFlags enumFlags) => new List<DeviceInstance>();
        public void Dispose() { }
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid;
        public string ProductName;
    }

    public class DeviceProperties
    {
        public int BufferSize { get; set; }
    }

    public class JoystickState
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RotationX { get; set; }
        public int RotationY { get; set; }
        public int RotationZ { get; set; }
    }

    public class Joystick
    {
        public Joystick(DirectInput directInput, Guid deviceGuid)
        {
            Information = new DeviceInstance { InstanceGuid = deviceGuid };
        }

        public DeviceProperties Properties { get; } = new DeviceProperties();
        public DeviceInstance Information { get; }
        public void Acquire() { }
        public void Unacquire() { }
        public void Poll() { }
        public JoystickState GetCurrentState() => new JoystickState();
    }
}
