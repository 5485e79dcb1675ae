namespace Fenbetix.Core.Link;

/// <summary>
/// The connection state the status bar shows.
/// </summary>
public enum ConnectionStatusKind
{
	/// <summary>
	/// Disconnected is 0, so a default-initialised status reads as Disconnected.
	/// </summary>
	Disconnected,
	Reconnecting,
	NoResponse,
	Connected,
	Armed,
}

/// <summary>
/// Why a link was closed.
/// </summary>
public enum DisconnectCause
{
	LinkLost,
	UserRequest,
	FirmwareUpload,
}
