namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// What the flight controller restarts into, as the reboot command's first parameter.
/// </summary>
public enum FcRebootTarget
{
	/// <summary>The flight software.</summary>
	Application = 1,

	/// <summary>The bootloader, ready for a firmware upload.</summary>
	Bootloader = 3,
}
