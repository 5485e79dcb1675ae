namespace Fenbetix.Core.Firmware;

/// <summary>
/// Where the board was when a firmware upload began.
/// </summary>
public enum FirmwareUploadStart
{
	/// <summary>The application is running and must be sent to the bootloader.</summary>
	Application,

	/// <summary>The bootloader's prompt is already showing.</summary>
	BootloaderPrompt,

	/// <summary>The bootloader is already waiting for the image.</summary>
	BootloaderAwaitingImage,
}
