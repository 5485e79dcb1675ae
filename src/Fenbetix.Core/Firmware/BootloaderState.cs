namespace Fenbetix.Core.Firmware;

/// <summary>
/// What the serial line says the bootloader is waiting for.
/// </summary>
public enum BootloaderState
{
	/// <summary>Nothing in the recent text is a bootloader prompt.</summary>
	None,

	/// <summary>
	/// The bootloader announced itself.
	/// </summary>
	Banner,

	/// <summary>
	/// The "Upload new image:" prompt was printed: the receive window is open and
	/// <c>S</c> will be accepted.
	/// </summary>
	Prompt,

	/// <summary>
	/// <c>S</c> was sent and the bootloader has echoed it: its receive window is
	/// open.
	/// </summary>
	AwaitingImage,
}
