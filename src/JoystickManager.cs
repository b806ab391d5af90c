using SharpDX.DirectInput;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

/// <summary>
/// Wraps the first attached controller. Construction throws when none is attached, so callers must
/// handle that case.
/// </summary>
public class JoystickManager
{
    public DirectInput DirectInput { get; }
    public Joystick Joystick { get; }

    public JoystickManager()
    {
        DirectInput = new DirectInput();

        // 1. Search for all attached game controllers: gamepads first, then joysticks
        var devices = new List<DeviceInstance>();
        // Gamepads are added before joysticks, so devices[0] picks a gamepad whenever one is
        // present.
        devices.AddRange(DirectInput.GetDevices(DeviceType.Gamepad, DeviceEnumerationFlags.AttachedOnly));
        devices.AddRange(DirectInput.GetDevices(DeviceType.Joystick, DeviceEnumerationFlags.AttachedOnly));

        if (!devices.Any())
            throw new Exception("No joystick detected");

        // 2. Create the device interface based on the target connection instance GUID
        Joystick = new Joystick(DirectInput, devices[0].InstanceGuid);

        // 3. Configure the buffered data size
        Joystick.Properties.BufferSize = 128;

        // 4. Acquire the device
        Joystick.Acquire();
    }
}
