namespace Fenbetix.Abstractions.Link;

/// <summary>The role a serial port plays on the flight controller.</summary>
public enum SerialPortRole
{
    /// <summary>The role isn't known.</summary>
    Unknown = 0,

    /// <summary>The flight controller's MAVLink port.</summary>
    FcMavlink = 1,

    /// <summary>The flight controller's console port.</summary>
    FcConsole = 2,
}
